// Stand-in of the Revit API for building and testing without Revit.
// Geometry: points, transforms, straight curves and curve collections (internal units: feet, radians).
namespace Autodesk.Revit.DB;

public class XYZ
{
    internal const double Tolerance = 1e-9;

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static XYZ BasisZ { get; } = new(0, 0, 1);

    internal static XYZ Zero { get; } = new(0, 0, 0);

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double DistanceTo(XYZ source) => (this - source).Length;

    public bool IsAlmostEqualTo(XYZ source) => DistanceTo(source) <= Tolerance;

    /// <summary>
    /// Revit exposes length, dot product, cross product and normalizing publicly, as GetLength,
    /// DotProduct, CrossProduct and Normalize. Here they are internal, so add-in code cannot call
    /// them against this stub.
    /// </summary>
    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    internal double Dot(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;

    internal XYZ Cross(XYZ v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    internal XYZ Normalize() => Length == 0 ? this : this / Length;

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static XYZ operator *(XYZ a, double f) => new(a.X * f, a.Y * f, a.Z * f);

    public static XYZ operator /(XYZ a, double f) => new(a.X / f, a.Y / f, a.Z / f);
}

public class UV
{
    public UV(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }

    public double V { get; }
}

public class BoundingBoxXYZ
{
    /// <summary>
    /// Revit lets callers construct a box, set Min and Max, and give it a Transform. This stub
    /// builds boxes only internally, and they are fixed once made.
    /// </summary>
    internal BoundingBoxXYZ(XYZ min, XYZ max)
    {
        Min = min;
        Max = max;
    }

    public XYZ Min { get; }

    public XYZ Max { get; }

    internal static BoundingBoxXYZ? Around(IEnumerable<XYZ> points, double grow = 0, double? bottom = null, double? top = null)
    {
        var list = points.ToList();
        if (list.Count == 0) return null;
        return new BoundingBoxXYZ(
            new XYZ(list.Min(p => p.X) - grow, list.Min(p => p.Y) - grow, bottom ?? list.Min(p => p.Z)),
            new XYZ(list.Max(p => p.X) + grow, list.Max(p => p.Y) + grow, top ?? list.Max(p => p.Z)));
    }
}

public class BoundingBoxUV
{
    internal BoundingBoxUV(double minU, double minV, double maxU, double maxV)
    {
        Min = new UV(minU, minV);
        Max = new UV(maxU, maxV);
    }

    public UV Min { get; }

    public UV Max { get; }
}

/// <summary>Rigid transform: origin plus three basis vectors.</summary>
public class Transform
{
    private Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
    {
        Origin = origin;
        BasisX = basisX;
        BasisY = basisY;
        BasisZ = basisZ;
    }

    public static Transform Identity => new(XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0), XYZ.BasisZ);

    /// <summary>
    /// Revit exposes Origin and the three bases as public settable properties. In this stub they
    /// are internal and cannot change.
    /// </summary>
    internal XYZ Origin { get; }

    internal XYZ BasisX { get; }

    internal XYZ BasisY { get; }

    internal XYZ BasisZ { get; }

    /// <summary>Rotation about the Z axis that this transform applies (radians).</summary>
    internal double RotationAboutZ => Math.Atan2(BasisX.Y, BasisX.X);

    internal bool IsTranslation =>
        BasisX.IsAlmostEqualTo(new XYZ(1, 0, 0)) && BasisY.IsAlmostEqualTo(new XYZ(0, 1, 0)) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

    /// <summary>
    /// Revit offers these as the public Transform.CreateTranslation and CreateRotationAtPoint. Here
    /// they are internal only.
    /// </summary>
    internal static Transform Translation(XYZ vector) => new(vector, new XYZ(1, 0, 0), new XYZ(0, 1, 0), XYZ.BasisZ);

    /// <summary>Rotation by <paramref name="angle"/> about the axis through <paramref name="origin"/>.</summary>
    internal static Transform Rotation(XYZ axis, double angle, XYZ origin)
    {
        var k = axis.Normalize();
        XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.Cross(v) * Math.Sin(angle) + k * (k.Dot(v) * (1 - Math.Cos(angle)));
        var bx = Rotate(new XYZ(1, 0, 0));
        var by = Rotate(new XYZ(0, 1, 0));
        var bz = Rotate(XYZ.BasisZ);
        // p' = R(p - o) + o, so the new origin is o - R(o).
        return new Transform(origin - (bx * origin.X + by * origin.Y + bz * origin.Z), bx, by, bz);
    }

    public XYZ OfPoint(XYZ point) => Origin + BasisX * point.X + BasisY * point.Y + BasisZ * point.Z;
}

/// <summary>
/// Only the projected point is kept, while Revit's result also carries the curve parameter and the
/// distance.
/// </summary>
public class IntersectionResult
{
    internal IntersectionResult(XYZ point) => XYZPoint = point;

