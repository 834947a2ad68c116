/*
 * Creates HATCH entities from a list of specs, each bounded either by a point polygon or by
 * existing closed curves given as handles. DescribeForApproval summarizes each spec (pattern plus
 * point count and area, or handle list) without touching the drawing. Execute runs inside the
 * transaction passed in by ctx.Write. It adds each hatch to the space and applies its pattern
 * before appending loops. Point loops are non-associative, while handle loops are associative.
 * After evaluating the hatch it collects its area. The result returns the created handles,
 * warnings and one area entry per hatch, in input order.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BradaRa.Tools;

public sealed class CreateHatchesTool : CadTool
{
    public override string Name => "create_hatches";
    public override string DisplayName => "Criar hachuras";

    public override string Description =>
        "Cria hachuras (HATCH): pelo contorno em pontos (polígono fechado) ou por handles de curvas fechadas " +
        "existentes (polilinhas fechadas, círculos), que ficam associadas. Padrões comuns: SOLID (preenchimento), " +
        "ANSI31 (cortes), AR-CONC (concreto), AR-SAND (areia), AR-BRSTD (tijolo), GRAVEL, DOTS, ANSI37. " +
        "pattern_scale ajusta a densidade conforme as unidades e a escala de impressão.";

    public override Dictionary<string, object> Schema => S.Obj(
        S.Req("hatches", S.Arr(S.ObjItem(
            S.Opt("boundary", CadSchema.Points("Contorno: vértices de um polígono (fechado automaticamente).", 3)),
            S.Opt("boundary_handles", CadSchema.Handles("Curvas fechadas do contorno (alternativa a boundary): uma por laço; a primeira é o contorno externo e as demais, ilhas ou outras áreas.")),
            S.Opt("pattern", S.Str("Padrão (padrão SOLID).")),
            S.Opt("pattern_scale", S.Num("Escala do padrão (padrão 1).")),
            S.Opt("pattern_angle", S.Num("Ângulo do padrão em graus (padrão 0).")),
            CadSchema.Layer, Draw.Color), "Hachuras.", min: 1)),
        CadSchema.Layer, Draw.Color, CadSchema.Space);

    public override ApprovalText DescribeForApproval(CadContext ctx, ToolArgs args)
    {
        var hs = args.Objects("hatches");
        var lines = hs.Select(h =>
        {
            // For point boundaries the summary shows the shoelace area from PolygonArea, so the
            // reviewer can sanity-check the size before anything is drawn.
            string b = h.Has("boundary") ? $"contorno de {h.Points("boundary").Count} pontos, área {Approval.N(PolygonArea(h.Points("boundary")), "0.###")}"
                                         : $"contorno: {string.Join(", ", h.Handles("boundary_handles", false))}";
            return $"{(h.OptString("pattern") ?? "SOLID")} · {b}";
        });
        return new ApprovalText($"Criar {hs.Count} hachura(s)", Draw.LayersLine(ctx, hs, args) + "\n" + Approval.Lines(lines));
    }

    public override object Execute(CadContext ctx, ToolArgs args) => ctx.Write(tr =>
    {
        Database db = ctx.Db;
        BlockTableRecord space = Cad.Space(db, tr, args);
        var created = new List<string>();
        var warnings = new List<string>();
        var areas = new List<double?>();

        foreach (ToolArgs h in args.Objects("hatches"))
        {
            bool hasPoints = h.Has("boundary");
            var boundaryHandles = h.Handles("boundary_handles", false);
            // A spec must have at least one boundary form; when both are given, the point form
            // wins because hasPoints is checked first below.
            if (!hasPoints && boundaryHandles.Count == 0)
                throw new ToolException("Informe 'boundary' (pontos) ou 'boundary_handles' para cada hachura.");

            var hatch = new Hatch();
            hatch.SetDatabaseDefaults(db);
            Cad.ApplyCommon(hatch, db, tr, h, args, warnings);
            // The hatch is added to the space before any loop is appended; associative loops built
            // from ObjectIds expect a database-resident hatch.
            created.Add(Cad.Add(space, tr, hatch));

            // The name is trimmed and upper-cased, so " ansi31" becomes "ANSI31"; a missing
            // pattern falls back to SOLID.
            string pattern = (h.OptString("pattern") ?? "SOLID").Trim().ToUpperInvariant();
            hatch.PatternScale = h.OptDouble("pattern_scale") ?? 1.0;
            // The angle arrives in degrees per the schema and goes through Cad.ToRadians before
            // being stored.
            hatch.PatternAngle = Cad.ToRadians(h.OptDouble("pattern_angle") ?? 0.0);
            try
            {
                hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                throw new ToolException($"Padrão de hachura '{pattern}' não encontrado (veja os padrões de acad.pat/acadiso.pat, ex.: SOLID, ANSI31, AR-CONC).");
            }

            if (hasPoints)
            {
                List<Point3d> points = h.Points("boundary");
                if (points.Count < 3) throw new ToolException("O contorno da hachura precisa de pelo menos 3 pontos.");
                var loop2d = new Point2dCollection();
                var bulges = new DoubleCollection();
                // Z is dropped and every bulge is 0, so each edge is a straight segment.
                foreach (Point3d p in points)
                {
                    loop2d.Add(new Point2d(p.X, p.Y));
                    bulges.Add(0);
                }
                // Closes the ring only when needed: four square corners get a fifth vertex equal
                // to the first, while an already closed list is left as is.
                if (!loop2d[0].IsEqualTo(loop2d[loop2d.Count - 1]))
                {
                    loop2d.Add(loop2d[0]);
                    bulges.Add(0);
                }
                // A loop made from raw coordinates has no boundary objects to follow, so
                // associativity is off.
                hatch.Associative = false;
                hatch.AppendLoop(HatchLoopTypes.External, loop2d, bulges);
            }
            else
            {
                var problems = new List<string>();
                var boundaryIds = Cad.EntityIds(db, tr, boundaryHandles, problems);
                // Any unresolved handle aborts the whole call rather than hatching a partial
                // boundary.
                if (problems.Count > 0) throw new ToolException("Contorno não encontrado: " + string.Join(", ", problems) + ".");
                foreach (ObjectId id in boundaryIds)
                {
                    Entity be = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // Boundaries on locked layers are rejected before UpgradeOpen, which needs a
                    // writable object because the associative hatch links back to each curve.
                    if (((LayerTableRecord)tr.GetObject(be.LayerId, OpenMode.ForRead)).IsLocked)
                        throw new ToolException($"O contorno {Cad.H(id)} está numa camada travada ({be.Layer}).");
                    be.UpgradeOpen();
                }
                hatch.Associative = true;
                for (int i = 0; i < boundaryIds.Count; i++)
                    hatch.AppendLoop(i == 0 ? HatchLoopTypes.Outermost : HatchLoopTypes.Default, new ObjectIdCollection { boundaryIds[i] });
            }

            hatch.EvaluateHatch(true);
            // Reading Area can throw for some hatches; such cases record null so areas stays
            // aligned with the created list.
            try { areas.Add(Cad.R(hatch.Area, 4)); } catch { areas.Add(null); }
        }

        return Draw.Result(created, warnings, ctx, new { areas });
    });

    /// <summary>
    /// Shoelace formula over X and Y only; the modulo wraps the last vertex to the first, and Abs
    /// makes winding direction irrelevant. Example: (0,0),(2,0),(2,2),(0,2) gives terms 0+4+4+0=8,
    /// halved to 4. A repeated closing point adds a zero term.
    /// </summary>
    private static double PolygonArea(IList<Point3d> points)
    {
        double sum = 0;
        for (int i = 0; i < points.Count; i++)
        {
            Point3d a = points[i], b = points[(i + 1) % points.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(sum) / 2;
    }
}
