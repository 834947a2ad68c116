// Stand-in of the Revit API for building and testing without Revit.
// Spatial elements: rooms (bounded by the walls of their level) and areas (bounded by their own loops).
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB;

public class SpatialElement : Element
{
    private protected SpatialElement(Document document, BuiltInCategory category, string name) : base(document, category, name)
    {
    }

    public Level? Level => Document.GetElement(LevelId) as Level;

    /// <summary>Area in square feet; 0 when the element is not enclosed.</summary>
    public double Area => ComputedArea;

    /// <summary>One list of segments per boundary loop (outline first); empty when not enclosed.</summary>
    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
        BoundaryLoops.Select(loop => (IList<BoundarySegment>)loop.Select(c => new BoundarySegment(c)).ToList()).ToList();

    internal virtual double ComputedArea => 0;

    internal virtual IReadOnlyList<IReadOnlyList<Curve>> BoundaryLoops => Array.Empty<IReadOnlyList<Curve>>();
}

public class SpatialElementBoundaryOptions
{
}

public class BoundarySegment
{
    private readonly Curve _curve;

    internal BoundarySegment(Curve curve) => _curve = curve;

    public Curve GetCurve() => _curve;
}

public class AreaScheme : Element
{
    /// <summary>Stand-in only: an area scheme (e.g. "Gross Building").</summary>
    public AreaScheme(Document document, string name) : base(document, BuiltInCategory.INVALID, name)
    {
        document.Seed(this);
    }
}

public class Area : SpatialElement
{
    private IReadOnlyList<IReadOnlyList<Curve>> _loops;
    private readonly ElementId _schemeId;

    /// <summary>Stand-in only: an area of <paramref name="scheme"/> on <paramref name="level"/>, bounded by
    /// closed horizontal loops (outline first, then holes); optionally part of a design option.</summary>
    public Area(Document document, AreaScheme scheme, Level level, IList<CurveLoop> boundary, string name = "Area",
        DesignOption? designOption = null)
        : base(document, BuiltInCategory.OST_Areas, name)
    {
        _loops = Profiles.Check(boundary);
        _schemeId = scheme.Id;
        InitLevel(level.Id);
        InitDesignOption(designOption);
        document.Seed(this);
    }

    public AreaScheme? AreaScheme => Document.GetElement(_schemeId) as AreaScheme;

    internal override double ComputedArea => Plane2D.Area(_loops);

    internal override IReadOnlyList<IReadOnlyList<Curve>> BoundaryLoops => _loops;

    internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Append(_schemeId);

    internal override BoundingBoxXYZ? Bounds() => Profiles.Bounds(_loops, Level?.Elevation ?? 0, Level?.Elevation ?? 0);
}

/// <summary>The closed regions the walls of a level enclose, derived from the model and cached per model version.</summary>
internal static class RoomRegions
{
    private const double Snap = 1e-6;

    internal sealed class Region
    {
        public Region(IReadOnlyList<XYZ> polygon, double area)
        {
            Polygon = polygon;
            Area = area;
        }

        public IReadOnlyList<XYZ> Polygon { get; }

        public double Area { get; }

        public bool Contains(XYZ p) => Plane2D.Contains(Polygon, p.X, p.Y);
    }

    private sealed record Cache(long Version, Dictionary<long, IReadOnlyList<Region>> ByLevel);

    /// <summary>The smallest region of the level that contains the point, or null.</summary>
    public static Region? At(Document document, ElementId levelId, XYZ point) =>
        Of(document, levelId).Where(r => r.Contains(point)).MinBy(r => r.Area);

    public static IReadOnlyList<Region> Of(Document document, ElementId levelId)
    {
        if (document.RegionCache is not Cache cache || cache.Version != document.ModelVersion)
            document.RegionCache = cache = new Cache(document.ModelVersion, new Dictionary<long, IReadOnlyList<Region>>());
        if (!cache.ByLevel.TryGetValue(levelId.Value, out var regions))
            cache.ByLevel[levelId.Value] = regions = Build(document.Elements.OfType<Wall>().Where(w => w.LevelId == levelId)
                .Select(w => (w.Curve.GetEndPoint(0), w.Curve.GetEndPoint(1))).ToList());
        return regions;
    }

