// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Geometry: points, vectors, 4x4 transformation matrices (column-vector convention: A * B applies B
// first), scale factors, planes and the small collections the callers fill.
using System.Collections;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d
{
    internal const double Tolerance = 1e-10;

    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }

    public static Point2d Origin => new(0, 0);

    public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));

    /// <summary>
    /// The stub compares against a fixed distance of 1e-10, while AutoCAD's IsEqualTo uses
    /// Tolerance.Global, which callers can change.
    /// </summary>
    public bool IsEqualTo(Point2d point) => GetDistanceTo(point) <= Tolerance;

    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);

    public static Point2d operator +(Point2d p, Vector2d v) => new(p.X + v.X, p.Y + v.Y);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y})");
}

public readonly struct Vector2d
{
    public Vector2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }

    public double Length => Math.Sqrt(X * X + Y * Y);

    public Vector2d GetNormal()
    {
        var length = Length;
        return length < 1e-300 ? this : new Vector2d(X / length, Y / length);
    }

    public static Vector2d operator *(Vector2d v, double factor) => new(v.X * factor, v.Y * factor);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y})");
}

public readonly struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public static Point3d Origin => new(0, 0, 0);

    public double DistanceTo(Point3d point) => (this - point).Length;

    public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

    internal Point2d To2d() => new(X, Y);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
}

public readonly struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public static Vector3d ZAxis => new(0, 0, 1);

    /// <summary>
    /// XAxis and YAxis are internal in this stub. In AutoCAD they are public, as ZAxis is here.
    /// </summary>
    internal static Vector3d XAxis => new(1, 0, 0);

    internal static Vector3d YAxis => new(0, 1, 0);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vector3d GetNormal()
    {
        var length = Length;
        return length < 1e-300 ? this : new Vector3d(X / length, Y / length, Z / length);
    }

    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    /// <summary>
    /// DotProduct is internal in this stub but public in AutoCAD.
    /// </summary>
    internal double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

    /// <summary>True when the two vectors point along the same line (either sense).</summary>
    public bool IsParallelTo(Vector3d vector)
    {
        var a = GetNormal();
        var b = vector.GetNormal();
        return a.Length > 0 && b.Length > 0 && a.CrossProduct(b).Length <= 1e-10;
    }

    /// <summary>
    /// TransformBy is internal in this stub but public in AutoCAD. In both, a translation leaves a
    /// vector unchanged, because subtracting the moved origin cancels the displacement.
    /// </summary>
    internal Vector3d TransformBy(Matrix3d matrix) => matrix.Apply(Point3d.Origin + this) - matrix.Apply(Point3d.Origin);

    public static Vector3d operator *(Vector3d v, double factor) => new(v.X * factor, v.Y * factor, v.Z * factor);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
}

