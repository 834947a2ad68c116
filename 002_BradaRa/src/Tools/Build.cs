/*
 * Defines the agent tools that create levels, grids and walls in the active Revit document from
 * arguments given in meters. Each tool declares a name and an argument schema. DescribeForApproval
 * turns the same arguments into a preview text, and Execute does the edits inside a single
 * ctx.Transaction call. Meter values go through Units.ToFeet before they reach the Revit API, and
 * results are converted back with Units.ToMeters. Plan coordinates drop their z, either to zero
 * for grids or to the base level elevation for walls.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using BradaRa.Agent;

namespace BradaRa.Tools;

// ============================== ESTRUTURA ================================
// Níveis, eixos, paredes, pisos.
//
// Convenções do LLM para todas as ferramentas construtivas:
//   · comprimentos em METROS (double), pontos como [x, y, z] em metros;
//   · coordenadas em planta ignoram z (ficam no nível da restrição).
// ======================================================================

/// <summary>Cria um ou mais níveis com planta de piso.</summary>
public sealed class CreateLevelsTool : RevitTool
{
    public override string Name => "create_levels";
    public override string DisplayName => "Criar níveis";
    public override string Description =>
        "Cria níveis (pavimentos) com nome e elevação em metros e, por padrão, " +
        "uma planta de piso para cada um. Se já existir um nível com o mesmo nome, " +
        "ele é reaproveitado.";

    /// <summary>
    /// Only "levels" is required and it needs at least one entry. The defaults (floor plans on,
    /// ceiling plans off) are written out again as literals in DescribeForApproval and Execute, so
    /// all of these places must be kept in step.
    /// </summary>
    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("levels", S.Arr(S.ObjItem(S.Req("name", S.Str("Nome do nível, ex.: \"Pavimento 2\".")),
                                        S.Req("elevation_m", S.Num("Elevação em metros."))),
                              "Níveis a criar.", min: 1)),
        S.Opt("create_floor_plans", S.Bool("Cria uma planta de piso para cada novo nível (padrão true).")),
        S.Opt("create_ceiling_plans", S.Bool("Cria também planta de forro (padrão false).")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        // Names are matched case-insensitively, the same comparison Execute uses when it decides
        // whether to reuse a level.
        var existing = Lookup.Levels(ctx.Doc).Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var levels = args.Objects("levels", true);
        var lines = levels.Select(l =>
        {
            var name = l.String("name");
            return existing.Contains(name)
                ? $"\"{name}\": já existe, será reutilizado sem alteração"
                : $"\"{name}\" na elevação {Approval.M(l.Double("elevation_m"))}";
        });
        // The result is empty when both flags are off. Trim removes the leading space left when
        // only ceiling plans are requested.
        var plans = (args.Bool("create_floor_plans", true) ? "Cria uma planta de piso para cada nível novo." : "")
                  + (args.Bool("create_ceiling_plans", false) ? " Cria também plantas de forro." : "");
        return new ApprovalText($"Criar {levels.Count} nível(is)",
                                Approval.Lines(lines) + (plans.Length > 0 ? "\n" + plans.Trim() : ""));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var floorPlans = args.Bool("create_floor_plans", true);
        var ceilingPlans = args.Bool("create_ceiling_plans", false);
        var results = new List<object>();

        // All levels in the list are created or reused inside one transaction call.
        ctx.Transaction("Criar níveis", () =>
        {
            var existing = Lookup.Levels(doc);
            foreach (var l in args.Objects("levels", true))
            {
                var name = l.String("name");
                // Revit stores elevations in feet. A reused level keeps its own elevation, and the
                // requested value is ignored for it.
                var elevation = Units.ToFeet(l.Double("elevation_m"));
                var level = existing.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                var created = level is null;
                // Level.Create runs only when no level with the same name was found.
                level ??= Level.Create(doc, elevation);
                if (created)
                {
                    // If the rename fails, Revit's default name stays. The failure becomes a
                    // warning, and the rest of the batch still runs.
                    try { level.Name = name; }
                    catch (Exception ex) { ctx.Warnings.Add($"Não foi possível nomear o nível como '{name}': {ex.Message}"); }
                    // Adding the new level to the lookup list means a later entry with the same
                    // name in the same call reuses it instead of creating a second level.
                    existing.Add(level);
                }

                var ids = new List<long>();
                // Plans are made only for newly created levels. A reused level gets none, even
                // when the flags are true.
                if (created && floorPlans)
                    ids.Add(CreatePlan(doc, ViewFamily.FloorPlan, level, name).Value);
                if (created && ceilingPlans)
                    ids.Add(CreatePlan(doc, ViewFamily.CeilingPlan, level, name + " - Forro").Value);

                // The name and elevation are read back from the level itself. A failed rename
                // therefore shows Revit's name, and a reused level reports its existing elevation.
                results.Add(new { id = level.Id.Value, name = level.Name, elevation_m = Units.ToMeters(level.Elevation),
                                  created, plan_ids = ids });
            }
        });

        return new { levels = results };
    }

    private static ElementId CreatePlan(Document doc, ViewFamily family, Level level, string name)
    {
        // The view family type is chosen by Lookup for the given family (floor or ceiling), and
        // the new plan view is bound to the level.
        var vt = Lookup.ViewFamilyType(doc, family);
        var view = ViewPlan.Create(doc, vt.Id, level.Id);
        // Se o nome já estiver em uso, mantém o padrão do Revit.
        try { view.Name = name; } catch { /* nome em uso */ }
        return view.Id;
    }
}

