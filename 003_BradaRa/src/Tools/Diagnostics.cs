/*
 * Reports what makes a drawing heavy or slow without changing it. The `AnalyzeDrawingHealthTool`
 * reads the open database inside one transaction and walks its symbol tables, dictionaries and
 * entities. It fills one keyed result from the walks. `Purgeable` lists the unused items: it
 * gathers the non-default table records and dictionary entries and lets `Database.Purge` drop the
 * ones still referenced. It also finds zero-length geometry and empty texts, and counts entries in
 * dictionaries under the named-object dictionary.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace BradaRa.Tools;

/// <summary>Unused-item detection (PURGE's criterion: not referenced by anything).</summary>
internal static class Purgeable
{
    /// <summary>
    /// Each table's ID comes from a delegate, so one loop covers all five tables. The text label is
    /// reused as the grouping key in the report.
    /// </summary>
    private static readonly (string kind, Func<Database, ObjectId> table)[] Tables =
    {
        ("bloco", db => db.BlockTableId),
        ("camada", db => db.LayerTableId),
        ("tipo de linha", db => db.LinetypeTableId),
        ("estilo de texto", db => db.TextStyleTableId),
        ("estilo de cota", db => db.DimStyleTableId),
    };

    /// <summary>
    /// These styles live in dictionaries rather than symbol tables, so they need their own loop.
    /// </summary>
    private static readonly (string kind, Func<Database, ObjectId> dict)[] Dictionaries =
    {
        ("estilo de multilinha", db => db.MLStyleDictionaryId),
        ("estilo de tabela", db => db.TableStyleDictionaryId),
        ("estilo de chamada múltipla", db => db.MLeaderStyleDictionaryId),
    };

    public sealed record Item(ObjectId Id, string Kind, string Name);

    /// <summary>
    /// Builds a map from ID to item for every candidate, then passes the IDs to `Database.Purge`.
    /// `Purge` only filters the collection, dropping IDs that something still references, and
    /// erases nothing. Whatever survives is mapped back to its item.
    /// </summary>
    public static List<Item> Unused(Database db, Transaction tr)
    {
        var candidates = new Dictionary<ObjectId, Item>();
        foreach (var (kind, table) in Tables)
        {
            var tt = (SymbolTable)tr.GetObject(table(db), OpenMode.ForRead);
            foreach (ObjectId id in tt)
            {
                var rec = (SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (rec.IsDependent) continue; // xref-dependent
                // Layout blocks and xref blocks are never purge candidates. Anonymous blocks are
                // counted separately by `BlockTableScanCount`.
                if (rec is BlockTableRecord btr && (btr.IsLayout || btr.IsFromExternalReference || btr.IsAnonymous)) continue;
                // Layer "0" and "Defpoints" are built-in layers, so they are left out.
                if (rec is LayerTableRecord && (rec.Name == "0" || rec.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))) continue;
                if (rec is LinetypeTableRecord && (rec.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                    || rec.Name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
                    || rec.Name.Equals("Continuous", StringComparison.OrdinalIgnoreCase))) continue;
                // This check runs for every table, so a text style, dimension style or any other
                // record named "Standard" is skipped alike.
                if (rec.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase)) continue;
                candidates[id] = new Item(id, kind, rec.Name);
            }
        }
        foreach (var (kind, dictAccessor) in Dictionaries)
        {
            ObjectId dictId;
            try { dictId = dictAccessor(db); } catch { continue; } // the accessor may throw
            // A null ID means the drawing has no such dictionary, so there is nothing to open.
            if (dictId.IsNull) continue;
            var d = (DBDictionary)tr.GetObject(dictId, OpenMode.ForRead);
            foreach (var entry in d)
            {
                if (entry.Key.Equals("Standard", StringComparison.OrdinalIgnoreCase)) continue;
                // Entries are taken as they are, with no type check, and keyed by ID. A repeated
                // ID would overwrite the earlier item.
                candidates[entry.Value] = new Item(entry.Value, kind, entry.Key);
            }
        }

        var idsToPurge = new ObjectIdCollection(candidates.Keys.ToArray());
        db.Purge(idsToPurge);
        // Every surviving ID came from the map's keys, so the lookup cannot miss.
        return idsToPurge.Cast<ObjectId>().Select(id => candidates[id]).ToList();
    }

    /// <summary>
    /// Sorts entities into degenerate geometry and empty text in a single pass. Lengths and radii
    /// under 1e-9 drawing units count as zero.
    /// </summary>
    public static (List<ObjectId> Degenerate, List<ObjectId> Empty) Degenerate(Database db, Transaction tr)
    {
        var degenerate = new List<ObjectId>();
        var empty = new List<ObjectId>();
        foreach (var (ent, _) in Query.Entities(db, tr, "all"))
        {
            switch (ent)
            {
                case Line l when l.Length < 1e-9: degenerate.Add(ent.ObjectId); break;
                // An arc is degenerate if either its radius or its swept length is near zero.
                case Arc a when a.Radius < 1e-9 || a.Length < 1e-9: degenerate.Add(ent.ObjectId); break;
                case Polyline pl when pl.Length < 1e-9: degenerate.Add(ent.ObjectId); break;
                // `AttributeDefinition` derives from `DBText`, so it is excluded here. Otherwise
                // every attribute definition with a blank value would be counted as empty text.
                case DBText t when t is not AttributeDefinition && string.IsNullOrWhiteSpace(t.TextString): empty.Add(ent.ObjectId); break;
                // `MText.Text` is the text with formatting codes stripped, so an MText holding
                // only formatting still counts as empty.
                case MText mt when string.IsNullOrWhiteSpace(mt.Text): empty.Add(ent.ObjectId); break;
            }
        }
        return (degenerate, empty);
    }

    /// <summary>Registered applications that nothing references (ACAD itself is kept).</summary>
    public static List<Item> UnusedRegApps(Database db, Transaction tr)
    {
        var candidates = new Dictionary<ObjectId, Item>();
        var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        foreach (ObjectId id in table)
        {
            var rec = (RegAppTableRecord)tr.GetObject(id, OpenMode.ForRead);
            if (rec.IsDependent || rec.Name.Equals("ACAD", StringComparison.OrdinalIgnoreCase)) continue;
            candidates[id] = new Item(id, "aplicativo registrado", rec.Name);
        }
        var ids = new ObjectIdCollection(candidates.Keys.ToArray());
        db.Purge(ids);
        return ids.Cast<ObjectId>().Select(id => candidates[id]).ToList();
    }

    /// <summary>Entries of a named-object dictionary (e.g. ACDB_DETAILVIEWSTYLE) directly under NOD; 0 if absent.</summary>
    public static int DictionaryCount(Database db, Transaction tr, string key)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!nod.Contains(key)) return 0;
        // Returns 0 when the key exists but its object is not a dictionary.
        return tr.GetObject(nod.GetAt(key), OpenMode.ForRead) is DBDictionary d ? d.Count : 0;
    }
}

public sealed class AnalyzeDrawingHealthTool : CadTool
{
    public override string Name => "analyze_drawing_health";
    public override string DisplayName => "Diagnóstico do desenho";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description =>
        "Diagnóstico do que deixa o arquivo pesado ou lento: tamanho, quantidade de objetos, itens sem uso (blocos, camadas, "
        + "estilos: o que o PURGE removeria), aplicativos registrados (RegApps) sem uso, lista de escalas de anotação inchada, "
        + "estilos de linha DGN, objetos proxy, referências externas (e as não encontradas), imagens, grupos, blocos anônimos, "
        + "geometria de comprimento zero e textos vazios. Não altera o desenho.";

    public override Dictionary<string, object> Schema => S.Obj();

    /// <summary>
    /// Every scan below shares the one transaction, and the counts are gathered before the result
    /// is built.
    /// </summary>
    public override object Execute(CadContext ctx, ToolArgs args) => ctx.Read(tr =>
    {
        var db = ctx.Doc!.Database;
        long fileSize = File.Exists(db.Filename) ? new FileInfo(db.Filename).Length : -1;
        var unused = Purgeable.Unused(db, tr);

        // RegApps that no entity's extended data references.
        var regapps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // Any extended-data group that names a regapp marks that regapp as used. Names are
        // compared case-insensitively to match how the table looks them up.
        var extended = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ent, _) in Query.Entities(db, tr, "all"))
        {
            // `XData` returns a new `ResultBuffer`, which is disposed at the end of each
            // iteration.
            using var xdata = ent.XData;
            if (xdata == null) continue;
            foreach (TypedValue tv in xdata)
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName && tv.Value is string app) extended.Add(app);
        }
        var regappsUnused = new List<string>();
        foreach (ObjectId id in regapps)
        {
            var r = (RegAppTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // "ACAD" is always treated as used.
            if (r.Name == "ACAD" || extended.Contains(r.Name)) continue;
            regappsUnused.Add(r.Name);
        }

        // Annotation scales, a silent bloater once the list grows long.
        var scales = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var scaleCollection = db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
        // `GetContextCollection` can return null, for example when no scale collection exists, and
        // the scale list then stays empty.
        if (scaleCollection != null)
            foreach (ObjectContext scale in scaleCollection)
                scales.Add(scale.Name);

        // DGN linetypes.
        var dgnLts = 0;
        // A DGN linetype is recognised only by its "_dgnlt" name suffix.
        var ltt = (SymbolTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        foreach (ObjectId id in ltt)
            if (((LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name.EndsWith("_dgnlt", StringComparison.OrdinalIgnoreCase))
                dgnLts++;

        // Proxies + entity split in one pass.
        int proxies = 0, threeD = 0;
        var byType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ent, _) in Query.Entities(db, tr, "all"))
        {
            // `GetValueOrDefault` yields 0 on the first sighting, so a new type starts at 1.
            byType[ent.GetType().Name] = byType.GetValueOrDefault(ent.GetType().Name) + 1;
            // Proxies are detected by their runtime class name. `ProxyEntity` matches this test.
            if (ent.GetType().Name.Contains("Proxy")) proxies++;
            if (ent is Surface or Solid3d) threeD++;
        }
        var (degenerate, empty) = Purgeable.Degenerate(db, tr);

        // Sample lists are capped: 10 examples per group and 30 scales. The scale warning turns on
        // above 20 scales. For example, 5242880 bytes divided by 1048576 gives 5.0 MB.
        return new Dictionary<string, object?>
        {
            ["arquivo"] = db.Filename,
            ["tamanho_bytes"] = fileSize,
            ["tamanho_mb"] = fileSize > 0 ? Math.Round(fileSize / 1048576.0, 2) : null,
            ["versao_acad"] = db.OriginalFileVersion.ToString(),
            ["itens_inutilizados"] = unused.GroupBy(i => i.Kind).ToDictionary(g => g.Key, g => (object)new { total = g.Count(), exemplos = g.Take(10).Select(i => i.Name).ToList() }),
            ["aplicativos_registrados_inutilizados"] = new { total = regappsUnused.Count, exemplos = regappsUnused.Take(10).ToList() },
            ["escalas_anotacao"] = new { total = scales.Count, lista = scales.Take(30).ToList(), atencao = scales.Count > 20 },
            ["estilos_linha_dgn"] = dgnLts,
            ["objetos_proxy"] = proxies,
            ["sólidos_e_superfícies_3d"] = threeD,
            ["referencias_externas"] = Db.Xrefs(db, tr),
            ["imagens"] = Db.Images(db, tr),
            ["grupos"] = Purgeable.DictionaryCount(db, tr, "ACAD_GROUP"),
            ["blocos_anonimos"] = BlockTableScanCount(db, tr),
            ["geometria_comprimento_zero"] = degenerate.Count,
            ["textos_vazios"] = empty.Count,
            ["por_dicionario"] = new
            {
                multilinha = Purgeable.DictionaryCount(db, tr, "ACAD_MLINESTYLE"),
                detalhe = Purgeable.DictionaryCount(db, tr, "ACAD_DETAILVIEWSTYLE"),
                secao = Purgeable.DictionaryCount(db, tr, "ACAD_SECTIONVIEWSTYLE"),
                plot = Purgeable.DictionaryCount(db, tr, "ACAD_PLOTSETTINGS"),
                layout = Purgeable.DictionaryCount(db, tr, "ACAD_LAYOUT"),
            },
            ["por_tipo"] = byType,
        };
    });

    /// <summary>
    /// Counts every anonymous block record, including those that come from xrefs.
    /// </summary>
    private static int BlockTableScanCount(Database db, Transaction tr)
    {
        var tt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        int n = 0;
        foreach (ObjectId id in tt)
            if (((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).IsAnonymous) n++;
        return n;
    }
}

/// <summary>Referências externas e imagens do desenho, para o diagnóstico.</summary>
internal static class Db
{
    public static object Xrefs(Database db, Transaction tr)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var list = bt.Cast<ObjectId>().Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
            .Where(r => r.IsFromExternalReference)
            .Select(r => new { nome = r.Name, caminho = r.PathName, resolvida = r.XrefStatus == XrefStatus.Resolved })
            .ToList();
        return new { total = list.Count, nao_resolvidas = list.Count(x => !x.resolvida), lista = list.Take(30).ToList() };
    }

    public static object Images(Database db, Transaction tr)
    {
        var dictId = RasterImageDef.GetImageDictionary(db);
        var list = new List<object>();
        if (!dictId.IsNull)
            foreach (var entry in (DBDictionary)tr.GetObject(dictId, OpenMode.ForRead))
                if (tr.GetObject(entry.Value, OpenMode.ForRead) is RasterImageDef def)
                    list.Add(new { nome = entry.Key, arquivo = def.SourceFileName, existe = File.Exists(def.SourceFileName) });
        return new { total = list.Count, lista = list.Take(30).ToList() };
    }
}
