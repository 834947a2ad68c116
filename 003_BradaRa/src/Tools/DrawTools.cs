/*
 * Three creation tools share one pattern. DescribeForApproval builds a readable preview from the
 * arguments without writing anything. Execute runs inside ctx.Write, creates one entity per item,
 * lets Cad.ApplyCommon resolve layer and colour from the item or the top-level arguments, and
 * appends the entity to the chosen space while collecting handles. Every Execute ends with
 * Draw.Result. The polyline tool also reports per-entity length and area, and its Build step is
 * shared by preview and execution so both see the same geometry.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

/// <summary>LINE entities: plain segments (for closed outlines or walls prefer draw_polylines).</summary>
public sealed class DrawLinesTool : CadTool
{
    public override string Name => "draw_lines";
    public override string DisplayName => "Desenhar linhas";

    public override string Description =>
        "Desenha linhas retas (LINE) entre pares de pontos, nas unidades do desenho. Para contornos fechados, retângulos e paredes, prefira draw_polylines. Agrupe todas as linhas de uma etapa numa chamada.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("lines", S.Arr(S.ObjItem(
            S.Req("start", CadSchema.Point("Início.")),
            S.Req("end", CadSchema.Point("Fim.")),
            CadSchema.Layer, Draw.Color), "Linhas.", min: 1)),
        CadSchema.Layer, Draw.Color, CadSchema.Space);

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var items = args.Objects("lines", true);
        // The total is the sum of straight distances between the endpoints, so (0,0)→(3,4) and
        // (3,4)→(3,10) give 5 + 6 = 11.
        var total = items.Sum(l => l.Point("start").DistanceTo(l.Point("end")));
        var detail = items.Select(l => $"{Draw.Pt(l.Point("start"))} → {Draw.Pt(l.Point("end"))}, {Approval.N(l.Point("start").DistanceTo(l.Point("end")))}");
        return new ApprovalText($"Desenhar {items.Count} linha(s)",
            $"{Draw.LayersLine(ctx, items, args)}\nComprimento total: {Approval.N(total)} ({Cad.UnitsName(ctx.Db.Insunits)})\n{Approval.Lines(detail, 15)}");
    }

    public override object Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        var db = ctx.Db; var space = Cad.Space(db, tr, args);
        var handles = new List<string>(); var created = new List<string>();
        foreach (var item in args.Objects("lines", true))
        {
            var start = item.Point("start"); var end = item.Point("end");
            // A segment whose endpoints coincide within 1e-9 is rejected, and the exception stops
            // the loop before any later item is drawn.
            if (start.DistanceTo(end) < 1e-9) throw new ToolException($"Linha com comprimento zero em {Draw.Pt(start)}.");
            var line = new Line(start, end);
            // Database defaults are applied first so that the layer and colour set by ApplyCommon
            // override them rather than being reset.
            line.SetDatabaseDefaults(db);
            Cad.ApplyCommon(line, db, tr, item, args, created);
            // Handles are collected in input order, matching the order of the lines array.
            handles.Add(Cad.Add(space, tr, line));
        }
        return Draw.Result(handles, created, ctx);
    });
}

/// <summary>LWPOLYLINE entities: the workhorse for outlines, rectangles, walls, rooms.</summary>
public sealed class DrawPolylinesTool : CadTool
{
    public override string Name => "draw_polylines";
    public override string DisplayName => "Desenhar polilinhas";

    public override string Description =>
        "Desenha polilinhas 2D (LWPOLYLINE): contornos, retângulos, paredes, ambientes, eixos. Pontos [x, y] nas unidades do desenho; closed=true fecha o contorno (necessário para área e hachura). Trechos curvos usam bulges: um valor por vértice, o arco do vértice i ao i+1 (0 = reto, 1 = semicírculo anti-horário, -1 = horário; bulge = tan(ângulo do arco / 4)). width dá espessura constante. Agrupe as polilinhas de uma etapa numa chamada.";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("polylines", S.Arr(S.ObjItem(
            S.Req("points", CadSchema.Points("Vértices [x, y].", 2)),
            S.Opt("closed", S.Bool("Fecha o contorno (padrão false).")),
            S.Opt("bulges", S.Arr(S.Num("Bulge."), "Um bulge por vértice (opcional).")),
            S.Opt("width", S.Num("Largura constante (padrão 0).")),
            S.Opt("elevation", S.Num("Elevação Z (padrão 0).")),
            CadSchema.Layer, Draw.Color), "Polilinhas.", min: 1)),
        CadSchema.Layer, Draw.Color, CadSchema.Space);

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var items = args.Objects("polylines", true);
        var details = new List<string>();
        foreach (var item in items)
        {
            // The polyline is built only to be measured and is never added to the database, so it
            // is disposed at the end of each iteration.
            using var pl = Build(item);
            // Area is reported only for closed outlines. For example, a closed 10 × 5 rectangle
            // shows length 30 and area 50.
            var area = pl.Closed ? ", área " + Approval.N(pl.Area) : "";
            details.Add($"{pl.NumberOfVertices} vértices{(pl.Closed ? ", fechada" : "")}, comprimento {Approval.N(pl.Length)}{area}, " +
                        $"de {Draw.Pt(pl.GetPoint3dAt(0))}");
        }
        return new ApprovalText($"Desenhar {items.Count} polilinha(s)",
            $"{Draw.LayersLine(ctx, items, args)}\nUnidades: {Cad.UnitsName(ctx.Db.Insunits)}\n{Approval.Lines(details, 15)}");
    }

    public override object Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        var db = ctx.Db; var space = Cad.Space(db, tr, args);
        var handles = new List<string>(); var created = new List<string>();
        var metrics = new List<object>();
        foreach (var item in args.Objects("polylines", true))
        {
            // The polyline is rebuilt from the same item, so the stored geometry matches what the
            // preview measured.
            var pl = Build(item);
            pl.SetDatabaseDefaults(db);
            Cad.ApplyCommon(pl, db, tr, item, args, created);
            handles.Add(Cad.Add(space, tr, pl));
            // Metrics follow the handle order. Open polylines report a null area so every entry
            // has the same shape.
            metrics.Add(pl.Closed
                ? new { length = Cad.R(pl.Length), area = Cad.R(pl.Area) }
                : new { length = Cad.R(pl.Length), area = (double?)null });
        }
        return Draw.Result(handles, created, ctx, metrics);
    });

    private static Polyline Build(ToolArgs item)
    {
        var pts = item.Points("points");
        var bulges = item.Numbers("bulges");
        if (pts.Count < 2) throw new ToolException("Uma polilinha precisa de pelo menos 2 pontos.");
        // The accepted bulge counts are none, one per vertex, or one fewer than the vertices. With
        // 4 points, 0, 3 or 4 values pass. With 3 values the last vertex gets 0, which only
        // affects the closing segment of a closed outline.
        if (bulges.Count > 0 && bulges.Count != pts.Count && bulges.Count != pts.Count - 1)
            throw new ToolException($"'bulges' deve ter um valor por vértice ({pts.Count}); recebido {bulges.Count}.");
        // The one width is used as both start and end width on every vertex, giving constant
        // thickness.
        var width = item.OptDouble("width") ?? 0;
        var pl = new Polyline(pts.Count);
        for (int i = 0; i < pts.Count; i++)
            pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), i < bulges.Count ? bulges[i] : 0, width, width);
        pl.Closed = item.Bool("closed");
        // Height comes from elevation alone, since the vertices are 2D.
        pl.Elevation = item.OptDouble("elevation") ?? 0;
        return pl;
    }
}

/// <summary>CIRCLE and ARC entities.</summary>
public sealed class DrawCirclesTool : CadTool
{
    public override string Name => "draw_circles";
    public override string DisplayName => "Desenhar círculos e arcos";

    public override string Description =>
        "Desenha círculos (CIRCLE) e arcos (ARC): centro e raio; para arco, informe start_angle e end_angle em graus (0 = leste, sentido anti-horário).";

    public override Dictionary<string, object?> Schema => S.Obj(
        S.Req("items", S.Arr(S.ObjItem(
            S.Req("center", CadSchema.Point("Centro.")),
            S.Req("radius", S.Num("Raio.")),
            S.Opt("start_angle", S.Num("Ângulo inicial do arco, em graus.")),
            S.Opt("end_angle", S.Num("Ângulo final do arco, em graus.")),
            CadSchema.Layer, Draw.Color), "Círculos e arcos.", min: 1)),
        CadSchema.Layer, Draw.Color, CadSchema.Space);

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var items = args.Objects("items", true);
        // Items carrying start_angle are summarised as arcs, with angles shown in degrees to at
        // most two decimals.
        var detail = items.Select(i => i.Has("start_angle")
            ? $"arco: centro {Draw.Pt(i.Point("center"))}, raio {Approval.N(i.Double("radius"))}, de {Approval.N(i.Double("start_angle"), "0.##")}° a {Approval.N(i.Double("end_angle"), "0.##")}°"
            : $"círculo: centro {Draw.Pt(i.Point("center"))}, raio {Approval.N(i.Double("radius"))}");
        return new ApprovalText($"Desenhar {items.Count} círculo(s)/arco(s)",
            Draw.LayersLine(ctx, items, args) + "\n" + Approval.Lines(detail, 15));
    }

    public override object Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        var db = ctx.Db; var space = Cad.Space(db, tr, args);
        var handles = new List<string>(); var created = new List<string>();
        foreach (var item in args.Objects("items", true))
        {
            var center = item.Point("center");
            var radius = item.Double("radius");
            // Zero and negative radii are rejected before any entity is built for this item.
            if (radius <= 0) throw new ToolException("O raio deve ser positivo.");
            // Angles are converted from degrees to radians, and the arc runs anticlockwise from
            // start to end. A start of 0 and an end of 90 gives the quarter from east to north,
            // while 90 to 0 gives the other three quarters.
            Curve entity = item.Has("start_angle") || item.Has("end_angle")
                ? new Arc(center, radius, Cad.ToRadians(item.Double("start_angle")), Cad.ToRadians(item.Double("end_angle")))
                : new Circle(center, Vector3d.ZAxis, radius);
            entity.SetDatabaseDefaults(db);
            Cad.ApplyCommon(entity, db, tr, item, args, created);
            handles.Add(Cad.Add(space, tr, entity));
        }
        return Draw.Result(handles, created, ctx);
    });
}
