/*
 * Connects normative checks to an open AutoCAD drawing. It stores a project binding as JSON in the
 * drawing, reads the drawing's identity, lists mapping candidates, and extracts model-space
 * geometry into a snapshot in metres that records the gaps it finds. It also selects and zooms to
 * elements by handle, closes open polylines, and reports drawing changes. Every operation except
 * WatchChanges runs as a lambda through _dispatcher.InvokeAsync with a read or write flag, and
 * most of them first call Active to check that the given document belongs to the project. Element
 * ids are entity handle strings, which LocateAsync and ApplyCorrectionAsync parse back as
 * hexadecimal.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using BradaRa.Agent;
using BradaRa.Agent.Normativo;
using BradaRa.Infrastructure;
using BradaRa.Normativo.Geometria;
using BradaRa.Tools;

namespace BradaRa.Normativo.AutoCAD;

/// <summary>Leitura e gravação no desenho pelo AutoCAD.</summary>
public sealed class CadNormativeHost : INormativeHost
{
    /// <summary>
    /// Key of the entry in the drawing's named objects dictionary that holds the Xrecord with the
    /// binding JSON. ReadBindingAsync and WriteBindingAsync both use it, so a change here orphans
    /// bindings already stored in drawings.
    /// </summary>
    private const string DictionaryKey = "BRADARA_NORMATIVO";

    private readonly CadDispatcher _dispatcher;
    /// <summary>
    /// Appended to "AutoCAD " to form HostApp, which is also stamped into every snapshot.
    /// </summary>
    private readonly string _version;

    public CadNormativeHost(CadDispatcher dispatcher, string autoCadVersion)
    {
        _dispatcher = dispatcher;
        _version = autoCadVersion;
    }

    /// <summary>
    /// Fixed for the lifetime of the host: the version string comes from the constructor.
    /// </summary>
    public string HostApp => "AutoCAD " + _version;

    // --- Configuração ---

    public Task<ProjectBinding?> ReadBindingAsync(string projectKey, CancellationToken ct) =>
        _dispatcher.InvokeAsync(doc =>
        {
            // Active throws unless the document's project key matches, so a binding is never read
            // from another drawing.
            Database db = Active(doc, projectKey).Database;
            using Transaction tr = db.TransactionManager.StartTransaction();
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            ProjectBinding? binding = null;
            // A binding is returned only when the key exists, its object is an Xrecord and the
            // Xrecord has data; in every other case the result stays null, meaning nothing is
            // stored.
            if (named.Contains(DictionaryKey) &&
                tr.GetObject(named.GetAt(DictionaryKey), OpenMode.ForRead) is Xrecord xr &&
                xr.Data is not null)
            {
                // Takes the first string-valued entry. WriteBindingAsync stores exactly one
                // DxfCode.Text value, so this is the serialized binding.
                string? json = xr.Data.AsArray()
                    .Select(v => v.Value as string)
                    .FirstOrDefault(v => v is not null);
                if (!string.IsNullOrWhiteSpace(json))
                    binding = JsonSerializer.Deserialize<ProjectBinding>(json, NormativeJson.Compact);
            }
            tr.Commit();
            return binding;
        }, write: false, ct);

    public Task<ProjectBinding> WriteBindingAsync(string projectKey, ProjectBinding binding, CancellationToken ct) =>
        _dispatcher.InvokeAsync(doc =>
        {
            Database db = Active(doc, projectKey).Database;
            using Transaction tr = db.TransactionManager.StartTransaction();
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            // Mutates the caller's object, so both the stored JSON and the returned binding carry
            // LocalOnly = false.
            binding.LocalOnly = false;
            var data = new ResultBuffer(new TypedValue((int)DxfCode.Text,
                JsonSerializer.Serialize(binding, NormativeJson.Compact)));
            // An existing entry is overwritten in place, which keeps exactly one Xrecord under the
            // key rather than adding another.
            if (named.Contains(DictionaryKey))
            {
                var existing = (Xrecord)tr.GetObject(named.GetAt(DictionaryKey), OpenMode.ForWrite);
                existing.Data = data;
            }
            else
            {
                var record = new Xrecord { Data = data };
                named.SetAt(DictionaryKey, record);
                // The new Xrecord must be registered with the transaction to be saved on Commit
                // along with the dictionary change.
                tr.AddNewlyCreatedDBObject(record, true);
            }
            tr.Commit();
            return binding;
        }, write: true, ct);

    // --- Identidade ---

    public Task<(string PathName, string DocumentId)> DocumentIdentityAsync(string projectKey, CancellationToken ct) =>
        _dispatcher.InvokeAsync(doc =>
        {
            // Untitled drawings get an empty path, so callers should rely on the GUID, not the
            // path, to tell drawings apart.
            Document active = Active(doc, projectKey);
            // Nome livre: salvo como FileName; nunca salvo (Untitled): vazio.
            string fileName = active.IsNamedDrawing ? active.Name : string.Empty;
            // Trim removes any surrounding braces so the id is the bare GUID text.
            string guid = active.Database.FingerprintGuid.Trim('{', '}');
            return (fileName, guid);
        }, write: false, ct);

    /// <summary>
    /// Guard used by every document operation except LocateAsync and WatchChanges: a null document
    /// or one whose ProjectRef key differs from projectKey raises an error with a user-facing
    /// message.
    /// </summary>
    private static Document Active(Document doc, string projectKey)
    {
        if (doc is null || ProjectRef.KeyOf(doc) != projectKey)
            throw new InvalidOperationException("Ative no AutoCAD o desenho deste projeto para continuar.");
        return doc;
    }

    /// <summary>
    /// At most six decimals, no trailing zeros, invariant culture; e.g. 0.0123456789 becomes
    /// "0.012346" and 2.5 becomes "2.5".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps INSUNITS to a display name and a metres-per-unit factor, e.g. Millimeters gives ("mm",
    /// 0.001). Undefined and every unlisted unit return a null factor, and unlisted ones use the
    /// enum name as the display name.
    /// </summary>
    private static (string Name, double? Factor) UnitOf(Database db) => db.Insunits switch
    {
        UnitsValue.Millimeters => ("mm", 0.001),
        UnitsValue.Centimeters => ("cm", 0.01),
        UnitsValue.Meters => ("m", 1.0),
        UnitsValue.Decimeters => ("dm", 0.1),
        UnitsValue.Inches => ("in", 0.0254),
        UnitsValue.Feet => ("ft", 0.3048),
        UnitsValue.Kilometers => ("km", 1000.0),
        // Desenho sem unidade: sem fator — só o mapeamento (dado do projeto) o define.
        UnitsValue.Undefined => ("sem unidade", null),
        _ => (db.Insunits.ToString(), null),
    };

    // --- Mapeamento ---

    public Task<MappingCandidates> ListCandidatesAsync(string projectKey, CancellationToken ct) =>
        _dispatcher.InvokeAsync(doc =>
        {
            Database db = Active(doc, projectKey).Database;
            var c = new MappingCandidates();
            var (unitName, unitFactor) = UnitOf(db);
            // A null factor marks the unit name as needing confirmation, which ExtractAsync
            // otherwise resolves from the mapping.
            c.FileUnit = unitFactor is null
                ? unitName + " (INSUNITS não define uma unidade de comprimento: confirme a unidade do desenho)"
                : unitName;

            using Transaction tr = db.TransactionManager.StartTransaction();
            // Case-insensitive keys merge layers or blocks whose names differ only by case into
            // one count.
            var layerCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var blockCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var parameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only model space is scanned; paper-space layouts and block definitions are not
            // counted.
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                // Only these four entity types add to a layer's count, matching the note added
                // below.
                if (e is Polyline or Hatch or Circle or Line)
                    layerCounts[e.Layer] = layerCounts.GetValueOrDefault(e.Layer) + 1;
                if (e is BlockReference br)
                {
                    // Dynamic block instances are grouped under their definition name through
                    // BlockName.
                    string name = BlockName(tr, br);
                    blockCounts[name] = blockCounts.GetValueOrDefault(name) + 1;
                    // Attribute tags from every block reference go into one shared set, offered as
                    // candidate parameter names.
                    foreach (ObjectId attId in br.AttributeCollection)
                        if (tr.GetObject(attId, OpenMode.ForRead) is AttributeReference ar)
                            parameters.Add(ar.Tag);
                }
            }

            // Options are sorted alphabetically as (name, count) pairs.
            c.Options["layer"] = layerCounts.OrderBy(k => k.Key).Select(k => (k.Key, k.Value)).ToList();
            c.Options["bloco"] = blockCounts.OrderBy(k => k.Key).Select(k => (k.Key, k.Value)).ToList();
            c.Parameters = parameters.OrderBy(t => t).ToList();

            // Counts external-reference definitions across the whole block table, not only the
            // ones inserted in model space.
            int xrefs = tr.GetObject(db.BlockTableId, OpenMode.ForRead) is BlockTable bt
                ? bt.Cast<ObjectId>()
                    .Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
                    .Count(b => b.IsFromExternalReference)
                : 0;
            if (xrefs > 0)
                c.Notes.Add($"{xrefs} referência(s) externa(s): o conteúdo delas não é lido nesta versão; mapeie no desenho principal.");
            c.Notes.Add("Contam polilinhas, hachuras, círculos e linhas do espaço do modelo. Textos não são interpretados.");
            tr.Commit();
            return c;
        }, write: false, ct);

    /// <summary>
    /// Dynamic block references point to anonymous records; reading DynamicBlockTableRecord instead
    /// gives the name of the definition, so every instance matches the same "bloco" rule.
    /// </summary>
    private static string BlockName(Transaction tr, BlockReference br)
    {
        ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        return ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
    }

    // --- Extração ---

    public Task<ModelSnapshot> ExtractAsync(string projectKey, string moduleProjectId, ExtractionMapping mapping, CancellationToken ct) =>
        _dispatcher.InvokeAsync(doc =>
        {
            Document active = Active(doc, projectKey);
            Database db = active.Database;
            var (unitName, fileFactor) = UnitOf(db);
            // Fator efetivo: o do desenho (INSUNITS é verificável e conta para a
            // fidelidade); na falta dele, o confirmado no mapeamento (sem fidelidade).
            double? mappingFactor = Units.ToMeters(mapping.ConfirmedUnit);
            // The drawing's factor wins even when the mapping says otherwise. With neither factor,
            // 1.0 passes coordinates through unscaled and the blocking gap below is added.
            double factor = fileFactor ?? mappingFactor ?? 1.0;
            var snapshot = new ModelSnapshot
            {
                HostApp = HostApp,
                ProjectId = moduleProjectId,
                SourceUnit = fileFactor is not null ? unitName : mapping.ConfirmedUnit,
                SourceUnitToMeters = factor,
                UnitOrigin = fileFactor is not null
                    ? ValueOrigin.Medido
                    : mappingFactor is not null ? ValueOrigin.Declarado : ValueOrigin.Ausente,
                CoordinateSystem = "AutoCAD: WCS do espaço do modelo (XY), convertido para metros",
                HostRevision = db.Tdupdate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                ExtractedAt = DateTimeOffset.UtcNow,
            };
            // Blocking gap when neither the drawing nor the mapping gives a unit.
            if (fileFactor is null && mappingFactor is null)
                snapshot.Gaps.Add(new DataGap
                {
                    Code = "unidade-desconhecida",
                    Severity = GapSeverity.Bloqueante,
                    Message = "O desenho não define a unidade (INSUNITS = " + unitName + "). Confirme a unidade no mapeamento.",
                });
            // Both units are known but disagree beyond 1e-12: the drawing's factor is still used,
            // and the blocking gap makes the conflict visible.
            if (fileFactor is not null && mappingFactor is not null &&
                Math.Abs(fileFactor.Value - mappingFactor.Value) > 1e-12)
                snapshot.Gaps.Add(new DataGap
                {
                    Code = "unidade-divergente",
                    Severity = GapSeverity.Bloqueante,
                    Message = $"A unidade do desenho ({unitName}) difere da confirmada ({mapping.ConfirmedUnit}). Corrija o desenho ou o mapeamento.",
                });

            // "Somente seleção": só o que o usuário escolheu entra na extração.
            HashSet<ObjectId>? selected = null;
            if (mapping.SelectionOnly)
            {
                // SelectImplied reads the objects already selected in the editor. Any non-OK
                // status leaves an empty set, which is not null, so the loop below then skips
                // every entity and only the gap remains.
                PromptSelectionResult sel = active.Editor.SelectImplied();
                selected = sel.Status == PromptStatus.OK ? [.. sel.Value.GetObjectIds()] : [];
                if (selected.Count == 0)
                    snapshot.Gaps.Add(new DataGap
                    {
                        Code = "selecao-vazia",
                        Severity = GapSeverity.Bloqueante,
                        Message = "Nenhum objeto selecionado no AutoCAD.",
                    });
            }

            using Transaction tr = db.TransactionManager.StartTransaction();
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Area declarations are only collected during the loop, because the element that
            // contains a block may appear later in model-space order.
            var areaDeclarations = new List<(Point2 At, string Raw, string Owner)>();
            foreach (ObjectId id in space)
            {
                if (selected is not null && !selected.Contains(id)) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                // The handle text is the element id everywhere below and is what LocateAsync and
                // ApplyCorrectionAsync parse back.
                string eid = e.Handle.ToString();

                if (e is BlockReference br)
                {
                    string name = BlockName(tr, br);
                    // Attributes keyed by tag, case-insensitively; when a tag repeats, the first
                    // attribute's text is kept.
                    var atts = br.AttributeCollection
                        .Cast<ObjectId>()
                        .Select(a => tr.GetObject(a, OpenMode.ForRead))
                        .OfType<AttributeReference>()
                        .GroupBy(a => a.Tag, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First().TextString, StringComparer.OrdinalIgnoreCase);

                    // Bloco de área (ex.: "AR 75,7m²"): contribui para o elemento que
                    // o contém — independe do vínculo bloco↔layer do mapeamento.
                    if (mapping.DeclaredAreaParameter.Length > 0 &&
                        atts.TryGetValue(mapping.DeclaredAreaParameter, out string? declaredArea))
                        areaDeclarations.Add((Pt3(br.Position), declaredArea, eid));

                    // The first "bloco" rule whose Match equals the block name, ignoring case;
                    // later duplicates are ignored.
                    MappingRule? blockRule = mapping.Rules.FirstOrDefault(r =>
                        r.Kind == "bloco" && string.Equals(r.Match, name, StringComparison.OrdinalIgnoreCase));
                    if (blockRule is null) continue;

                    // Blocks carry no outline here, so any role other than PontoMaisAlto yields
                    // only a warning and no element.
                    if (blockRule.Role != ElementRole.PontoMaisAlto)
                    {
                        snapshot.Gaps.Add(new DataGap
                        {
                            Code = "bloco-sem-geometria",
                            Severity = GapSeverity.Aviso,
                            Message = $"Bloco {name} ({eid}) mapeado como {blockRule.Role}: blocos só valem como cota (ponto mais alto).",
                            ElementIds = { eid },
                        });
                        continue;
                    }
                    double? z = null;
                    // With an attribute named, its text is parsed with comma turned into dot
                    // ("12,5" gives 12.5) and taken as metres without scaling. Otherwise the
                    // insertion Z is scaled, e.g. 12500 in a millimetre drawing gives 12.5.
                    if (blockRule.Value.Length > 0)
                    {
                        if (atts.TryGetValue(blockRule.Value, out string? raw) &&
                            double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                            z = v;
                        else
                            snapshot.Gaps.Add(new DataGap
                            {
                                Code = "cota-ilegivel",
                                Severity = GapSeverity.Bloqueante,
                                Role = ElementRole.PontoMaisAlto,
                                Message = $"Bloco {name} ({eid}): atributo \"{blockRule.Value}\" ausente ou não numérico.",
                                ElementIds = { eid },
                            });
                    }
                    else z = br.Position.Z * factor;
                    // z stays null only when the attribute was unreadable; then the block
                    // contributes only the blocking gap.
                    if (z is not null)
                        snapshot.Elements.Add(new SnapshotElement
                        {
                            Id = eid,
                            Category = "BlockReference",
                            Role = ElementRole.PontoMaisAlto,
                            Source = "Bloco " + name + (blockRule.Value.Length > 0
                                ? ", atributo " + blockRule.Value + " (cota declarada, em metros)"
                                : ", Z da inserção"),
                            Name = name,
                            ElevationM = Math.Round(z.Value, 6),
                        });
                    continue;
                }

                // Non-block entities are matched by layer, first rule wins, case-insensitive;
                // unmapped layers are skipped without a gap.
                MappingRule? rule = mapping.Rules.FirstOrDefault(r =>
                    r.Kind == "layer" && string.Equals(r.Match, e.Layer, StringComparison.OrdinalIgnoreCase));
                if (rule is null) continue;

                // These three roles are boundary lines, so their geometry goes to Lines; all other
                // roles need areas and go to Polygons.
                bool isLine = rule.Role is ElementRole.DivisaFrente or ElementRole.DivisaLateral
                    or ElementRole.DivisaFundos;
                var el = new SnapshotElement
                {
                    Id = eid,
                    Category = e.GetType().Name,
                    Role = rule.Role,
                    Source = "Layer " + e.Layer,
                    // Confirmadas no assistente de mapeamento: origem 1 (Medido).
                    RoleOrigin = ValueOrigin.Medido,
                };

                switch (e)
                {
                    // Only polylines whose normal is along the Z axis, in either direction, are
                    // read; others fall to the default warning.
                    case Polyline pl when pl.Normal.IsParallelTo(Vector3d.ZAxis):
                    {
                        // Arc segments are discretised first, then each point is scaled to metres.
                        var pts = PolylinePoints(pl).Select(At).ToList();
                        if (isLine)
                        {
                            // A closed polyline used as a line gets its first point repeated so
                            // the path returns to its start.
                            if (pl.Closed) pts.Add(pts[0]);
                            el.Lines.Add(pts);
                        }
                        else if (pl.Closed || pts.Count < 3)
                        {
                            if (pts.Count >= 3) el.Polygons.Add(new Polygon2 { Outer = pts });
                            // Area scales by the factor squared: 1,000,000 mm² times 0.001² gives
                            // 1 m². If Area throws, the element is still added without HostAreaM2.
                            try { el.HostAreaM2 = Math.Round(pl.Area * factor * factor, 6); }
                            catch (Exception) { /* polilinha degenerada */ }
                        }
                        else
                        {
                            // Polilinha aberta: não há área medida (núcleos/shafts são
                            // polilinhas fechadas). Nunca fechar por conta própria.
                            double gap = pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) * factor;
                            snapshot.Gaps.Add(new DataGap
                            {
                                Code = "polilinha-aberta",
                                Severity = GapSeverity.Bloqueante,
                                Role = rule.Role,
                                Message = $"Polilinha {eid} na layer {e.Layer} ({rule.Role}) está aberta (pontas a {gap * 1000:0.###} mm): a área não é medida.",
                                ElementIds = { eid },
                                Data = { ["distanciaM"] = Fmt(gap) },
                            });
                            continue;
                        }
                        break;
                    }
                    case Circle c when !isLine:
                        // The polygon has 72 points, one every 5° (π/36), while the reported area
                        // uses the exact πr² scaled by the factor squared. Circles on line roles
                        // reach the default case.
                        el.Polygons.Add(new Polygon2
                        {
                            Outer = Enumerable.Range(0, 72)
                                .Select(i => Pt3(c.Center + new Vector3d(Math.Cos(i * Math.PI / 36) * c.Radius,
                                    Math.Sin(i * Math.PI / 36) * c.Radius, 0)))
                                .ToList(),
                        });
                        el.HostAreaM2 = Math.Round(Math.PI * c.Radius * c.Radius * factor * factor, 6);
                        break;
                    case Hatch h when !isLine:
                    {
                        var loops = new List<List<Point2>>();
                        bool curved = false;
                        // Non-polyline loops, such as edge loops with curves, only set the flag;
                        // polyline loops have their bulges discretised as closed rings.
                        for (int k = 0; k < h.NumberOfLoops; k++)
                        {
                            HatchLoop loop = h.GetLoopAt(k);
                            if (!loop.IsPolyline) { curved = true; continue; }
                            var vs = loop.Polyline.Cast<BulgeVertex>().Select(v => (v.Vertex, v.Bulge)).ToList();
                            loops.Add(BulgePoints(vs, true).Select(At).ToList());
                        }
                        // Uma hachura degenerada não derruba a extração inteira:
                        // perde só a área reportada.
                        try { el.HostAreaM2 = Math.Round(h.Area * factor * factor, 6); }
                        catch (Exception) { /* loop degenerado: o módulo mede pelo próprio contorno */ }
                        // One curved loop rejects the whole hatch even when its other loops are
                        // polygonal; the element is dropped and a blocking gap is added.
                        if (curved || loops.Count == 0)
                        {
                            snapshot.Gaps.Add(new DataGap
                            {
                                Code = "hachura-nao-interpretada",
                                Severity = GapSeverity.Bloqueante,
                                Role = rule.Role,
                                Message = "Hachura " + eid + " tem contorno formado por curvas não poligonais: recrie-a a partir de uma polilinha fechada.",
                                ElementIds = { eid },
                            });
                            continue;
                        }
                        // Maior laço = contorno; demais = furos.
                        var ordered = loops.Where(r => r.Count >= 3)
                            .OrderByDescending(r => Math.Abs(Geo.SignedArea(r)))
                            .ToList();
                        el.Polygons.Add(new Polygon2 { Outer = ordered[0], Holes = ordered.Skip(1).ToList() });
                        break;
                    }
                    // A Line on a boundary role becomes a two-point path; Z is dropped.
                    case Line ln when isLine:
                        el.Lines.Add([Pt3(ln.StartPoint), Pt3(ln.EndPoint)]);
                        break;
                    // Catches everything not handled above: Lines on area roles, Circles or
                    // Hatches on line roles, non-planar polylines and any other entity type. Each
                    // gets a warning and no element.
                    default:
                        snapshot.Gaps.Add(new DataGap
                        {
                            Code = "objeto-nao-interpretado",
                            Severity = GapSeverity.Aviso,
                            Role = rule.Role,
                            Message = $"{e.GetType().Name} {eid} na layer {e.Layer} não foi interpretado como {rule.Role}.",
                            ElementIds = { eid },
                        });
                        continue;
                }
                snapshot.Elements.Add(el);
            }
            // A área declarada entra como propriedade do elemento que contém o bloco.
            foreach (var (at, raw, owner) in areaDeclarations)
            {
                SnapshotElement? el = snapshot.Elements.FirstOrDefault(e =>
                    e.Polygons.Count > 0 && Geo.Contains(e.Polygons[0].Outer, at));
                if (el is null) continue;
                // A second declaration inside the same element only adds a warning naming both
                // ids; the first value stays.
                if (el.Properties.ContainsKey("areaDeclaradaM2"))
                    snapshot.Gaps.Add(new DataGap
                    {
                        Code = "area-declarada-ambigua",
                        Severity = GapSeverity.Aviso,
                        Message = "Mais de um bloco de área declarada dentro de " + el.Id + "; usado o primeiro.",
                        ElementIds = { el.Id, owner },
                    });
                else
                    el.Properties["areaDeclaradaM2"] = raw.Replace("m²", string.Empty)
                        .Replace("m2", string.Empty).Trim();
            }
            // Every external reference in the block table gets a Ressalva gap, regardless of the
            // "Somente seleção" option.
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in blockTable)
            {
                var b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (b.IsFromExternalReference)
                    snapshot.Gaps.Add(new DataGap
                    {
                        Code = "xref-nao-lida",
                        Severity = GapSeverity.Ressalva,
                        Message = "Referência externa \"" + b.Name + "\" não foi lida.",
                    });
            }
            tr.Commit();
            // Checked after extraction, so an empty mapping still yields the unit and xref gaps
            // along with this blocking one.
            if (mapping.IsEmpty)
                snapshot.Gaps.Add(new DataGap
                {
                    Code = "mapeamento-vazio",
                    Severity = GapSeverity.Bloqueante,
                    Message = "Nenhuma layer ou bloco mapeado: use o assistente de mapeamento.",
                });
            return snapshot;

            // Local functions capture factor: they scale X and Y to metres and round to 6 decimals
            // (micrometres). Pt3 discards Z.
            Point2 At(Point2d p) => new(Math.Round(p.X * factor, 6), Math.Round(p.Y * factor, 6));
            Point2 Pt3(Point3d p) => new(Math.Round(p.X * factor, 6), Math.Round(p.Y * factor, 6));
        }, write: false, ct);

    /// <summary>
    /// Pairs each vertex with its bulge and passes the Closed flag, so a closed polyline's closing
    /// arc is discretised as well.
    /// </summary>
    private static IEnumerable<Point2d> PolylinePoints(Polyline pl) =>
        BulgePoints([.. Enumerable.Range(0, pl.NumberOfVertices)
            .Select(i => (pl.GetPoint2dAt(i), pl.GetBulgeAt(i)))],
            pl.Closed);

    /// <summary>
    /// Discretiza os arcos (bulges) em segmentos de no máximo 5°.
    /// </summary>
    private static List<Point2d> BulgePoints(List<(Point2d P, double Bulge)> vertices, bool closed)
    {
        var pts = new List<Point2d>();
        int n = vertices.Count;
        for (int i = 0; i < n; i++)
        {
            var (p, bulge) = vertices[i];
            pts.Add(p);
            bool last = i == n - 1;
            // A zero bulge is a straight segment. The last vertex of an open path has no segment
            // after it.
            if (bulge == 0 || (last && !closed)) continue;
            Point2d next = vertices[(i + 1) % n].P;
            // Bulge is tan(θ/4), so θ is the signed included angle of the arc, positive
            // counterclockwise; bulge 1 gives θ = π, a semicircle.
            double theta = 4 * Math.Atan(bulge);
            // Enough steps that each sub-arc is at most 5°, with at least 2. A semicircle gives 36
            // steps and adds 35 interior points, because the end vertex is added by the next
            // iteration, or for a closed ring is already the first point.
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(theta) / (Math.PI / 36)));
            double chord = p.GetDistanceTo(next);
            // Coincident vertices have no arc to draw and would make the radius zero.
            if (chord == 0) continue;
            // Chord-angle relation; e.g. chord 2 with θ = π gives radius 1.
            double radius = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            Vector2d mid = (next - p).GetNormal();
            var n2 = new Vector2d(-mid.Y, mid.X);
            // peak is the sagitta of the minor arc. The centre sits radius − peak from the chord
            // midpoint for arcs up to 180° and on the opposite side (peak − radius) for larger
            // ones. With chord 2 and radius 1 both are zero, so the centre is the midpoint.
            double peak = radius - Math.Sqrt(Math.Max(0, radius * radius - chord * chord / 4));
            double center = Math.Abs(bulge) > 1 ? peak - radius : radius - peak;
            // The sign of the bulge picks which side of the chord, along its left normal n2, the
            // centre lies on.
            var centerPt = new Point2d((p.X + next.X) / 2, (p.Y + next.Y) / 2)
                         + n2 * (bulge > 0 ? center : -center);
            // Interior points sweep from the start vertex's angle by θ·j/steps, so they follow the
            // arc's direction.
            double start = Math.Atan2(p.Y - centerPt.Y, p.X - centerPt.X);
            for (int j = 1; j < steps; j++)
            {
                double a = start + theta * j / steps;
                pts.Add(new Point2d(centerPt.X + radius * Math.Cos(a),
                                    centerPt.Y + radius * Math.Sin(a)));
            }
        }
        return pts;
    }

    /// <summary>
    /// Returns null on success and a user-facing message otherwise. Unlike Active, a wrong document
    /// is reported rather than thrown, and the call takes no cancellation.
    /// </summary>
    public Task<string?> LocateAsync(string projectKey, IReadOnlyCollection<string> elementIds) =>
        _dispatcher.InvokeAsync(doc =>
        {
            if (doc is null || ProjectRef.KeyOf(doc) != projectKey)
                return "Ative este desenho no AutoCAD para localizar os objetos.";
            Database db = doc.Database;
            var ids = new List<ObjectId>();
            Extents3d? extents = null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (string h in elementIds)
                {
                    // Ids that are not hexadecimal handles, or that point to missing, erased or
                    // non-entity objects, are skipped silently.
                    if (!long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handleValue)) continue;
                    if (!db.TryGetObjectId(new Handle(handleValue), out ObjectId id) || id.IsNull || id.IsErased) continue;
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    ids.Add(id);
                    // Extents3d is a struct, so AddExtents changes the local copy acc, which must
                    // be written back to extents.
                    if (Cad.Bounds(e) is Extents3d b)
                    {
                        if (extents is { } acc)
                        {
                            acc.AddExtents(b);
                            extents = acc;
                        }
                        else extents = b;
                    }
                }
                tr.Commit();
            }
            // The message is returned only when none of the ids resolved; a partial match still
            // selects what was found.
            if (ids.Count == 0)
                return "Esses objetos não existem mais no desenho.";
            // Found entities become the editor's current selection, then the view zooms to the
            // union of their bounds when any bounds exist.
            doc.Editor.SetImpliedSelection(ids.ToArray());
            if (extents is { } ext)
                Cad.ZoomTo(doc.Editor, ext);
            return null;
        }, write: true, CancellationToken.None);

    // --- Correção assistida ---

    public Task<CorrectionOutcome> ApplyCorrectionAsync(string projectKey, CorrectionProposal proposal,
        string option, CancellationToken ct) =>
        _dispatcher.InvokeAsync<CorrectionOutcome>(doc =>
        {
            // Every other correction kind is declined without opening the drawing.
            if (proposal.Kind != CorrectionKind.FecharPolilinha)
                return new CorrectionOutcome { Applied = false, Message = "Esta correção não é suportada no AutoCAD." };

            Database db = Active(doc, projectKey).Database;
            // Single throws unless exactly one element id is given; a bad handle or an erased
            // object returns a not-applied outcome.
            if (!long.TryParse(proposal.ElementIds.Single(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handleValue)
                || !db.TryGetObjectId(new Handle(handleValue), out ObjectId id) || id.IsErased)
                return new CorrectionOutcome { Applied = false, Message = "A polilinha não existe mais no desenho." };

            using Transaction tr = db.TransactionManager.StartTransaction();
            // Returning here disposes the transaction uncommitted, so nothing is changed.
            if (tr.GetObject(id, OpenMode.ForWrite) is not Polyline pl || pl.Closed)
                return new CorrectionOutcome { Applied = false, Message = "O objeto não é uma polilinha aberta." };

            // Measured in drawing units, not metres, unlike the gap reported by extraction.
            double gap = pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1));
            int before = pl.NumberOfVertices;
            // When the last vertex repeats the first within 1e-6 of the length (at least 1e-6
            // units), it is removed so closing does not add a zero-length segment; length 200
            // gives a tolerance of 0.0002. At most 3 vertices are never reduced.
            if (pl.NumberOfVertices > 3 && gap < 1e-6 * Math.Max(1, pl.Length))
                pl.RemoveVertexAt(pl.NumberOfVertices - 1);
            pl.Closed = true;
            tr.Commit();
            // The vertex count after closing shows whether the duplicate end vertex was dropped.
            return new CorrectionOutcome
            {
                Applied = true,
                Before = $"polilinha aberta, {before} vértices",
                After = $"polilinha fechada, {pl.NumberOfVertices} vértices",
                Message = "Use Desfazer (U) para reverter.",
            };
        }, write: true, ct);

    // --- Sincronização ---

    public IDisposable WatchChanges(string projectKey, Action changed)
    {
        // Searches all open documents, not only the active one. When none matches, a Watch with no
        // database is returned and disposing it does nothing.
        Document? doc = Application.DocumentManager.Cast<Document>()
            .FirstOrDefault(d => ProjectRef.KeyOf(d) == projectKey);
        if (doc is null) return new Watch(null, null, null);
        Database db = doc.Database;
        // One handler serves modify and append events. It fires once per object event, so changed
        // may run many times for a single edit, and its exceptions are logged instead of reaching
        // AutoCAD.
        var handler = new ObjectEventHandler((_, _) =>
        {
            try { changed(); }
            catch (Exception ex) { AgentLog.Error("Monitoramento normativo", ex); }
        });
        db.ObjectModified += handler;
        db.ObjectAppended += handler;
        var erased = new ObjectErasedEventHandler((_, _) =>
        {
            try { changed(); }
            catch (Exception ex) { AgentLog.Error("Monitoramento normativo", ex); }
        });
        db.ObjectErased += erased;
        return new Watch(db, handler, erased);
    }

    /// <summary>
    /// Holds the subscriptions made by WatchChanges. Dispose removes them once and then clears _db,
    /// so later calls do nothing.
    /// </summary>
    private sealed class Watch(Database? db, ObjectEventHandler? handler, ObjectErasedEventHandler? erased) : IDisposable
    {
        private Database? _db = db;

        public void Dispose()
        {
            // The no-op Watch from an unmatched project key has no database and returns here.
            if (_db is null || handler is null) return;
            try
            {
                _db.ObjectModified -= handler;
                _db.ObjectAppended -= handler;
                if (erased is not null) _db.ObjectErased -= erased;
            }
            catch (Exception) { /* desenho já fechado */ }
            _db = null;
        }
    }
}
