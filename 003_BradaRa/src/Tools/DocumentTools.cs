/*
 * Holds two read-only tools over the open drawing: one frames the editor view on a computed box,
 * the other gathers a summary dictionary of the drawing's settings, content and tables. The zoom
 * tool picks its box by mode. It can build a window from two points, merge the bounds of the given
 * handles, or take the extents of model space or of the current layout's block. It calls
 * Cad.ZoomTo only once a box exists, and returns ok=false otherwise. The info tool runs every
 * lookup inside one ctx.Read transaction, and some keys appear only when their data exists.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Enquadra a vista: objetos selecionados, algumas alças ou o desenho todo.</summary>
public sealed class ZoomTool : CadTool
{
    public override string Name => "zoom";
    public override string DisplayName => "Enquadrar a vista";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    /// <summary>
    /// Requests the write lock while Risk stays ReadOnly. The two flags are set independently, and
    /// this tool changes only the view, not the drawing's entities.
    /// </summary>
    public override bool NeedsWriteLock => true;

    public override string Description =>
        "Enquadra a vista atual: extents (todo o desenho), window (uma região) ou handles " +
        "(alguns objetos). Útil antes de capture_view para ver uma parte do desenho. " +
        "Não altera o desenho.";

    /// <summary>
    /// Only mode is required. min and max matter only for window, and handles only for handles, so
    /// the schema cannot enforce that pairing and each branch of Execute reads just the arguments
    /// it needs.
    /// </summary>
    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("mode", S.Str("O que enquadrar.",
            ["extents", "window", "handles"])),
        S.Opt("min", CadSchema.Point("window: canto inferior esquerdo.")),
        S.Opt("max", CadSchema.Point("window: canto superior direito.")),
        S.Opt("handles", CadSchema.Handles("handles: objetos a enquadrar.")));

    public override object? Execute(CadContext ctx, ToolArgs args)
    {
        // The mode is lowercased before the switch, so "Window" or "EXTENTS" select the same
        // branch. An unknown value reaches the last arm and throws a ToolException.
        var mode = args.String("mode").ToLowerInvariant();
        // Window reorders the corners per axis with Math.Min and Math.Max and forces Z to 0, so
        // min (10,5) with max (2,8) becomes (2,5)-(10,8). For extents, Cad.ModelExtents is used
        // when TILEMODE is on or the current space is model space; otherwise SpaceExtents walks
        // the current space block. Handles and both extents arms can yield null.
        Extents3d? extents = mode switch
        {
            "window" => new Extents3d(
                new Point3d(Math.Min(args.Point("min")!.X, args.Point("max")!.X),
                    Math.Min(args.Point("min")!.Y, args.Point("max")!.Y), 0),
                new Point3d(Math.Max(args.Point("min")!.X, args.Point("max")!.X),
                    Math.Max(args.Point("min")!.Y, args.Point("max")!.Y), 0)),
            "handles" => ctx.Read(tr =>
            {
                var missing = new List<string>();
                var ids = Cad.EntityIds(ctx.Db, tr, args.Handles("handles", true), missing);
                // Starts null so the first entity with bounds becomes the box as it is and later
                // ones grow it. Entities for which Cad.Bounds gives null are skipped, and if none
                // has bounds the arm returns null.
                Extents3d? e = null;
                foreach (var id in ids)
                {
                    if (Cad.Bounds((Entity)tr.GetObject(id, OpenMode.ForRead)) is { } b)
                    {
                        if (e is null)
                            e = b;
                        else
                        {
                            // Extents3d is a struct, so the value is copied out, grown with
                            // AddExtents and stored back. Calling AddExtents on e.Value directly
                            // would change only a temporary copy.
                            var merged = e.Value;
                            merged.AddExtents(b);
                            e = merged;
                        }
                    }
                }
                return e;
            }),
            "extents" when ctx.Db.TileMode || ctx.Db.CurrentSpaceId == SymbolUtilityServices.GetBlockModelSpaceId(ctx.Db) =>
                ctx.Read(tr => Cad.ModelExtents(ctx.Db, tr, 200000)),
            "extents" => ctx.Read(tr => SpaceExtents(ctx.Db, tr)),
            _ => throw new ToolException($"'mode' inválido: {mode}. Use extents, window ou handles.")
        };

        // A null box (empty space or handles without bounds) returns an error object before any
        // zoom, so ZoomTo only ever receives a real box.
        if (extents is null)
            return new { ok = false, error = "Nada para enquadrar (desenho vazio ou objetos sem extensão)." };
        Cad.ZoomTo(ctx.Ed, extents.Value);
        // The reported min and max are the box actually zoomed to, after the corner reordering in
        // window mode.
        return new
        {
            ok = true,
            min = Cad.P(extents.Value.MinPoint),
            max = Cad.P(extents.Value.MaxPoint)
        };
    }

    /// <summary>
    /// Returns the union of bounds of the entities in the block of db.CurrentSpaceId, used for
    /// extents when the current space is not model space. Non-entity objects and entities without
    /// bounds are skipped, and a space with nothing measurable gives null. It uses the same
    /// copy-grow-store merge as the handles branch.
    /// </summary>
    private static Extents3d? SpaceExtents(Database db, Transaction tr)
    {
        Extents3d? e = null;
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        foreach (var id in space)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
            if (Cad.Bounds(ent) is { } b)
            {
                if (e is null)
                    e = b;
                else
                {
                    var merged = e.Value;
                    merged.AddExtents(b);
                    e = merged;
                }
            }
        }
        return e;
    }
}

/// <summary>Visão geral do desenho.</summary>
public sealed class GetDrawingInfoTool : CadTool
{
    public override string Name => "get_drawing_info";
    public override string DisplayName => "Ler informações do desenho";
    public override ToolRisk Risk => ToolRisk.ReadOnly;

    public override string Description =>
        "Visão geral do desenho aberto: arquivo, UNIDADES (INSUNITS: confira antes de desenhar, " +
        "todas as coordenadas e medidas das ferramentas estão nas unidades do desenho), " +
        "limites reais do conteúdo do Model, espaço e camada atuais, escala de anotação, " +
        "estilos atuais, quantidade de objetos por tipo no Model, layouts, blocos, " +
        "referências externas e imagens.";

    /// <summary>
    /// Takes no arguments; args is not read.
    /// </summary>
    public override Dictionary<string, object?> Schema => S.Obj();

    public override object? Execute(CadContext ctx, ToolArgs args)
    {
        return ctx.Read(tr =>
        {
            var db = ctx.Db;
            // current_space is "Model" when TILEMODE is on, otherwise the CTAB system variable,
            // the name of the active layout tab. units gives INSUNITS as its integer code and a
            // name, plus LUNITS and LUPREC. The current layer, text style and dimension style
            // names come from opening their table records in this transaction.
            var info = new Dictionary<string, object?>
            {
                ["file"] = ctx.Doc.Name,
                ["saved"] = ctx.Doc.IsNamedDrawing,
                ["read_only"] = ctx.Doc.IsReadOnly,
                ["autocad_version"] = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString(),
                ["units"] = new { code = (int)db.Insunits, name = Cad.UnitsName(db.Insunits), lunits = db.Lunits, luprec = db.Luprec },
                ["current_space"] = db.TileMode ? "Model" : Convert.ToString(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CTAB")),
                ["current_layer"] = ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name,
                ["current_text_style"] = ((TextStyleTableRecord)tr.GetObject(db.Textstyle, OpenMode.ForRead)).Name,
                ["current_dim_style"] = ((DimStyleTableRecord)tr.GetObject(db.Dimstyle, OpenMode.ForRead)).Name,
                ["ltscale"] = Cad.R(db.Ltscale, 4),
                ["dimscale"] = Cad.R(db.Dimscale, 4)
            };
            // Reading the current annotation scale can throw; the key is then left out, so
            // annotation_scale is optional in the result.
            try
            {
                info["annotation_scale"] = db.Cannoscale.Name;
            }
            catch
            {
                // sem escala de anotação
            }

            // When Cad.ModelExtents yields a box, width and height come from it: min (0,0) and max
            // (420,297) give width 420 and height 297, rounded by Cad.R to 4 places. Otherwise
            // model_extents holds a message string instead of an object, so its type varies.
            if (Cad.ModelExtents(db, tr, 200000) is { } ext)
            {
                info["model_extents"] = new
                {
                    min = Cad.P(ext.MinPoint),
                    max = Cad.P(ext.MaxPoint),
                    width = Cad.R(ext.MaxPoint.X - ext.MinPoint.X, 4),
                    height = Cad.R(ext.MaxPoint.Y - ext.MinPoint.Y, 4)
                };
            }
            else
                info["model_extents"] = "o Model está vazio";

            // objetos do Model por tipo
            var counts = new Dictionary<string, int>();
            // Counts only the model space block. The DXF name is taken from each ObjectId's class,
            // so no entity is opened, and paper-space objects are not included.
            var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var total = 0;
            foreach (var modelid in model)
            {
                total++;
                var name = modelid.ObjectClass.DxfName;
                // The first sighting of a name stores 1, and later ones add 1.
                counts[name] = counts.TryGetValue(name, out var c) ? c + 1 : 1;
            }
            info["model_entities"] = total;
            // Only the 30 most frequent types are kept, while model_entities counts all of them.
            // With more than 30 types, the per-type values sum to less than the total.
            info["model_entities_by_type"] = counts
                .OrderByDescending(kv => kv.Value)
                .Take(30)
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            var layouts = new List<string>();
            // Reads the layout dictionary and skips the model layout, so the list holds only
            // paper-space layout names, in dictionary order.
            var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dict)
            {
                if (tr.GetObject(entry.Value, OpenMode.ForRead) is Layout lay && !lay.ModelType)
                    layouts.Add(lay.LayoutName);
            }
            info["layouts"] = layouts;

            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var layerCount = 0;
            // The layer count comes from enumerating the layer table.
            foreach (var oid in layerTable) layerCount++;
            info["layers"] = layerCount;

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var blocks = 0;
            var xrefs = new List<string>();
            foreach (var oid in bt)
            {
                var block = (BlockTableRecord)tr.GetObject(oid, OpenMode.ForRead);
                // Layout blocks (model and paper spaces) and anonymous blocks are skipped.
                // External references go to xrefs with their status, and every other block counts
                // as a definition.
                if (block.IsLayout || block.IsAnonymous) continue;
                if (block.IsFromExternalReference)
                    xrefs.Add($"{block.Name} ({block.XrefStatus})");
                else
                    blocks++;
            }
            info["block_definitions"] = blocks;
            // The xrefs key is added only when at least one xref exists.
            if (xrefs.Count > 0) info["xrefs"] = xrefs;

            // Imagens ráster
            var imageDict = RasterImageDef.GetImageDictionary(db);
            // With a null image dictionary id, raster_images is omitted; otherwise it is the entry
            // count of that dictionary.
            if (!imageDict.IsNull)
                info["raster_images"] = ((DBDictionary)tr.GetObject(imageDict, OpenMode.ForRead)).Count;

            return info;
        });
    }
}