    public XYZ XYZPoint { get; }
}

/// <summary>A bounded curve. The stand-in models straight lines only (<see cref="Line"/>).</summary>
public abstract class Curve
{
    private protected Curve()
    {
    }

    public abstract XYZ GetEndPoint(int index);

    /// <summary>Shortest distance from the point to the bounded curve.</summary>
    public double Distance(XYZ point) => Closest(point).DistanceTo(point);

    public IntersectionResult Project(XYZ point) => new(Closest(point));

    public abstract IList<XYZ> Tessellate();

    /// <summary>
    /// Revit exposes Length on every curve, but here it is internal.
    /// </summary>
    internal abstract double Length { get; }

    internal abstract XYZ Closest(XYZ point);

    internal abstract Curve Transformed(Transform transform);
}

public class Line : Curve
{
    /// <summary>Shortest line the stand-in accepts (feet); also Application.ShortCurveTolerance.</summary>
    internal const double ShortCurveTolerance = 0.003;

    private readonly XYZ _start;
    private readonly XYZ _end;

    private Line(XYZ start, XYZ end)
    {
        _start = start;
        _end = end;
    }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
            throw new Exceptions.ArgumentException("The line is too short.");
        return new Line(endpoint1, endpoint2);
    }

    public override XYZ GetEndPoint(int index) => index switch
    {
        0 => _start,
        1 => _end,
        _ => throw new Exceptions.ArgumentException("The end index must be 0 or 1."),
    };

    public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };

    internal override double Length => _start.DistanceTo(_end);

    internal XYZ Direction => (_end - _start).Normalize();

    internal override XYZ Closest(XYZ point)
    {
        var d = _end - _start;
        var t = Math.Clamp((point - _start).Dot(d) / d.Dot(d), 0, 1);
        return _start + d * t;
    }

    internal override Curve Transformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));
}

/// <summary>Declared because callers test for it; the stand-in creates no arcs.</summary>
public abstract class Arc : Curve
{
    private Arc()
    {
    }
}

/// <summary>Chain of curves, each starting where the previous one ends.</summary>
public class CurveLoop : IEnumerable<Curve>
{
    private const double JoinTolerance = 1e-6;
    private readonly List<Curve> _curves = new();

