// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Hatch: a pattern name and its scale and angle over boundary loops. A loop is given by points and
// bulges or taken from closed curves (polylines keep their vertices; circles and other curves make a
// loop that is not a polyline). The area counts external and outermost loops and takes away the others.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public class Hatch : Entity
{
    private static readonly HashSet<string> Patterns = new(StringComparer.OrdinalIgnoreCase)
    {
        "SOLID", "ANGLE", "ANSI31", "ANSI32", "ANSI33", "ANSI34", "ANSI35", "ANSI36", "ANSI37", "ANSI38",
        "AR-B816", "AR-B816C", "AR-B88", "AR-BRELM", "AR-BRSTD", "AR-CONC", "AR-HBONE", "AR-PARQ1", "AR-RROOF",
        "AR-RSHKE", "AR-SAND", "BOX", "BRASS", "BRICK", "BRSTONE", "CLAY", "CORK", "CROSS", "DASH", "DOLMIT",
        "DOTS", "EARTH", "ESCHER", "FLEX", "GOST_GLASS", "GOST_WOOD", "GOST_GROUND", "GRASS", "GRATE", "GRAVEL",
        "HEX", "HONEY", "HOUND", "INSUL", "LINE", "MUDST", "NET", "NET3", "PLAST", "PLASTI", "SACNCR", "SQUARE",
        "STARS", "STEEL", "SWAMP", "TRANS", "TRIANG", "ZIGZAG",
    };

    private string _patternName = string.Empty;
    private double _patternScale = 1;
    private double _patternAngle;
    private bool _associative;
    private List<LoopData> _loops = new();

    internal sealed record LoopData(HatchLoopTypes Type, Point2d[] Points, double[] Bulges, bool IsPolyline, ObjectId[] Sources);

    public string PatternName => _patternName;

    public double PatternScale
    {
        get => _patternScale;
        set
        {
            Modifying();
            _patternScale = value;
        }
    }

    public double PatternAngle
    {
        get => _patternAngle;
        set
        {
            Modifying();
            _patternAngle = value;
        }
    }

    public bool Associative
    {
        get => _associative;
        set
        {
            Modifying();
            _associative = value;
        }
    }

    public int NumberOfLoops => _loops.Count;

    public double Area
    {
        get
        {
            if (_loops.Count == 0)
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable, "The hatch has no loops.");
            }

            var area = _loops.Sum(l => (l.Type & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0 || l == _loops[0]
                ? Arcs.Area(l.Points, l.Bulges)
                : -Arcs.Area(l.Points, l.Bulges));
            return Math.Max(0, area);
        }
    }

    /// <summary>Sets a pattern known to the stand-in's built-in list (the usual acad.pat / acadiso.pat names).</summary>
    public void SetHatchPattern(HatchPatternType patType, string patName)
    {
        if (!Patterns.Contains(patName ?? string.Empty))
        {
            throw new Runtime.Exception(ErrorStatus.InvalidPatternName, $"Unknown hatch pattern '{patName}'.");
        }

        Modifying();
        _patternName = patName!.ToUpperInvariant();
    }

    /// <summary>A loop from vertices and one bulge per vertex (the last vertex may repeat the first).</summary>
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
    {
        if (vertices.Count < 2 || bulges.Count != vertices.Count)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "A loop needs at least two vertices and one bulge per vertex.");
        }

        var points = vertices.ToList();
        var values = bulges.ToList();
        if (points.Count > 2 && points[0].IsEqualTo(points[^1]))
        {
            points.RemoveAt(points.Count - 1);
            values.RemoveAt(values.Count - 1);
        }

        Modifying();
        _loops.Add(new LoopData(loopType | HatchLoopTypes.Polyline, points.ToArray(), values.ToArray(), true, Array.Empty<ObjectId>()));
    }

    /// <summary>A loop from closed curves of the drawing (a polyline, circle, arc-closed polyline, ellipse...).</summary>
    public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
    {
        var ids = dbObjIds.Cast<ObjectId>().ToArray();
        if (ids.Length != 1)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "The stand-in builds a loop from one closed curve.");
        }

        LoopData loop = ids[0].Resolve() switch
        {
            Polyline { Closed: true } pl => new LoopData(loopType | HatchLoopTypes.Polyline,
                Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint2dAt).ToArray(),
                Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetBulgeAt).ToArray(), true, ids),
            Circle c => new LoopData(loopType,
                new[] { new Point2d(c.Center.X + c.Radius, c.Center.Y), new Point2d(c.Center.X - c.Radius, c.Center.Y) },
                new[] { 1.0, 1.0 }, false, ids),
            Curve { Closed: true } curve when curve.Outline().FirstOrDefault() is { Length: > 2 } outline => new LoopData(loopType,
                outline.Select(p => p.To2d()).ToArray(), new double[outline.Length], false, ids),
            _ => throw new Runtime.Exception(ErrorStatus.InvalidInput, "A hatch boundary must be a closed curve."),
        };

        Modifying();
        _loops.Add(loop);
    }

    /// <summary>Checks the hatch can be drawn (it has a pattern and loops).</summary>
    public void EvaluateHatch(bool underEstimateNumLines)
    {
        if (_loops.Count == 0 || _patternName.Length == 0)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "A hatch needs a pattern and at least one loop.");
        }
    }

    public HatchLoop GetLoopAt(int loopIndex)
    {
        if (loopIndex < 0 || loopIndex >= _loops.Count)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        }

        return new HatchLoop(_loops[loopIndex]);
    }

    internal override string DxfName => "HATCH";

    private protected override Extents3d? ComputeBounds() => Extents3d.Of(_loops.SelectMany(l =>
        Enumerable.Range(0, l.Points.Length).SelectMany(i => Arcs.Extremes(l.Points[i], l.Points[(i + 1) % l.Points.Length], l.Bulges[i])))
        .Select(p => new Point3d(p.X, p.Y, 0)));

    private protected override void Transform(Matrix3d m)
    {
        var flip = m.IsMirror ? -1 : 1;
        _loops = _loops.Select(l => l with
        {
            Points = l.Points.Select(p => new Point3d(p.X, p.Y, 0).TransformBy(m).To2d()).ToArray(),
            Bulges = l.Bulges.Select(b => b * flip).ToArray(),
        }).ToList();
        _patternScale *= m.ScaleFactor;
        _patternAngle = Arcs.NormalizeAngle(_patternAngle + m.XRotation);
    }

    internal override IEnumerable<Point3d[]> Outline() => _loops.Select(l =>
        Enumerable.Range(0, l.Points.Length)
            .SelectMany(i => Arcs.Tessellate(l.Points[i], l.Points[(i + 1) % l.Points.Length], l.Bulges[i], false))
            .Append(l.Points[0])
            .Select(p => new Point3d(p.X, p.Y, 0)).ToArray());
}

public sealed class HatchLoop
{
    private readonly Hatch.LoopData _data;

    internal HatchLoop(Hatch.LoopData data) => _data = data;

    public HatchLoopTypes LoopType => _data.Type;

    /// <summary>True when the loop is a polyline (its vertices are in <see cref="Polyline"/>).</summary>
    public bool IsPolyline => _data.IsPolyline;

    public BulgeVertexCollection Polyline => new(_data.IsPolyline
        ? _data.Points.Select((p, i) => new BulgeVertex(p, _data.Bulges[i])).ToList()
        : new List<BulgeVertex>());
}

public sealed class BulgeVertex
{
    public BulgeVertex(Point2d vertex, double bulge)
    {
        Vertex = vertex;
        Bulge = bulge;
    }

    public Point2d Vertex { get; }

    public double Bulge { get; }
}

public sealed class BulgeVertexCollection : IEnumerable
{
    private readonly List<BulgeVertex> _items;

    internal BulgeVertexCollection(List<BulgeVertex> items) => _items = items;

    public int Count => _items.Count;

    public BulgeVertex this[int index] => _items[index];

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}
