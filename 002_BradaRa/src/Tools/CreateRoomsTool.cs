/*
 * Creates rooms on one level, either automatically in the level's closed circuits, or at given
 * points with an optional name and number, or both in a single call. DescribeForApproval lists
 * what each request will produce. Execute does the work in one transaction and reports each
 * created room's id, number, name, area in square metres rounded to two places, and whether it has
 * area.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace BradaRa.Tools;

public sealed class CreateRoomsTool : RevitTool
{
    public override string Name => "create_rooms";
    public override string DisplayName => "Criar ambientes";
    public override string Description =>
        "Cria ambientes (rooms): em pontos específicos (dentro de áreas fechadas por paredes/linhas separadoras) com nome e número, ou automaticamente em todos os circuitos fechados do nível ('all_enclosed': true).";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Opt("level", S.Str("Nível (nome ou id). Padrão: nível da vista ativa.")),
        S.Opt("rooms", S.Arr(S.ObjItem(
            S.Req("point", S.Point("Ponto dentro do ambiente.")),
            S.Opt("name", S.Str("Nome do ambiente, ex.: \"Sala\".")),
            S.Opt("number", S.Str("Número do ambiente."))),
            "Ambientes a criar.")),
        S.Opt("all_enclosed", S.Bool("Cria ambientes em todos os espaços fechados do nível.")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var items = new List<string>();
        if (args.Bool("all_enclosed")) items.Add($"Um ambiente em cada espaço fechado do nível \"{level.Name}\" que ainda não tenha ambiente");
        foreach (var r in args.Objects("rooms", false))
        {
            // Number and quoted name are joined with a space, and whichever is missing is skipped:
            // number 101 with name Sala gives 101 "Sala", and neither gives the fallback text.
            var desc = string.Join(" ", new[] { r.OptString("number"), r.OptString("name") is { } n ? $"\"{n}\"" : null }.Where(x => x != null));
            items.Add((desc.Length > 0 ? desc : "Ambiente sem nome") + $" em {Approval.P(r.Point("point"))}");
        }
        return new ApprovalText("Criar ambientes", $"Nível: {level.Name}\n" + Approval.Lines(items));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var created = new List<Room>();

        ctx.Transaction("Criar ambientes", () =>
        {
            if (args.Bool("all_enclosed"))
            {
                // Only the returned ids that resolve to Room elements are kept for the result.
                var ids = doc.Create.NewRooms2(level);
                foreach (var id in ids)
                    if (doc.GetElement(id) is Room r) created.Add(r);
            }
            foreach (var ra in args.Objects("rooms", false))
            {
                var p = ra.Point("point");
                // Only X and Y of the point are used; the room goes on the chosen level whatever
                // the Z.
                var room = doc.Create.NewRoom(level, new UV(p.X, p.Y));
                if (ra.OptString("name") is { } name) room.Name = name;
                if (ra.OptString("number") is { } num) room.Number = num;
                created.Add(room);
            }
            // Requesting nothing is an error, but all_enclosed on a level that yields no rooms is
            // not, and returns an empty list.
            if (created.Count == 0 && !args.Bool("all_enclosed")) throw new ToolException("Informe 'rooms' ou 'all_enclosed': true.");
            // Regenerating inside the transaction lets the Area read for the result reflect the
            // new rooms' computed boundaries.
            doc.Regenerate();
        });

        // placed is true only for a positive area, so a room without area reports placed false and
        // area_m2 0.
        return new
        {
            level = level.Name,
            rooms = created.Select(r => new
            {
                id = r.Id.Value,
                number = r.Number,
                name = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                area_m2 = Math.Round(Units.SquareFeetToSquareMeters(r.Area), 2),
                placed = r.Area > 0
            }).ToList()
        };
    }
}