/// <summary>Cria eixos (grids) retos em planta.</summary>
public sealed class CreateGridsTool : RevitTool
{
    public override string Name => "create_grids";
    public override string DisplayName => "Criar eixos";
    public override string Description =>
        "Cria eixos (grids) retos entre dois pontos em planta (metros). " +
        "Nomes opcionais, ex.: \"A\", \"1\".";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("grids", S.Arr(S.ObjItem(
            S.Opt("name", S.Str("Rótulo do eixo.")),
            S.Req("start", S.Point("Ponto inicial.")),
            S.Req("end", S.Point("Ponto final."))), "Eixos a criar.", min: 1)));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var grids = args.Objects("grids", true);
        var lines = grids.Select(g =>
        {
            var s = g.Point("start"); var e = g.Point("end");
            // Each line shows the optional label, both endpoints and the distance between them
            // converted to meters.
            return $"{(g.OptString("name") is { } n ? $"\"{n}\": " : "")}{Approval.P(s)} → {Approval.P(e)} · {Approval.M(Units.ToMeters(s.DistanceTo(e)))}";
        });
        return new ApprovalText($"Criar {grids.Count} eixo(s)", Approval.Lines(lines));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var results = new List<object>();
        ctx.Transaction("Criar eixos", () =>
        {
            // Each grid is created on its own. A naming failure only adds a warning, and the grid
            // is kept.
            foreach (var g in args.Objects("grids", true))
            {
                // Eixos vivem em planta: z ignorado em ambas as extremidades.
                var line = Line.CreateBound(Geometry.AtZ(g.Point("start"), 0), Geometry.AtZ(g.Point("end"), 0));
                var grid = Grid.Create(doc, line);
                var name = g.OptString("name");
                // Without a name, Revit assigns its automatic label.
                if (name != null)
                    try { grid.Name = name; }
                    catch (Exception ex) { ctx.Warnings.Add($"Eixo {grid.Id.Value}: nome '{name}' não aplicado ({ex.Message})."); }
                results.Add(new { id = grid.Id.Value, name = grid.Name });
            }
        });
        return new { grids = results };
    }
}

/// <summary>Cria paredes retas em um nível ou em várias alturas.</summary>
public sealed class CreateWallsTool : RevitTool
{
    public override string Name => "create_walls";
    public override string DisplayName => "Criar paredes";
    public override string Description =>
        "Cria paredes retas. Informe 'walls' (segmentos início/fim) ou 'polyline' " +
        "(sequência de pontos; 'closed' fecha o contorno). As coordenadas são o EIXO " +
        "(linha de centro) da parede, em metros. Para alinhar faces, desloque o eixo " +
        "pela metade da espessura (veja width_m em list_types). Altura: 'height_m' " +
        "(desconectada) ou 'top_level' (restrição superior).";

