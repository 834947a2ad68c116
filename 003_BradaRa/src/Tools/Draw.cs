/*
 * Helpers shared by the drawing tools: a reusable optional colour property for schemas, the
 * layer-and-space line for approval previews, compact point formatting, and the result dictionary
 * each Execute returns. LayersLine and Pt feed DescribeForApproval text, while Result is built at
 * the end of a write.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>Shared boilerplate for creation tools: the layer/space/colour properties every entity supports and the result shape each one returns.</summary>
internal static class Draw
{
    public static (string, Dictionary<string, object?>, bool) Color =>
        S.Opt("color", CadSchema.Color("Cor (padrão: bylayer)."));

    public static string LayersLine(CadContext ctx, IEnumerable<ToolArgs> items, ToolArgs args)
    {
        // Layer names are deduplicated case-insensitively, so "Walls" and "WALLS" from two items
        // appear once, in first-seen order.
        var layers = items.Select(i => Cad.LayerOf(ctx.Db, i, args)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var missing = Cad.MissingLayers(ctx.Db, layers);
        // Only "current", in any case, reports the current space; an absent or any other value is
        // shown as Model.
        var space = string.Equals(args.OptString("space"), "current", StringComparison.OrdinalIgnoreCase) ? "espaço atual" : "Model";
        return $"Camada(s): {string.Join(", ", layers)}{(missing.Count > 0 ? " (será(ão) criada(s): " + string.Join(", ", missing) + ")" : "")} · {space}";
    }

    /// <summary>
    /// Z is left out when its magnitude is below 1e-9, so (3, 4, 0) prints with two coordinates.
    /// </summary>
    public static string Pt(Point3d p) => Math.Abs(p.Z) < 1e-9 ? $"({Approval.N(p.X)}; {Approval.N(p.Y)})" : $"({Approval.N(p.X)}; {Approval.N(p.Y)}; {Approval.N(p.Z)})";

    public static object Result(List<string> handles, List<string> createdLayers, CadContext ctx, object? extra = null)
    {
        var m = new Dictionary<string, object?> { ["created"] = handles.Count, ["handles"] = handles };
        // The key is present only when some layer was created, with repeated names collapsed.
        if (createdLayers.Count > 0) m["layers_created"] = createdLayers.Distinct().ToList();
        m["units"] = Cad.UnitsName(ctx.Db.Insunits);
        if (extra != null) m["details"] = extra;
        return m;
    }
}
