/*
 * Creates structural framing beams from pairs of points and summarizes them for approval
 * beforehand. DescribeForApproval and Execute resolve the level and beam type the same way, so the
 * approval text names the level and type that Execute will use. Execute places every beam in one
 * transaction and returns the type label, the level name and the new element ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BradaRa.Tools;

public sealed class CreateBeamsTool : RevitTool
{
    public override string Name => "create_beams";
    public override string DisplayName => "Criar vigas";
    public override string Description =>
        "Cria vigas estruturais (structural framing) entre dois pontos. Coordenadas em metros; o Z opcional de cada ponto é a altura relativa ao nível (padrão 0 = topo da viga no nível).";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("beam_type", S.Str("Tipo de viga (\"Família: Tipo\", nome ou id; categoria structural_framing).")),
        S.Opt("level", S.Str("Nível de referência (nome ou id).")),
        S.Req("beams", S.Arr(S.ObjItem(
            S.Req("start", S.Point("Início.")),
            S.Req("end", S.Point("Fim."))),
            "Vigas a criar.", min: 1)));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var symbol = Lookup.Symbol(doc, args.String("beam_type"), BuiltInCategory.OST_StructuralFraming);
        var beams = args.Objects("beams", required: true);
        // Segments are built once and reused for both the total and the per-beam lines; beams of
        // lengths 3 and 4 give a total of 7.
        var segments = beams.Select(b => (start: b.Point("start"), end: b.Point("end"))).ToList();
        var total = segments.Sum(s => Units.ToMeters(s.start.DistanceTo(s.end)));
        var lines = Approval.Lines(segments.Select(s =>
            $"{Approval.P(s.start)} → {Approval.P(s.end)} · {Approval.M(Units.ToMeters(s.start.DistanceTo(s.end)))}"));
        return new ApprovalText(
            $"Criar {beams.Count} viga(s)",
            $"Tipo: {Lookup.TypeLabel(symbol)}\nNível: {level.Name} · comprimento total {Approval.M(total)}\n{lines}");
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var symbol = Lookup.Symbol(doc, args.String("beam_type"), BuiltInCategory.OST_StructuralFraming);
        var ids = new List<long>();
        ctx.Transaction("Criar vigas", () =>
        {
            // Revit will not place instances of an inactive family type, so the type is activated
            // and the document regenerated once, before the first beam is placed.
            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
            foreach (var a in args.Objects("beams", required: true))
            {
                var start = a.Point("start");
                var end = a.Point("end");
                // Z is an offset from the level, not an absolute height: with a level elevation of
                // 10 and a point Z of 0.5 the beam end sits at 10.5, and a Z of 0 puts it on the
                // level.
                start = new XYZ(start.X, start.Y, level.Elevation + start.Z);
                end = new XYZ(end.X, end.Y, level.Elevation + end.Z);
                var beam = doc.Create.NewFamilyInstance(Line.CreateBound(start, end), symbol,
                    level, StructuralType.Beam);
                // Ids go into a list declared outside the transaction callback, so they are still
                // available for the result once the transaction ends.
                ids.Add(beam.Id.Value);
            }
        });
        return new { type = Lookup.TypeLabel(symbol), level = level.Name, ids };
    }
}