    /// <summary>
    /// The schema requires neither "walls" nor "polyline". Segments enforces that at least one of
    /// them yields a segment.
    /// </summary>
    public override Dictionary<string, object> Schema => S.Obj(
        S.Opt("walls", S.Arr(S.ObjItem(S.Req("start", S.Point("Início do eixo.")),
                                       S.Req("end", S.Point("Fim do eixo."))), "Segmentos de parede.")),
        S.Opt("polyline", S.Arr(S.Point("Vértice."), "Vértices consecutivos do eixo das paredes.", min: 2)),
        S.Opt("closed", S.Bool("Com 'polyline': liga o último ponto ao primeiro.")),
        S.Opt("level", S.Str("Nível base (nome ou id). Padrão: nível da vista ativa.")),
        S.Opt("wall_type", S.Str("Tipo de parede (\"Família: Tipo\", nome ou id). Padrão: tipo padrão do projeto.")),
        S.Opt("height_m", S.Num("Altura desconectada em metros (padrão 3.0 se não houver top_level).")),
        S.Opt("top_level", S.Str("Nível da restrição superior (nome ou id).")),
        S.Opt("top_offset_m", S.Num("Deslocamento superior em metros (com top_level).")),
        S.Opt("base_offset_m", S.Num("Deslocamento da base em metros.")),
        S.Opt("structural", S.Bool("Parede estrutural (padrão false).")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var type = (WallType)Lookup.Type(doc, BuiltInCategory.OST_Walls, args.OptString("wall_type"));
        var segments = Segments(args);
        // Lengths are measured on points flattened to z = 0, matching how Execute places every
        // segment at a single elevation.
        var length = segments.Sum(s => Units.ToMeters(Geometry.AtZ(s.Start, 0).DistanceTo(Geometry.AtZ(s.End, 0))));

        // When top_level is present it decides the height text, and height_m is not shown, because
        // Execute overrides the unconnected height with the top constraint.
        var height = args.Has("top_level")
            ? $"até o nível \"{Lookup.Level(doc, args.OptString("top_level")).Name}\" ({(args.OptDouble("top_offset_m") is {} off && off != 0 ? (off > 0 ? "+" : "") + Approval.M(off) : "sem deslocamento")})"
            : Approval.M(args.OptDouble("height_m") ?? 3.0) + " (altura desconectada)";

        var body =
            $"Tipo: {Lookup.TypeLabel(type)} (espessura {Approval.M(Units.ToMeters(type.Width))})\n" +
            $"Nível: {level.Name} · Altura: {height}" +
            (args.OptDouble("base_offset_m") is {} bo && bo != 0 ? $" · Base deslocada {Approval.M(bo)}" : "") +
            (args.Bool("structural") ? " · Estrutural" : "") +
            $"\nComprimento total: {Approval.M(length)}" +
            $"\nSegmentos (eixo da parede):\n{Approval.Lines(segments.Select(s => $"{Approval.P(s.Start)} → {Approval.P(s.End)} · {Approval.M(Units.ToMeters(Geometry.AtZ(s.Start,0).DistanceTo(Geometry.AtZ(s.End,0))))}"))}";
        return new ApprovalText($"Criar {segments.Count} parede(s)", body);
    }

    /// <summary>Normaliza 'walls' e/ou 'polyline' em segmentos.</summary>
    private static List<(XYZ Start, XYZ End)> Segments(ToolArgs args)
    {
        var segments = new List<(XYZ, XYZ)>();
        // Segments from "walls" come first and polyline segments follow, so both inputs can be
        // combined in one call.
        foreach (var w in args.Objects("walls", false))
            segments.Add((w.Point("start"), w.Point("end")));
        if (args.Has("polyline"))
        {
            var pts = args.Points("polyline");
            // n vertices give n − 1 segments. With 4 points and closed = true, the loop yields 3
            // segments and the closing edge makes 4.
            for (var i = 0; i < pts.Count - 1; i++)
                segments.Add((pts[i], pts[i + 1]));
            // The closing edge is skipped with only 2 points, where it would retrace the single
            // segment backwards. It is also skipped when the last point already equals the first,
            // where it would have zero length.
            if (args.Bool("closed") && pts.Count > 2 && !pts[0].IsAlmostEqualTo(pts[^1]))
                segments.Add((pts[^1], pts[0]));
        }
        // Thrown when both inputs are absent or give no segments.
        if (segments.Count == 0)
            throw new ToolException("Informe 'walls' ou 'polyline'.");
        return segments;
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var type = (WallType)Lookup.Type(doc, BuiltInCategory.OST_Walls, args.OptString("wall_type"));
        var topLevel = args.Has("top_level") ? Lookup.Level(doc, args.OptString("top_level")) : null;
        // Defaults to 3.0 m. The value is passed to Wall.Create even when a top level is set, and
        // the top constraint then replaces it.
        var height = Units.ToFeet(args.OptDouble("height_m") ?? 3.0);
        var baseOffset = Units.ToFeet(args.OptDouble("base_offset_m") ?? 0);
        var topOffset = Units.ToFeet(args.OptDouble("top_offset_m") ?? 0);
        var structural = args.Bool("structural");
        // ShortCurveTolerance is the shortest curve length Revit accepts. Segments below it are
        // rejected here with an indexed message rather than failing inside Line.CreateBound.
        var tolerance = ctx.UiApp.Application.ShortCurveTolerance;

        var segments = Segments(args);
        // Every segment is placed at the base level elevation, and any z in the input points is
        // discarded.
        var z = level.Elevation;
        var ids = new List<long>();

        ctx.Transaction("Criar paredes", () =>
        {
            var index = 0;
            foreach (var seg in segments)
            {
                var a = Geometry.AtZ(seg.Start, z);
                var b = Geometry.AtZ(seg.End, z);
                // The index counts positions in the combined list, with "walls" entries first and
                // polyline segments after them.
                if (a.DistanceTo(b) < tolerance)
                    throw new ToolException($"Segmento {index}: início e fim coincidentes.");
                // The false argument is the flip flag. The base offset applies in both height
                // modes.
                var wall = Wall.Create(doc, Line.CreateBound(a, b), type.Id, level.Id,
                                       height, baseOffset, false, structural);
                if (topLevel != null)
                {
                    // Pointing WALL_HEIGHT_TYPE at a level turns the wall top into a level
                    // constraint. The null-conditional calls skip a parameter the wall does not
                    // expose.
                    wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(topLevel.Id);
                    wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(topOffset);
                }
                ids.Add(wall.Id.Value);
                index++;
            }
        });

        // The type width is returned in meters so the caller can shift the axis by half of it to
        // align faces, as the Description advises.
        return new { created = ids.Count, wall_ids = ids, level = level.Name,
                     wall_type = Lookup.TypeLabel(type),
                     width_m = Units.ToMeters(type.Width) };
    }
}
