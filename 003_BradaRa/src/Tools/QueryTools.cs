/*
 * Holds three read-only listing tools, each running inside one ctx.Read transaction and returning
 * results through Query.Page. The layer and definition tools first build a full list of item
 * dictionaries from a symbol table, the block table or the layout dictionary, apply an optional
 * name filter from Query.Glob, and only then page the list. Most flags are added only when they
 * differ from the usual state. The entity query streams entities from Query.Entities through a
 * Query.Filter: it counts every match by type and layer but describes only the matches inside the
 * requested page.
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Lista as camadas (layers) com cor, linetype, estado e quantidade de objetos.</summary>
public sealed class ListLayersTool : CadTool
{
    public override string Name => "list_layers";
    public override string DisplayName => "Listar camadas";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description =>
        "Lista as camadas (layers) com cor, tipo de linha, espessura, estado (ligada, congelada, " +
        "travada, imprime), descrição e quantos objetos cada uma tem (no Model e nos layouts). " +
        "Em projetos grandes, use filtros ou peça a página seguinte com offset.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Opt("name_contains", S.Str("Filtra pelo nome (parte do nome; aceita * e ?).")),
        S.Opt("count_entities", S.Bool("Conta os objetos de cada camada (padrão true; em desenhos enormes pode demorar).")),
        S.Opt("limit", S.Int("Máximo de camadas por página (padrão 200, máximo 500).")),
        S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")));

    public override object? Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Read(tr =>
        {
            var db = ctx.Db;
            // When name_contains is absent the filter stays null and every layer passes.
            Regex? filter = args.OptString("name_contains") is { } nc ? Query.Glob(nc, true) : null;
            // limit is clamped to 1..500 and offset to 0..10,000,000, so a limit of 0 becomes 1, a
            // limit of 9999 becomes 500, and a negative offset becomes 0.
            var limit = Math.Clamp(args.Int("limit", 200), 1, 500);
            var offset = Math.Clamp(args.Int("offset", 0), 0, 10000000);
            var countEntities = args.Bool("count_entities", true);

            // Per-layer counts are computed once for the whole drawing before the loop and looked
            // up by layer ObjectId. When count_entities is false, the entities key is left out
            // entirely.
            Dictionary<ObjectId, int>? counts = countEntities ? Query.CountByLayer(db, tr) : null;
            var list = new List<object?>();
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (var id in table)
            {
                var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                // The name filter runs before the linetype record is opened, so excluded layers
                // cost no further lookups.
                if (filter is not null && !filter.IsMatch(layer.Name)) continue;
                var item = new Dictionary<string, object?>
                {
                    ["name"] = layer.Name,
                    ["color"] = Cad.ColorText(layer.Color),
                    ["linetype"] = ((LinetypeTableRecord)tr.GetObject(layer.LinetypeObjectId, OpenMode.ForRead)).Name,
                    ["lineweight"] = Cad.LineWeightText(layer.LineWeight)
                };
                // Flags are written only when they differ from the defaults of on, thawed,
                // unlocked and plottable. A missing key therefore means the default.
                if (layer.IsOff) item["on"] = false;
                if (layer.IsFrozen) item["frozen"] = true;
                if (layer.IsLocked) item["locked"] = true;
                if (!layer.IsPlottable) item["plot"] = false;
                if (!string.IsNullOrEmpty(layer.Description)) item["description"] = layer.Description;
                if (id == db.Clayer) item["current"] = true;
                if (layer.IsDependent) item["xref"] = true;
                // A layer absent from the counts reports 0 rather than omitting the key.
                if (counts is not null)
                    item["entities"] = counts.TryGetValue(id, out var c) ? c : 0;
                list.Add(item);
            }

            // Filtering happens before paging, so offset and limit index the filtered list, not
            // the full layer table.
            return Query.Page("layers", list, offset, limit);
        });
    }
}

/// <summary>Lista definições do desenho: blocos, estilos de texto, cota e linetypes.</summary>
public sealed class ListDefinitionsTool : CadTool
{
    public override string Name => "list_definitions";
    public override string DisplayName => "Listar blocos e estilos";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description =>
        "Lista o que está definido no desenho: blocks (blocos, com atributos e quantas vezes " +
        "estão inseridos), text_styles, dim_styles (estilos de cota, com escala e altura do " +
        "texto), linetypes, layouts ou xrefs (referências externas). " +
        "Use antes de inserir blocos ou escolher estilos: só existem os que aparecem aqui. " +
        "Em projetos grandes, use filtros ou peça a página seguinte com offset.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("kind", S.Str("O que listar.",
            ["blocks", "text_styles", "dim_styles", "linetypes", "layouts", "xrefs"])),
        S.Opt("name_contains", S.Str("Filtra pelo nome (parte do nome; aceita * e ?).")),
        S.Opt("limit", S.Int("Máximo de itens por página (padrão 200, máximo 500).")),
        S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")));

    public override object? Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Read(tr =>
        {
            var db = ctx.Db;
            var kind = args.String("kind").ToLowerInvariant();
            var limit = Math.Clamp(args.Int("limit", 200), 1, 500);
            var offset = Math.Clamp(args.Int("offset", 0), 0, 10000000);
            Regex? filter = args.OptString("name_contains") is { } nc ? Query.Glob(nc, true) : null;
            // A local predicate shared by every kind; with no filter it keeps every name.
            bool Keep(string name) => filter is null || filter.IsMatch(name);

            // kind was lowercased, so matching ignores case. Any other value reaches the default
            // arm and throws a ToolException.
            switch (kind)
            {
                case "blocks":
                {
                    // Contagem de inserções por bloco
                    var inserts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Insertion counts are gathered first over every entity from the "all" space
                    // selection. They are keyed by Describe.BlockName without regard to case, so
                    // each definition below can look up its count by its own name. This full walk
                    // is the costly step on large drawings.
                    foreach (var (ent, _) in Query.Entities(db, tr, "all"))
                    {
                        if (ent is BlockReference br)
                        {
                            var bName = Describe.BlockName(br, tr);
                            inserts[bName] = inserts.TryGetValue(bName, out var c) ? c + 1 : 1;
                        }
                    }
                    var list = new List<object?>();
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (var id in bt)
                    {
                        var rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Layout, anonymous and xref blocks are skipped; xrefs have their own
                        // kind.
                        if (rec.IsLayout || rec.IsAnonymous || rec.IsFromExternalReference) continue;
                        if (!Keep(rec.Name)) continue;
                        var attributes = new List<object?>();
                        // Attribute definitions are read only when the record reports having some,
                        // which avoids walking every block's contents. Each one gives its tag,
                        // prompt and default text.
                        if (rec.HasAttributeDefinitions)
                        {
                            foreach (var defId in rec)
                            {
                                if (tr.GetObject(defId, OpenMode.ForRead) is AttributeDefinition ad)
                                    attributes.Add(new Dictionary<string, object?>
                                    {
                                        ["tag"] = ad.Tag, ["prompt"] = ad.Prompt, ["value"] = ad.TextString
                                    });
                            }
                        }
                        list.Add(new Dictionary<string, object?>
                        {
                            ["name"] = rec.Name,
                            ["attributes"] = attributes,
                            ["insertions"] = inserts.TryGetValue(rec.Name, out var n) ? n : 0
                        });
                    }
                    return Query.Page("blocks", list, offset, limit);
                }
                case "text_styles":
                {
                    var list = new List<object?>();
                    var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    foreach (var id in table)
                    {
                        var rec = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Shape-file styles and erased records are skipped. fixed_height appears
                        // only when TextSize exceeds 1e-9, because a height of 0 means the style
                        // has no fixed height. file appears only when FileName is non-empty.
                        if (rec.IsShapeFile || rec.IsErased || !Keep(rec.Name)) continue;
                        var it = new Dictionary<string, object?>
                        {
                            ["name"] = rec.Name
                        };
                        it["font"] = rec.Font.TypeFace;
                        if (rec.FileName.Length > 0) it["file"] = rec.FileName;
                        if (rec.TextSize > 1e-9) it["fixed_height"] = Cad.R(rec.TextSize);
                        it["width_factor"] = Cad.R(rec.XScale, 4);
                        it["oblique_angle"] = Cad.R(rec.ObliquingAngle, 4);
                        if (id == db.Textstyle) it["current"] = true;
                        list.Add(it);
                    }
                    return Query.Page("text_styles", list, offset, limit);
                }
                case "dim_styles":
                {
                    var list = new List<object?>();
                    var table = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    foreach (var id in table)
                    {
                        var rec = (DimStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (rec.IsErased || !Keep(rec.Name)) continue;
                        var it = new Dictionary<string, object?>
                        {
                            ["name"] = rec.Name,
                            ["text_height"] = Cad.R(rec.Dimtxt),
                            ["arrow_size"] = Cad.R(rec.Dimasz),
                            ["units_per_drawing_unit"] = Cad.R(rec.Dimscale, 4),
                            ["precision"] = rec.Dimdec
                        };
                        // The dimension text style name is looked up only when DIMTXSTY is set.
                        if (rec.Dimtxsty != ObjectId.Null)
                            it["text_style"] = ((TextStyleTableRecord)tr.GetObject(rec.Dimtxsty, OpenMode.ForRead)).Name;
                        if (id == db.Dimstyle) it["current"] = true;
                        list.Add(it);
                    }
                    return Query.Page("dim_styles", list, offset, limit);
                }
                case "linetypes":
                {
                    var list = new List<object?>();
                    var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    foreach (var id in table)
                    {
                        var rec = (LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (rec.IsErased || !Keep(rec.Name)) continue;
                        var it = new Dictionary<string, object?>
                        {
                            ["name"] = rec.Name,
                            ["description"] = rec.Comments
                        };
                        if (id == db.Celtype) it["current"] = true;
                        list.Add(it);
                    }
                    return Query.Page("linetypes", list, offset, limit);
                }
                case "layouts":
                {
                    var list = new List<object?>();
                    var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in dict)
                    {
                        if (tr.GetObject(entry.Value, OpenMode.ForRead) is not Layout lay) continue;
                        if (lay.ModelType || !Keep(lay.LayoutName)) continue;
                        var it = new Dictionary<string, object?>
                        {
                            ["name"] = lay.LayoutName,
                            ["order"] = lay.TabOrder
                        };
                        // paper_size is omitted when the plot paper size is exactly (0,0).
                        if (!lay.PlotPaperSize.IsEqualTo(Point2d.Origin))
                            it["paper_size"] = new { width = Cad.R(lay.PlotPaperSize.X), height = Cad.R(lay.PlotPaperSize.Y) };
                        var vpIds = lay.GetViewports();
                        // The layout's own paper-space viewport is among the ids, so one is
                        // subtracted: 3 ids report 2, and 0 or 1 id report 0.
                        it["viewports"] = vpIds.Count > 1 ? vpIds.Count - 1 : 0;
                        // current compares the layout name with CTAB ignoring case, and every
                        // layout gets the key as true or false.
                        it["current"] = string.Equals(
                            Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Application
                                .GetSystemVariable("CTAB")),
                            lay.LayoutName, StringComparison.OrdinalIgnoreCase);
                        list.Add(it);
                    }
                    return Query.Page("layouts", list, offset, limit);
                }
                case "xrefs":
                {
                    var list = new List<object?>();
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (var id in bt)
                    {
                        var rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Only external-reference blocks pass. resolved is true only for status
                        // Resolved, and overlay marks overlay-type references.
                        if (!rec.IsFromExternalReference || !Keep(rec.Name)) continue;
                        var it = new Dictionary<string, object?>
                        {
                            ["name"] = rec.Name,
                            ["status"] = rec.XrefStatus.ToString(),
                            ["path"] = rec.PathName,
                            ["overlay"] = rec.IsFromOverlayReference,
                            ["resolved"] = rec.XrefStatus == XrefStatus.Resolved
                        };
                        list.Add(it);
                    }
                    return Query.Page("xrefs", list, offset, limit);
                }
                default:
                    throw new ToolException($"'kind' inválido: {kind}. Use blocks, text_styles, dim_styles, linetypes, layouts ou xrefs.");
            }
        });
    }
}

/// <summary>Consulta objetos com filtros combinados e devolve um resumo de cada um.</summary>
public sealed class QueryEntitiesTool : CadTool
{
    public override string Name => "query_entities";
    public override string DisplayName => "Consultar objetos";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description =>
        "Procura objetos do desenho com filtros combinados (tipo, camada, bloco, texto, região) " +
        "e devolve um resumo de cada um: handle (o id usado pelas outras ferramentas), tipo, camada " +
        "e a geometria principal (pontos, comprimento, área, texto, bloco e atributos...). " +
        "Tipos DXF comuns: LINE, LWPOLYLINE, POLYLINE, CIRCLE, ARC, ELLIPSE, SPLINE, TEXT, MTEXT, " +
        "INSERT (blocos), DIMENSION, HATCH, LEADER, MULTILEADER, IMAGE, POINT, SOLID, 3DSOLID. " +
        "Em desenhos grandes, filtre e use count_only para ter uma visão geral antes de listar. " +
        "Em projetos grandes, use filtros ou peça a página seguinte com offset.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Opt("types", S.Arr(S.Str("Tipo DXF."), "Tipos DXF (ex.: [\"LINE\", \"LWPOLYLINE\"]).")),
        S.Opt("layers", S.Arr(S.Str("Camada."), "Camadas (aceita * e ?).")),
        S.Opt("block_name", S.Str("Para INSERT: nome do bloco (aceita * e ?).")),
        S.Opt("text_contains", S.Str("Texto contido em TEXT/MTEXT ou nos atributos de blocos (sem diferenciar maiúsculas).")),
        S.Opt("window", S.ObjItem(
            S.Req("min", CadSchema.Point("Canto inferior esquerdo.")),
            S.Req("max", CadSchema.Point("Canto superior direito.")),
            S.Opt("mode", S.Str("crossing (toca a região, padrão) ou inside (inteiramente dentro).",
                ["crossing", "inside"])))),
        S.Opt("space", S.Str("model (padrão), current (o espaço atual) ou all (Model e todos os layouts).",
            ["model", "current", "all"])),
        S.Opt("limit", S.Int("Máximo de objetos por página (padrão 50, máximo 200).")),
        S.Opt("offset", S.Int("Quantos itens pular (paginação, padrão 0). Use o next_offset da resposta anterior.")),
        S.Opt("count_only", S.Bool("Só as contagens por tipo e camada, sem a lista.")));

    public override object? Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Read(tr =>
        {
            var db = ctx.Db;
            // The Query.Filter built from args holds every matching criterion. Execute itself
            // reads only space, paging and count_only.
            var filter = new Query.Filter(args);
            // limit is clamped to 1..200 with default 50, and offset to 0..10,000,000.
            var limit = Math.Clamp(args.Int("limit", 50), 1, 200);
            var offset = Math.Clamp(args.Int("offset", 0), 0, 10000000);
            var countOnly = args.Bool("count_only", false);
            var list = new List<Dictionary<string, object?>>();
            var byType = new Dictionary<string, int>();
            var byLayer = new Dictionary<string, int>();
            var matched = 0;

            // space defaults to "model" when absent. Entities are streamed, so counting visits
            // every one while only the page is described.
            foreach (var (ent, space) in Query.Entities(db, tr, args.OptString("space") ?? "model"))
            {
                if (!filter.Matches(ent, tr)) continue;
                // matched counts every entity that passes the filter, before any paging. matched,
                // by_type and by_layer therefore describe the whole result, not the page.
                matched++;
                var type = Describe.DxfName(ent);
                byType[type] = byType.TryGetValue(type, out var c) ? c + 1 : 1;
                byLayer[ent.Layer] = byLayer.TryGetValue(ent.Layer, out var l) ? l + 1 : 1;
                if (countOnly) continue;
                // Paging is by position among matches. With offset 50 and limit 50, matches 1..50
                // are skipped, 51..100 are described and the rest are only counted. The loop keeps
                // going after the page fills so the totals stay complete.
                if (matched <= offset) continue;
                if (list.Count >= limit) continue;
                // Describe.Entity, the per-item summary, runs only for entities inside the page.
                var item = Describe.Entity(ent, tr, false);
                // space is added only for entities outside model space, so a missing key means
                // Model.
                if (space != "Model") item["space"] = space;
                list.Add(item);
            }

            // by_type keeps every type, while by_layer keeps only the 40 largest layers; both are
            // sorted by count, descending.
            var result = new Dictionary<string, object?>
            {
                ["matched"] = matched,
                ["by_type"] = byType.OrderByDescending(kv => kv.Value).ToDictionary(kv => kv.Key, kv => kv.Value),
                ["by_layer"] = byLayer.OrderByDescending(kv => kv.Value).Take(40).ToDictionary(kv => kv.Key, kv => kv.Value)
            };
            // A count_only response carries only the totals, without offset, returned or entities.
            if (!countOnly)
            {
                result["offset"] = offset;
                result["returned"] = list.Count;
                result["entities"] = list;
                // next_offset and the note appear only while matches remain beyond this page. With
                // matched 120, offset 50 and returned 50, next_offset is 100; with matched 100
                // both keys are left out.
                if (matched > offset + list.Count)
                {
                    result["next_offset"] = offset + list.Count;
                    result["note"] =
                        $"Mostrando {list.Count} de {matched} (a partir de {offset}). " +
                        $"Peça a página seguinte com offset={offset + list.Count} ou refine os filtros.";
                }
            }
            return result;
        });
    }
}