/// <summary>Affine 3D transformation held as a 4x4 matrix (row-major, points as columns).</summary>
public readonly struct Matrix3d
{
    private readonly double[]? _m;

    private Matrix3d(double[] m) => _m = m;

    private double this[int row, int column] => _m is null ? (row == column ? 1 : 0) : _m[row * 4 + column];

    /// <summary>
    /// Identity is internal in this stub, though AutoCAD's Matrix3d.Identity is public.
    /// </summary>
    internal static Matrix3d Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

    public static Matrix3d Displacement(Vector3d vector) =>
        new(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });

    public static Matrix3d Scaling(double scaleAll, Point3d center) =>
        new(new double[]
        {
            scaleAll, 0, 0, center.X * (1 - scaleAll),
            0, scaleAll, 0, center.Y * (1 - scaleAll),
            0, 0, scaleAll, center.Z * (1 - scaleAll),
            0, 0, 0, 1,
        });

    internal static Matrix3d Scaling(Scale3d scale) =>
        new(new double[] { scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1 });

    /// <summary>Rotation by angle (radians, right-hand rule) about the axis through center.</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new double[]
        {
            t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
            0, 0, 0, 1,
        };
        var toOrigin = Displacement(Point3d.Origin - center);
        var back = Displacement(center - Point3d.Origin);
        return back * new Matrix3d(r) * toOrigin;
    }

    /// <summary>Reflection through the plane.</summary>
    public static Matrix3d Mirroring(Plane plane)
    {
        var n = plane.Normal;
        var m = new double[]
        {
            1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, 0,
            -2 * n.X * n.Y, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z, 0,
            -2 * n.X * n.Z, -2 * n.Y * n.Z, 1 - 2 * n.Z * n.Z, 0,
            0, 0, 0, 1,
        };
        var toOrigin = Displacement(Point3d.Origin - plane.PointOnPlane);
        var back = Displacement(plane.PointOnPlane - Point3d.Origin);
        return back * new Matrix3d(m) * toOrigin;
    }

    /// <summary>
    /// From the coordinate system of a plane through the origin with this normal to the world. The plane's
    /// X axis follows the arbitrary-axis rule of the DXF format.
    /// </summary>
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var n = normal.GetNormal();
        var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(n).GetNormal();
        var ay = n.CrossProduct(ax).GetNormal();
        return new Matrix3d(new double[] { ax.X, ay.X, n.X, 0, ax.Y, ay.Y, n.Y, 0, ax.Z, ay.Z, n.Z, 0, 0, 0, 0, 1 });
    }

    public Matrix3d Inverse()
    {
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                a[r, c] = this[r, c];
            }

            a[r, r + 4] = 1;
        }

        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 4; r++)
            {
                if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                {
                    pivot = r;
                }
            }

            if (Math.Abs(a[pivot, col]) < 1e-300)
            {
                throw new Runtime.Exception(Runtime.ErrorStatus.DegenerateGeometry, "The matrix is singular.");
            }

            for (int c = 0; c < 8; c++)
            {
                (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
            }

            var d = a[col, col];
            for (int c = 0; c < 8; c++)
            {
                a[col, c] /= d;
            }

            for (int r = 0; r < 4; r++)
            {
                if (r == col)
                {
                    continue;
                }

                var f = a[r, col];
                for (int c = 0; c < 8; c++)
                {
                    a[r, c] -= f * a[col, c];
                }
            }
        }

        var m = new double[16];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                m[r * 4 + c] = a[r, c + 4];
            }
        }

        return new Matrix3d(m);
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var m = new double[16];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                double sum = 0;
                for (int k = 0; k < 4; k++)
                {
                    sum += a[r, k] * b[k, c];
                }

                m[r * 4 + c] = sum;
            }
        }

        return new Matrix3d(m);
    }

    internal Point3d Apply(Point3d p) => new(
        this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
        this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
        this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

    /// <summary>Length factor along the transformed X axis (the scale of a uniform transformation).</summary>
    internal double ScaleFactor => Vector3d.XAxis.TransformBy(this).Length;

    /// <summary>Angle in the XY plane of the transformed X axis.</summary>
    internal double XRotation
    {
        get
        {
            var x = Vector3d.XAxis.TransformBy(this);
            return Math.Atan2(x.Y, x.X);
        }
    }

    /// <summary>True when the transformation reverses orientation (a mirror).</summary>
    internal bool IsMirror =>
        this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1])
        - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0])
        + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]) < 0;
}

public readonly struct Scale3d
{
    public Scale3d(double factor)
        : this(factor, factor, factor)
    {
    }

    public Scale3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }
}

public sealed class Plane
{
    public Plane(Point3d origin, Vector3d normal)
    {
        PointOnPlane = origin;
        Normal = normal.GetNormal();
    }

    /// <summary>
    /// PointOnPlane and Normal are internal in this stub. AutoCAD's Plane exposes both publicly.
    /// </summary>
    internal Point3d PointOnPlane { get; }

    internal Vector3d Normal { get; }
}

public sealed class Point2dCollection : IEnumerable<Point2d>
{
    private readonly List<Point2d> _items = new();

    public int Count => _items.Count;

    public Point2d this[int index] => _items[index];

    public void Add(Point2d point) => _items.Add(point);

    public IEnumerator<Point2d> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DoubleCollection : IEnumerable<double>
{
    private readonly List<double> _items = new();

    public int Count => _items.Count;

    public double this[int index] => _items[index];

    public void Add(double value) => _items.Add(value);

    public IEnumerator<double> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>An origin with two axis vectors; the raster image's placement and size.</summary>
public readonly record struct CoordinateSystem3d(Point3d Origin, Vector3d Xaxis, Vector3d Yaxis);
