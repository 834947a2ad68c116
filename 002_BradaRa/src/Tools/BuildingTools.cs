/*
 * Three Revit tools that build elements from plan points given in metres: a ceiling from a
 * boundary, a footprint roof with per-edge slope and overhang, and a batch of loadable family
 * instances. Each tool resolves its level and type twice with the same Lookup calls.
 * DescribeForApproval uses them to build a preview text, and Execute makes the model changes
 * inside one ctx.Transaction. Lengths are converted to Revit feet through Units, and outlines are
 * built by Geometry.Loop at the level's elevation. Each Execute returns an anonymous object
 * carrying the new element ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BradaRa.Tools;

/// <summary>
/// Creates one ceiling from a closed plan outline on a level, then sets its height above that level
/// through a parameter.
/// </summary>
public sealed class CreateCeilingTool : RevitTool
{
    public override string Name => "create_ceiling";
    public override string DisplayName => "Criar forro";
    public override string Description =>
        "Cria um forro a partir do contorno em planta (pontos em metros), numa altura em relação ao nível.";

    /// <summary>
    /// The boundary array requires at least three points and has no upper limit, the minimum needed
    /// for a closed outline.
    /// </summary>
    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("boundary", S.Arr(S.Point("Vértice."), "Contorno do forro, pontos em ordem.", 3, null)),
        S.Req("height_offset_m", S.Num("Altura do forro em relação ao nível, em metros (ex.: 2.6).")),
        S.Opt("level", S.Str("Nível (nome ou id). Padrão: nível da vista ativa.")),
        S.Opt("ceiling_type", S.Str("Tipo de forro (\"Família: Tipo\", nome ou id).")));

    /// <summary>
    /// Resolves level and type the same way Execute does, so the preview names what will actually
    /// be used. The area is computed from the raw points, not from the validated loop.
    /// </summary>
    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var type = Lookup.Type(doc, BuiltInCategory.OST_Ceilings, args.OptString("ceiling_type"));
        var boundary = args.Points("boundary");
        return new ApprovalText(
            "Criar 1 forro",
            $"Tipo: {Lookup.TypeLabel(type)}\nNível: {level.Name} · altura {Approval.M(args.Double("height_offset_m"))} acima do nível\n" +
                $"Área aproximada: {Approval.M2(Approval.AreaM2(boundary))} ({boundary.Count} vértices)");
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var type = Lookup.Type(doc, BuiltInCategory.OST_Ceilings, args.OptString("ceiling_type"));
        // The loop is placed at the level's elevation and built with the application's
        // ShortCurveTolerance. Validate runs before the transaction starts, so a rejected outline
        // never opens one.
        var loops = new List<CurveLoop> { Geometry.Loop(args.Points("boundary"), level.Elevation, ctx.UiApp.Application.ShortCurveTolerance, "boundary") };
        Geometry.Validate(loops);

        var ceiling = ctx.Transaction("Criar forro", () =>
        {
            var created = Autodesk.Revit.DB.Ceiling.Create(doc, loops, type.Id, level.Id);
            // The height is written after creation through CEILING_HEIGHTABOVELEVEL_PARAM. The
            // null-conditional skips it when the parameter is absent. For example, 2.6 m converts
            // to about 8.53 ft.
            var height = created.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            height?.Set(Units.ToFeet(args.Double("height_offset_m")));
            return created;
        });
        return new { id = ceiling.Id.Value, type = Lookup.TypeLabel(type), level = level.Name };
    }
}

/// <summary>
/// Creates one footprint roof and marks its edges as sloped or flat, optionally adding overhangs
/// and a base offset.
/// </summary>
public sealed class CreateRoofTool : RevitTool
{
    public override string Name => "create_roof";
    public override string DisplayName => "Criar telhado";
    public override string Description =>
        "Cria um telhado por perímetro (footprint) a partir de pontos em planta (metros). A borda i vai do ponto i ao i+1. " +
        "Com 'slope_degrees', as bordas definem inclinação: todas por padrão (telhado de 4 águas) ou só as de 'sloped_edges' " +
        "(ex.: duas bordas opostas = 2 águas). Sem inclinação o telhado é plano. 'overhang_m' cria beiral.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("footprint", S.Arr(S.Point("Vértice."), "Perímetro do telhado, pontos em ordem.", 3, null)),
        S.Opt("level", S.Str("Nível base (nome ou id). Normalmente o nível da cobertura.")),
        S.Opt("roof_type", S.Str("Tipo de telhado (\"Família: Tipo\", nome ou id).")),
        S.Opt("slope_degrees", S.Num("Inclinação em graus (ex.: 30).")),
        S.Opt("sloped_edges", S.Arr(new() { ["type"] = "integer" }, "Índices das bordas inclinadas (padrão: todas).")),
        S.Opt("overhang_m", S.Num("Beiral em metros, aplicado a todas as bordas.")),
        S.Opt("base_offset_m", S.Num("Deslocamento da base em relação ao nível, em metros.")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var type = Lookup.Type(doc, BuiltInCategory.OST_Roofs, args.OptString("roof_type"));
        var footprint = args.Points("footprint");
        // A missing slope is null, and null > 0 is false, so both a missing slope and a zero slope
        // are described as flat. Sloped edge indices are shown as the raw strings passed in.
        var slope = args.OptDouble("slope_degrees");
        var slopeDesc = slope > 0
            ? $"inclinação {Approval.N(slope ?? 0)}° " + (args.Has("sloped_edges")
                ? $"nas bordas {string.Join(", ", args.Strings("sloped_edges"))} (de {footprint.Count})"
                : "em todas as bordas")
            : "plano (sem inclinação)";
        return new ApprovalText(
            "Criar 1 telhado",
            $"Tipo: {Lookup.TypeLabel(type)}\nNível: {level.Name}" + (args.OptDouble("base_offset_m") is { } off && off != 0
                ? $" · base deslocada {Approval.M(off)}" : "") +
                $"\nÁrea de projeção: {Approval.M2(Approval.AreaM2(footprint))} · {slopeDesc}" +
                (args.OptDouble("overhang_m") is { } oh ? $" · beiral {Approval.M(oh)}" : ""));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        // The cast means a type found in the roof category that is not a RoofType is rejected
        // before any transaction starts.
        var type = Lookup.Type(doc, BuiltInCategory.OST_Roofs, args.OptString("roof_type")) as RoofType
            ?? throw new ToolException("O tipo informado não é um tipo de telhado básico (RoofType).");
        var loop = Geometry.Loop(args.Points("footprint"), level.Elevation, ctx.UiApp.Application.ShortCurveTolerance, "footprint");
        var slope = args.OptDouble("slope_degrees");
        // Indices are parsed with int.Parse, so a non-integer entry throws here, before the model
        // is touched. Null stands for all edges.
        var slopedEdges = args.Has("sloped_edges") ? new HashSet<int>(args.Strings("sloped_edges").Select(int.Parse)) : null;
        var overhang = args.OptDouble("overhang_m");

        var roof = ctx.Transaction("Criar telhado", () =>
        {
            var curves = new CurveArray();
            foreach (var curve in loop) curves.Append(curve);
            // NewFootPrintRoof hands back the model curves of the new roof's edges through the out
            // parameter; slopes and overhangs are then set per edge.
            var created = doc.Create.NewFootPrintRoof(curves, level, type, out var edges);

            // The counter pairs each returned edge with an index in iteration order, and that
            // index is matched against sloped_edges.
            var i = 0;
            foreach (ModelCurve edge in edges)
            {
                // `slope is > 0` is false for null or non-positive values, so then every edge is
                // set as non-sloping. With a slope and no sloped_edges, every edge slopes, giving
                // a four-way roof on a rectangle.
                var sloped = slope is > 0 && (slopedEdges == null || slopedEdges.Contains(i));
                created.set_DefinesSlope(edge, sloped);
                // SlopeAngle takes rise over run, not degrees. For example, 30° gives tan(0.5236)
                // ≈ 0.577.
                if (sloped) created.set_SlopeAngle(edge, Math.Tan(Units.ToRadians(slope!.Value)));
                // The overhang is applied to every edge, whether it slopes or not.
                if (overhang is not null) created.set_Overhang(edge, Units.ToFeet(overhang.Value));
                i++;
            }
            // The base offset is written only when the argument is present; otherwise the type's
            // default stays.
            if (args.OptDouble("base_offset_m") is { } off)
                created.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.Set(Units.ToFeet(off));
            return created;
        });
        return new { id = roof.Id.Value, type = Lookup.TypeLabel(type), level = level.Name, edges = loop.NumberOfCurves() };
    }
}

/// <summary>
/// Places one family type at several points. It branches on the family's placement type:
/// wall-hosted, level-based, or any other point-based kind.
/// </summary>
public sealed class PlaceFamilyInstancesTool : RevitTool
{
    public override string Name => "place_family_instances";
    public override string DisplayName => "Inserir famílias";
    public override string Description =>
        "Insere instâncias de uma família carregável: portas e janelas (hospedadas em parede: o ponto deve estar sobre o " +
        "eixo da parede; se 'host_wall_id' não for dado, usa a parede mais próxima até 1 m), pilares (com 'top_level'), " +
        "mobiliário, louças, luminárias, modelos genéricos etc. Pontos em metros; a cota Z vem do nível + 'offset_m'. " +
        "Para vigas use create_beams.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("family_type", S.Str("Tipo da família: \"Família: Tipo\", nome do tipo ou id (veja list_types).")),
        S.Opt("category", S.Str("Categoria para desambiguar o tipo (ex.: doors, windows, furniture).")),
        S.Opt("level", S.Str("Nível (nome ou id). Padrão: nível da vista ativa.")),
        S.Req("instances", S.Arr(S.ObjItem(
                S.Req("point", S.Point("Posição em planta.")),
                S.Opt("rotation_deg", S.Num("Rotação em torno do eixo vertical, em graus (não hospedadas).")),
                S.Opt("host_wall_id", S.Int("Id da parede hospedeira (portas/janelas).")),
                S.Opt("sill_height_m", S.Num("Altura do peitoril (janelas), em metros.")),
                S.Opt("offset_m", S.Num("Deslocamento vertical em relação ao nível, em metros.")),
                S.Opt("flip_facing", S.Bool("Inverte o lado de abertura (porta/janela).")),
                S.Opt("flip_hand", S.Bool("Inverte a mão (esquerda/direita).")),
                S.Opt("mark", S.Str("Marca do elemento."))), "Instâncias a inserir.", 1, null)),
        S.Opt("top_level", S.Str("Pilares: nível superior (nome ou id).")),
        S.Opt("top_offset_m", S.Num("Pilares: deslocamento superior, em metros.")));

    public override ApprovalText DescribeForApproval(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        var symbol = ResolveSymbol(doc, args);
        // Only OneLevelBasedHosted families, such as doors and windows, need a host, so walls are
        // collected only in that case.
        var hosted = symbol.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted;
        var walls = hosted ? WallsWithCurves(doc) : null;
        var items = args.Objects("instances");
        var lines = items.Select(item =>
        {
            var point = item.Point("point");
            var part = new List<string> { Approval.P(point) };
            if (hosted)
            {
                // The preview uses plain GetElement and reports a missing or non-wall host as text
                // instead of throwing. Execute throws in the same situations.
                var wall = item.Has("host_wall_id")
                    ? doc.GetElement(item.Id("host_wall_id")) as Wall
                    : NearestWall(walls!, level, point, Units.ToFeet(1));
                part.Add(wall != null ? $"na parede {wall.Id.Value} ({wall.WallType.Name})" : "SEM parede próxima (vai falhar)");
                if (item.OptDouble("sill_height_m") is { } sill) part.Add("peitoril " + Approval.M(sill));
            }
            // The `and not 0` patterns leave zero offsets and zero rotations out of the preview.
            if (item.OptDouble("offset_m") is { } off and not 0) part.Add("deslocamento " + Approval.M(off));
            if (item.OptDouble("rotation_deg") is { } rot and not 0) part.Add("rotação " + Approval.N(rot) + "°");
            if (item.Bool("flip_facing", false)) part.Add("abertura invertida");
            if (item.OptString("mark") is { } mark) part.Add("marca " + mark);
            return string.Join(" · ", part);
        });
        var top = args.Has("top_level") ? " · topo no nível \"" + Lookup.Level(doc, args.OptString("top_level")).Name + "\"" : string.Empty;
        return new ApprovalText(
            $"Inserir {items.Count} × {symbol.FamilyName}",
            $"Tipo: {Lookup.TypeLabel(symbol)} ({symbol.Category?.Name})\nNível: {level.Name}{top}\nPosições:\n" + Approval.Lines(lines));
    }

    public override object Execute(ToolContext ctx, ToolArgs args)
    {
        var doc = ctx.Doc;
        var level = Lookup.Level(doc, args.OptString("level"), doc.ActiveView);
        // Resolves the symbol the same way ResolveSymbol does, optionally narrowed by a category
        // looked up from its name.
        var symbol = Lookup.Symbol(doc, args.String("family_type"), args.Has("category") ? Lookup.Category(doc, args.String("category")) : null);
        var topLevel = args.Has("top_level") ? Lookup.Level(doc, args.OptString("top_level")) : null;
        var placement = symbol.Family.FamilyPlacementType;
        // Line-based, view-dependent and adaptive families are rejected before the transaction,
        // pointing to the tool that handles each kind.
        if (placement is FamilyPlacementType.CurveBased or FamilyPlacementType.CurveDrivenStructural)
            throw new ToolException("Família baseada em linha (ex.: viga). Use create_beams.");
        if (placement is FamilyPlacementType.ViewBased or FamilyPlacementType.CurveBasedDetail)
            throw new ToolException("Família de anotação/detalhe (depende de vista). Use execute_revit_code.");
        if (placement == FamilyPlacementType.Adaptive)
            throw new ToolException("Família adaptativa. Use execute_revit_code com AdaptiveComponentInstanceUtils.");

        var results = new List<object>();
        // The wall list is filled lazily via ??= on the first item that needs a nearest-wall
        // search, then reused for later items.
        List<Wall>? walls = null;

        ctx.Transaction("Inserir " + symbol.FamilyName, () =>
        {
            // A FamilySymbol must be active before instances can be created. Regenerate makes the
            // activation take effect inside this transaction.
            if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
            // The index feeds the instances[i] prefix in error messages.
            var i = 0;
            foreach (var item in args.Objects("instances"))
            {
                var point = item.Point("point");
                var offset = Units.ToFeet(item.OptDouble("offset_m") ?? 0);
                FamilyInstance instance;
                if (placement == FamilyPlacementType.OneLevelBasedHosted)
                {
                    var wall = item.Has("host_wall_id")
                        ? Lookup.Element(doc, item.Id("host_wall_id")) as Wall
                            ?? throw new ToolException($"instances[{i}]: host_wall_id não é uma parede.")
                        : NearestWall(walls ??= WallsWithCurves(doc), level, point, Units.ToFeet(1))
                            ?? throw new ToolException($"instances[{i}]: nenhuma parede a menos de 1 m de ({string.Join(", ", Units.ToMeters2D(point))}) no nível {level.Name}. Informe um ponto sobre o eixo de uma parede ou 'host_wall_id'.");

                    // The point is dropped to the height of the curve's start and projected onto
                    // the wall axis, so the instance sits exactly on the wall. Its vertical
                    // position comes from the host level's elevation and the optional sill height.
                    var curve = ((LocationCurve)wall.Location).Curve;
                    var onCurve = curve.Project(Geometry.AtZ(point, curve.GetEndPoint(0).Z)).XYZPoint;
                    // The wall's own level is preferred as host level, falling back to the
                    // requested level.
                    var hostLevel = doc.GetElement(wall.LevelId) as Level ?? level;
                    instance = doc.Create.NewFamilyInstance(Geometry.AtZ(onCurve, hostLevel.Elevation), symbol, wall, hostLevel, StructuralType.NonStructural);
                    if (item.OptDouble("sill_height_m") is { } sill)
                        instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(Units.ToFeet(sill));
                }
                else if (placement == FamilyPlacementType.OneLevelBased)
                {
                    // Families in the structural column category are created as
                    // StructuralType.Column; all other level-based families are non-structural.
                    var structural = symbol.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns
                        ? Autodesk.Revit.DB.Structure.StructuralType.Column : StructuralType.NonStructural;
                    // The instance is placed at the level's elevation. A non-zero offset is then
                    // written to the base level offset parameter instead of being added to the
                    // point.
                    instance = doc.Create.NewFamilyInstance(Geometry.AtZ(point, level.Elevation), symbol, level, structural);
                    if (topLevel != null)
                    {
                        // Top level and top offset are set only when top_level was given; the top
                        // offset defaults to 0.
                        instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topLevel.Id);
                        instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(Units.ToFeet(args.OptDouble("top_offset_m") ?? 0));
                    }
                    if (offset != 0) instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(offset);
                }
                else
                {
                    // For other placement types, the offset is both added to the insertion Z and
                    // written through SetElevation.
                    instance = doc.Create.NewFamilyInstance(Geometry.AtZ(point, level.Elevation + offset), symbol, level, StructuralType.NonStructural);
                    SetElevation(instance, offset);
                }
                // Hosted instances are never rotated. Others rotate about a vertical axis through
                // their location point, or through the requested point when there is no
                // LocationPoint.
                if (placement != FamilyPlacementType.OneLevelBasedHosted)
                    if (item.OptDouble("rotation_deg") is { } degrees and not 0)
                    {
                        var origin = instance.Location is LocationPoint lp ? lp.Point : point;
                        ElementTransformUtils.RotateElement(doc, instance.Id,
                            Autodesk.Revit.DB.Line.CreateBound(origin, origin + XYZ.BasisZ), Units.ToRadians(degrees));
                    }
                // Flips are applied only when the instance reports it can flip, so an unsupported
                // flip is silently skipped.
                if (item.Bool("flip_facing", false) && instance.CanFlipFacing) instance.flipFacing();
                if (item.Bool("flip_hand", false) && instance.CanFlipHand) instance.flipHand();
                if (item.OptString("mark") is { } mark)
                    instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(mark);
                // The host id is null for instances without a host.
                results.Add(new { id = instance.Id.Value, host = instance.Host?.Id.Value });
                i++;
            }
        });
        return new { family = Lookup.TypeLabel(symbol), placement = placement.ToString(), level = level.Name, instances = results };
    }

    /// <summary>
    /// Resolves the family type from family_type, narrowed to a category when one is given.
    /// </summary>
    private static FamilySymbol ResolveSymbol(Document doc, ToolArgs args)
        => Lookup.Symbol(doc, args.String("family_type"), args.Has("category") ? Lookup.Category(doc, args.String("category")) : null);

    /// <summary>
    /// "Level Offset"/"Elevation" semantics differ per template — try both.
    /// </summary>
    private static void SetElevation(FamilyInstance instance, double offset)
    {
        // The base level offset is tried first, then the elevation parameter. The first writable
        // one receives the offset, and if neither exists or both are read-only, nothing is set.
        foreach (var parameter in new[] { BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.INSTANCE_ELEVATION_PARAM })
        {
            var candidate = instance.get_Parameter(parameter);
            if (candidate is { IsReadOnly: false })
            {
                candidate.Set(offset);
                return;
            }
        }
    }

    /// <summary>
    /// Only walls with a curve location are kept, which the LocationCurve casts in Nearest depend
    /// on.
    /// </summary>
    internal static List<Wall> WallsWithCurves(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
            .Where(w => w.Location is LocationCurve).ToList();

    /// <summary>Wall whose axis is closest to the point (within <paramref name="maxDistance"/>), same level when possible.</summary>
    internal static Wall? NearestWall(List<Wall> walls, Level level, XYZ point, double maxDistance)
        => Nearest(walls.Where(w => w.LevelId == level.Id), point, maxDistance) ?? Nearest(walls, point, maxDistance);

    /// <summary>
    /// A linear scan that returns the wall whose axis is closest to the point, or null when none is
    /// within maxDistance.
    /// </summary>
    private static Wall? Nearest(IEnumerable<Wall> candidates, XYZ point, double maxDistance)
    {
        Wall? best = null;
        // Starting at maxDistance excludes farther walls. With `<=`, a later wall at an equal
        // distance replaces an earlier one. For example, with 1 m ≈ 3.28 ft, walls at 0.5 ft and 2
        // ft pick the 0.5 ft wall.
        var bestDistance = maxDistance;
        foreach (var wall in candidates)
        {
            var curve = ((LocationCurve)wall.Location).Curve;
            // The point is moved to the curve's start height, so the level's Z does not add to the
            // distance for horizontal wall axes.
            var distance = curve.Distance(Geometry.AtZ(point, curve.GetEndPoint(0).Z));
            if (distance <= bestDistance) { bestDistance = distance; best = wall; }
        }
        return best;
    }
}
