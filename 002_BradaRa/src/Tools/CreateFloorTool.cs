/*
 * Builds a single floor from an outer outline and optional hole outlines given as points in
 * meters. The preview reports the type, level, approximate area and vertices. Execute turns each
 * outline into a CurveLoop at the level elevation, validates all loops and then creates the floor
 * in one transaction. The returned area comes from Revit's computed area parameter.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using BradaRa.Agent;

namespace BradaRa.Tools;

/// <summary>Cria um piso/laje a partir do contorno em planta.</summary>
public sealed class CreateFloorTool : RevitTool
{
    public override string Name => "create_floor";
    public override string DisplayName => "Criar piso";
    public override string Description =>
        "Cria um piso/laje a partir do contorno em planta (pontos em metros, em " +
        "ordem). 'holes' define aberturas (shafts, escadas). Use os limites externos " +
        "das paredes para o contorno quando o piso deve ir até a face externa.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("boundary", S.Arr(S.Point("Vértice."), "Contorno externo, pontos em ordem (horário ou anti-horário).", min: 3)),
        S.Opt("holes", S.Arr(S.Arr(S.Point("Vértice."), "Contorno de uma abertura.", min: 3), "Aberturas internas.")),
        S.Opt("level", S.Str("Nível (nome ou id). Padrão: nível da vista ativa.")),
        S.Opt("floor_type", S.Str("Tipo de piso (\"Família: Tipo\", nome ou id).")),
        S.Opt("offset_m", S.Num("Deslocamento em relação ao nível, em metros.")),
        S.Opt("structural", S.Bool("Piso estrutural.")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var type = Lookup.Type(doc, BuiltInCategory.OST_Floors, args.OptString("floor_type"));
        var boundary = args.Points("boundary");
        // Holes are only counted for the preview. Their points are not read until Execute runs.
        var holes = args.Get("holes") is {} h ? h.GetArrayLength() : 0;
        var body =
            $"Tipo: {Lookup.TypeLabel(type)}\nNível: {level.Name}" +
            (args.OptDouble("offset_m") is {} o && o != 0 ? $" · deslocamento {Approval.M(o)}" : "") +
            (args.Bool("structural") ? " · Estrutural" : "") +
            $"\nÁrea aproximada do contorno: {Approval.M2(Approval.AreaM2(boundary))} ({boundary.Count} vértices)" +
            (holes > 0 ? $"\nAberturas: {holes}" : "") +
            $"\nVértices:\n{Approval.Lines(boundary.Select(Approval.P), 12)}";
        return new ApprovalText("Criar 1 piso", body);
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var type = Lookup.Type(doc, BuiltInCategory.OST_Floors, args.OptString("floor_type"));
        var tolerance = ctx.UiApp.Application.ShortCurveTolerance;

        // The outer boundary is the first loop, and holes follow in input order. The label passed
        // with it names the input in Geometry.Loop's messages.
        var loops = new List<CurveLoop> { Geometry.Loop(args.Points("boundary"), level.Elevation, tolerance, "boundary") };
        if (args.Get("holes") is {} holes)
        {
            var i = 0;
            foreach (var hole in holes.EnumerateArray())
            {
                var j = i;
                // Point labels such as "holes[1][2]" give the third vertex of the second hole, so
                // conversion errors point to the exact input.
                var pts = hole.EnumerateArray().Select((p, k) => ToolArgs.ToPoint(p, $"holes[{j}][{k}]")).ToList();
                loops.Add(Geometry.Loop(pts, level.Elevation, tolerance, $"holes[{j}]"));
                i++;
            }
        }
        // The loops are checked before the transaction is opened.
        Geometry.Validate(loops);

        var floor = ctx.Transaction("Criar piso", () =>
        {
            var f = Floor.Create(doc, loops, type.Id, level.Id);
            // The offset is written only when supplied, converted to feet, and the level's own
            // height is used otherwise.
            if (args.OptDouble("offset_m") is {} off)
                f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(Units.ToFeet(off));
            if (args.Bool("structural"))
                f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(1);
            return f;
        });

        // The area falls back to 0 when the computed-area parameter is missing, and square feet
        // are converted to square meters.
        return new { created = floor.Id.Value, floor_type = Lookup.TypeLabel(type),
                     level = level.Name, area_m2 = Units.SquareFeetToSquareMeters(floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0) };
    }
}