    public void Append(Curve curve)
    {
        if (_curves.Count > 0 && _curves[^1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > JoinTolerance)
            throw new Exceptions.ArgumentException("The curve does not start where the loop ends.");
        _curves.Add(curve);
    }

    public int NumberOfCurves() => _curves.Count;

    internal bool IsClosed =>
        _curves.Count > 1 && _curves[^1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) <= JoinTolerance;

    internal static CurveLoop Of(IEnumerable<Curve> curves)
    {
        var loop = new CurveLoop();
        foreach (var curve in curves) loop.Append(curve);
        return loop;
    }

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArray : IEnumerable<Curve>
{
    private readonly List<Curve> _curves = new();

    /// <summary>
    /// Revit's CurveArray also offers Size, Insert, Clear and indexed access, while this stub can
    /// only append and enumerate.
    /// </summary>
    public void Append(Curve curve) => _curves.Add(curve);

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ModelCurveArray : IEnumerable<ModelCurve>
{
    private readonly List<ModelCurve> _curves;

    /// <summary>
    /// Revit's ModelCurveArray has a public constructor. Here only the stub itself can make one.
    /// </summary>
    internal ModelCurveArray(IEnumerable<ModelCurve> curves) => _curves = curves.ToList();

    public IEnumerator<ModelCurve> GetEnumerator() => _curves.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Location
{
    private protected Location()
    {
    }
}

public class LocationPoint : Location
{
    internal LocationPoint(XYZ point, double rotation)
    {
        Point = point;
        Rotation = rotation;
    }

    /// <summary>
    /// Revit lets this point be set to move the element. Here it is read-only, so assigning a new
    /// location is not possible.
    /// </summary>
    public XYZ Point { get; }

    /// <summary>Rotation about Z (radians).</summary>
    public double Rotation { get; }
}

public class LocationCurve : Location
{
    internal LocationCurve(Curve curve) => Curve = curve;

    /// <summary>
    /// Revit lets this curve be set to move the element, but here it is read-only.
    /// </summary>
    public Curve Curve { get; }
}

/// <summary>Plane geometry on XY shared by the model: polygons of closed loops, areas, containment.</summary>
internal static class Plane2D
{
    public static double SignedArea(IReadOnlyList<XYZ> polygon)
    {
        double sum = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    public static bool Contains(IReadOnlyList<XYZ> polygon, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Polygon of a closed loop: the start point of each curve.</summary>
    public static List<XYZ> Polygon(IEnumerable<Curve> loop) => loop.Select(c => c.GetEndPoint(0)).ToList();

    /// <summary>Area of an outer loop minus its openings (first loop is the outer one).</summary>
    public static double Area(IReadOnlyList<IReadOnlyList<Curve>> loops)
    {
        if (loops.Count == 0) return 0;
        var outer = Math.Abs(SignedArea(Polygon(loops[0])));
        var holes = loops.Skip(1).Sum(l => Math.Abs(SignedArea(Polygon(l))));
        return Math.Max(0, outer - holes);
    }

    /// <summary>Closed straight loop through the points (which must not repeat the first at the end).</summary>
    public static IReadOnlyList<Curve> Loop(IReadOnlyList<XYZ> polygon) =>
        polygon.Select((p, i) => (Curve)Line.CreateBound(p, polygon[(i + 1) % polygon.Count])).ToArray();
}

/// <summary>Checks and moves the closed horizontal loops of floors, ceilings, areas and filled regions.</summary>
internal static class Profiles
{
    public static IReadOnlyList<IReadOnlyList<Curve>> Check(IEnumerable<CurveLoop> profile)
    {
        var loops = profile.ToList();
        if (loops.Count == 0)
            throw new Exceptions.ArgumentException("The profile needs at least one curve loop.");
        if (loops.Any(l => !l.IsClosed))
            throw new Exceptions.ArgumentException("The curve loops must be closed.");
        var zs = loops.SelectMany(l => l).SelectMany(c => c.Tessellate()).Select(p => p.Z).ToList();
        if (zs.Max() - zs.Min() > 1e-6)
            throw new Exceptions.ArgumentException("The curve loops must lie in one horizontal plane.");
        var result = loops.Select(l => (IReadOnlyList<Curve>)l.ToArray()).ToArray();
        if (Math.Abs(Plane2D.SignedArea(Plane2D.Polygon(result[0]))) < 1e-9)
            throw new Exceptions.ArgumentException("The outer loop encloses no area.");
        return result;
    }

    /// <summary>Moves the loops in plan; the vertical part of the move comes back in <paramref name="dz"/>.</summary>
    public static IReadOnlyList<IReadOnlyList<Curve>> MoveXY(IReadOnlyList<IReadOnlyList<Curve>> loops, Transform transform, out double dz)
    {
        var before = loops[0][0].GetEndPoint(0);
        dz = transform.OfPoint(before).Z - before.Z;
        var back = Transform.Translation(new XYZ(0, 0, -dz));
        return loops.Select(l => (IReadOnlyList<Curve>)l.Select(c => c.Transformed(transform).Transformed(back)).ToArray()).ToArray();
    }

    public static BoundingBoxXYZ? Bounds(IReadOnlyList<IReadOnlyList<Curve>> loops, double bottom, double top) =>
        BoundingBoxXYZ.Around(loops.SelectMany(l => l).SelectMany(c => c.Tessellate()), 0, bottom, top);
}