    /// <summary>A point inside the region that no smaller region of the level contains, or null.</summary>
    public static XYZ? InteriorPoint(Document document, ElementId levelId, Region region)
    {
        bool Fits(XYZ p) => ReferenceEquals(At(document, levelId, p), region);
        var centroid = new XYZ(region.Polygon.Average(p => p.X), region.Polygon.Average(p => p.Y), 0);
        if (Fits(centroid)) return centroid;
        var ys = region.Polygon.Select(p => p.Y).Distinct().Order().ToList();
        for (var i = 0; i + 1 < ys.Count; i++)
        {
            var y = (ys[i] + ys[i + 1]) / 2;
            var xs = new List<double>();
            for (int a = 0, b = region.Polygon.Count - 1; a < region.Polygon.Count; b = a++)
            {
                var p = region.Polygon[a];
                var q = region.Polygon[b];
                if ((p.Y > y) != (q.Y > y)) xs.Add(p.X + (y - p.Y) * (q.X - p.X) / (q.Y - p.Y));
            }
            xs.Sort();
            for (var k = 0; k + 1 < xs.Count; k += 2)
            {
                var candidate = new XYZ((xs[k] + xs[k + 1]) / 2, y, 0);
                if (Fits(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>Faces of the plane graph of the wall axes: split every axis where others meet it, then walk
    /// each directed edge turning as far clockwise as possible; counter-clockwise walks are the closed regions.</summary>
    private static IReadOnlyList<Region> Build(List<(XYZ A, XYZ B)> segments)
    {
        var points = new List<(double X, double Y)>();
        var index = new Dictionary<(long, long), int>();
        int Vertex(double x, double y)
        {
            var key = ((long)Math.Round(x / Snap), (long)Math.Round(y / Snap));
            if (index.TryGetValue(key, out var i)) return i;
            points.Add((x, y));
            return index[key] = points.Count - 1;
        }

        var edges = new HashSet<(int, int)>();
        foreach (var (a, b) in segments)
        {
            var cuts = new List<double> { 0, 1 };
            foreach (var (c, d) in segments) cuts.AddRange(Cuts(a, b, c, d));
            var ordered = cuts.Where(t => t >= 0 && t <= 1).Distinct().Order().ToList();
            for (var k = 0; k + 1 < ordered.Count; k++)
            {
                var u = Vertex(a.X + (b.X - a.X) * ordered[k], a.Y + (b.Y - a.Y) * ordered[k]);
                var v = Vertex(a.X + (b.X - a.X) * ordered[k + 1], a.Y + (b.Y - a.Y) * ordered[k + 1]);
                if (u != v) edges.Add((Math.Min(u, v), Math.Max(u, v)));
            }
        }

        var outgoing = new Dictionary<int, List<int>>();
        foreach (var (u, v) in edges)
        {
            (outgoing.TryGetValue(u, out var lu) ? lu : outgoing[u] = new List<int>()).Add(v);
            (outgoing.TryGetValue(v, out var lv) ? lv : outgoing[v] = new List<int>()).Add(u);
        }
        double Angle(int from, int to) => Math.Atan2(points[to].Y - points[from].Y, points[to].X - points[from].X);
        foreach (var (v, list) in outgoing) list.Sort((p, q) => Angle(v, p).CompareTo(Angle(v, q)));

        var regions = new List<Region>();
        var visited = new HashSet<(int, int)>();
        foreach (var (eu, ev) in edges)
        {
            foreach (var start in new[] { (eu, ev), (ev, eu) })
            {
                if (visited.Contains(start)) continue;
                var walk = new List<XYZ>();
                var (u, v) = start;
                while (visited.Add((u, v)))
                {
                    walk.Add(new XYZ(points[u].X, points[u].Y, 0));
                    var around = outgoing[v];
                    var back = around.IndexOf(u);
                    var next = around[(back - 1 + around.Count) % around.Count];
                    (u, v) = (v, next);
                }
                var area = Plane2D.SignedArea(walk);
                if (area > 1e-9) regions.Add(new Region(walk, area));
            }
        }
        return regions;
    }

    /// <summary>Parameters along a→b where c→d meets it (crossing, touching or overlapping).</summary>
    private static IEnumerable<double> Cuts(XYZ a, XYZ b, XYZ c, XYZ d)
    {
        double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
        var denominator = rx * sy - ry * sx;
        var lengthSquared = rx * rx + ry * ry;
        double Along(XYZ p) => ((p.X - a.X) * rx + (p.Y - a.Y) * ry) / lengthSquared;
        double Off(XYZ p) => Math.Abs((p.X - a.X) * ry - (p.Y - a.Y) * rx) / Math.Sqrt(lengthSquared);
        if (Math.Abs(denominator) < 1e-12)
        {
            // Parallel: only a collinear overlap cuts, at the other segment's ends.
            if (Off(c) < Snap) yield return Along(c);
            if (Off(d) < Snap) yield return Along(d);
            yield break;
        }
        var t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / denominator;
        var s = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / denominator;
        var tolerance = Snap / Math.Sqrt(sx * sx + sy * sy);
        if (s >= -tolerance && s <= 1 + tolerance) yield return t;
    }
}
