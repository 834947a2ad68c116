/*
 * Lists the levels returned by Lookup.Levels, each with id, name and elevation converted by
 * Units.ToMeters. It also lists every Grid in the document with the start and end points of its
 * curve converted by Units.ToMeters2D, sorted by name. Both lists are returned together as one
 * anonymous object.
 */
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

public sealed class ListLevelsTool : RevitTool
{
    public override string Name => "list_levels";
    public override string DisplayName => "Listar níveis e eixos";
    public override ToolRisk Risk => ToolRisk.ReadOnly;
    public override string Description => "Lista os níveis (id, nome, elevação em metros) e os eixos (grids) do projeto, com suas coordenadas.";
    public override Dictionary<string, object> Schema => S.Obj();

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var levels = Lookup.Levels(doc).Select(l => new
        {
            id = l.Id.Value, name = l.Name, elevation_m = Units.ToMeters(l.Elevation),
        }).ToList();
        var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
            .Select(g => new
            {
                id = g.Id.Value, name = g.Name,
                start_m = Units.ToMeters2D(g.Curve.GetEndPoint(0)),
                end_m = Units.ToMeters2D(g.Curve.GetEndPoint(1)),
            })
            .OrderBy(g => g.name).ToList();
        return new { levels, grids };
    }
}
