// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Entities: the common properties (layer, colour, linetype, lineweight, visibility, extended data),
// bounds, transformation, and the curves (line, lightweight polyline, circle, arc). Planar entities are
// taken to lie in planes parallel to XY.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Entity : DBObject
{
    private ObjectId _layerId;
    private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    private ObjectId _linetypeId;
    private double _linetypeScale = 1;
    private LineWeight _lineWeight = LineWeight.ByLayer;
    private bool _visible = true;
    private TypedValue[]? _xdata;

    /// <summary>Name of the entity's layer ("0" before the entity gets one).</summary>
    public string Layer => (_layerId.Resolve() as LayerTableRecord)?.Name ?? "0";

    public ObjectId LayerId
    {
        get => _layerId;
        set
        {
            if (value.Resolve() is not LayerTableRecord)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not a layer.");
            }

            Modifying();
            _layerId = value;
        }
    }

    public Color Color
    {
        get => _color;
        set
        {
            Modifying();
            _color = value;
        }
    }

    /// <summary>Name of the entity's linetype ("ByLayer" by default).</summary>
    public string Linetype => (_linetypeId.Resolve() as LinetypeTableRecord)?.Name ?? "ByLayer";

    public ObjectId LinetypeId
    {
        get => _linetypeId;
        set
        {
            if (value.Resolve() is not LinetypeTableRecord)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not a linetype.");
            }

            Modifying();
            _linetypeId = value;
        }
    }

    public double LinetypeScale
    {
        get => _linetypeScale;
        set
        {
            Modifying();
            _linetypeScale = value;
        }
    }

    public LineWeight LineWeight
    {
        get => _lineWeight;
        set
        {
            Modifying();
            _lineWeight = value;
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            Modifying();
            _visible = value;
        }
    }

    /// <summary>Extended data: a new buffer on each read, null when the entity has none.</summary>
    public ResultBuffer? XData
    {
        get => _xdata is null ? null : new ResultBuffer(_xdata);
        set
        {
            // The stub stores any buffer without checking its application name, unlike AutoCAD,
            // which throws when the name in the leading 1001 group is not registered in the
            // drawing's RegApp table.
            Modifying();
            _xdata = value?.AsArray();
        }
    }

    /// <summary>Box around the entity, null when it has no extents.</summary>
    public Extents3d? Bounds => ComputeBounds();

    /// <summary>Takes the current layer, linetype and style settings of the database.</summary>
    public void SetDatabaseDefaults(Database db)
    {
        Modifying();
        _layerId = db.Clayer;
        // Colour, lineweight and linetype scale are reset to fixed values (ByLayer, ByLayer, 1)
        // here, whereas AutoCAD takes them from the database's current colour, lineweight and
        // linetype scale settings.
        _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        _linetypeId = db.Celtype;
        _lineWeight = LineWeight.ByLayer;
        _linetypeScale = 1;
        ApplyStyleDefaults(db);
    }

    public void TransformBy(Matrix3d transform)
    {
        Modifying();
        Transform(transform);
    }

    /// <summary>On append: whatever was never set comes from the database.</summary>
    internal void FillDefaults(Database db)
    {
        if (_layerId.IsNull)
        {
            _layerId = db.Clayer;
        }

        if (_linetypeId.IsNull)
        {
            _linetypeId = db.Celtype;
        }

        FillStyleDefaults(db);
    }

    /// <summary>The references to other records, for cloning into another drawing.</summary>
    internal void SetLayerInternally(ObjectId layer) => _layerId = layer;

    private protected virtual void ApplyStyleDefaults(Database db)
    {
    }

    private protected virtual void FillStyleDefaults(Database db)
    {
    }

    /// <summary>
    /// Entities that override neither this nor Outline (Spline, Polyline2d, Polyline3d, Leader,
    /// MLeader, Region, Solid3d, Surface, Viewport, Table) get null Bounds in this stub, while
    /// AutoCAD gives their extents.
    /// </summary>
    private protected virtual Extents3d? ComputeBounds() => Extents3d.Of(Outline().SelectMany(p => p));

    /// <summary>
    /// An empty body, so every entity type that does not override it (Spline, Polyline2d,
    /// Polyline3d, Xline, Ray, Leader, MLeader, Region, Solid3d, Surface, Viewport) stays unchanged
    /// on TransformBy, unlike AutoCAD, which transforms it.
    /// </summary>
    private protected virtual void Transform(Matrix3d m)
    {
    }

    /// <summary>Polylines to draw the entity with (view capture); also the default bounds.</summary>
    internal virtual IEnumerable<Point3d[]> Outline() => Array.Empty<Point3d[]>();

    /// <summary>The transformed entity (the internal path used when a block reference moves its attributes).</summary>
    internal void TransformInternally(Matrix3d m)
    {
        ModifyingInternally();
        Transform(m);
    }
}

public abstract class Curve : Entity
{
    public virtual bool Closed
    {
        get => false;
        set => throw new Runtime.Exception(ErrorStatus.NotApplicable);
    }

    /// <summary>Area enclosed by the curve (closed by a straight line when it is open).</summary>
    public virtual double Area => 0;

    /// <summary>
    /// Curves that do not override these or Area (Spline, Polyline2d, Polyline3d, Leader, and
    /// Ellipse for the parameter and distance) report 0 in this stub, whereas AutoCAD derives the
    /// values from the curve's geometry.
    /// </summary>
    public virtual double EndParam => 0;

    public virtual double GetDistanceAtParameter(double value) => 0;
}

public class Line : Curve
{
    private Point3d _start;
    private Point3d _end;

    public Line()
    {
    }

    public Line(Point3d pointer1, Point3d pointer2)
    {
        _start = pointer1;
        _end = pointer2;
    }

    public Point3d StartPoint
    {
        get => _start;
        set
        {
            Modifying();
            _start = value;
        }
    }

    public Point3d EndPoint
    {
        get => _end;
        set
        {
            Modifying();
            _end = value;
        }
    }

    public double Length => _start.DistanceTo(_end);

    /// <summary>Direction in the XY plane, in [0, 2π).</summary>
    public double Angle => Arcs.NormalizeAngle(Math.Atan2(_end.Y - _start.Y, _end.X - _start.X));

    public override double EndParam => Length;

    public override double GetDistanceAtParameter(double value) => value;

    internal override string DxfName => "LINE";

    private protected override void Transform(Matrix3d m)
    {
        _start = _start.TransformBy(m);
        _end = _end.TransformBy(m);
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        yield return new[] { _start, _end };
    }
}

/// <summary>Lightweight polyline: 2D vertices with bulges and widths at an elevation.</summary>
public class Polyline : Curve
{
    private List<Vertex> _vertices;
    private bool _closed;
    private double _elevation;

    public Polyline()
        : this(0)
    {
    }

    public Polyline(int vertices) => _vertices = new List<Vertex>(Math.Max(0, vertices));

    private readonly record struct Vertex(Point2d Point, double Bulge, double StartWidth, double EndWidth);

    public int NumberOfVertices => _vertices.Count;

    public override bool Closed
    {
        get => _closed;
        set
        {
            Modifying();
            _closed = value;
        }
    }

    public double Elevation
    {
        get => _elevation;
        set
        {
            Modifying();
            _elevation = value;
        }
    }

    /// <summary>
    /// Fixed at the Z axis and read-only here, and TransformBy leaves it so even when the matrix
    /// tilts the plane; in AutoCAD the normal can be set and follows transformations.
    /// </summary>
    public Vector3d Normal => Vector3d.ZAxis;

    /// <summary>The width when every segment has the same constant width; throws otherwise.</summary>
    public double ConstantWidth
    {
        get
        {
            if (_vertices.Count == 0)
            {
                return 0;
            }

            var width = _vertices[0].StartWidth;
            if (_vertices.Any(v => Math.Abs(v.StartWidth - width) > 1e-12 || Math.Abs(v.EndWidth - width) > 1e-12))
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable, "The polyline has no constant width.");
            }

            return width;
        }
    }

    public double Length => GetDistanceAtParameter(EndParam);

    public override double Area => Arcs.Area(_vertices.Select(v => v.Point).ToList(), _vertices.Select(v => v.Bulge).ToList());

    public override double EndParam => _vertices.Count == 0 ? 0 : _closed ? _vertices.Count : _vertices.Count - 1;

    public override double GetDistanceAtParameter(double value)
    {
        double total = 0;
        var whole = (int)Math.Floor(value);
        for (int i = 0; i < whole && i < SegmentCount; i++)
        {
            total += SegmentLength(i);
        }

        if (whole < SegmentCount && value > whole)
        {
            total += SegmentLength(whole) * (value - whole);
        }

        return total;
    }

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        if (index < 0 || index > _vertices.Count)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        }

        Modifying();
        _vertices.Insert(index, new Vertex(pt, bulge, startWidth, endWidth));
    }

    public void RemoveVertexAt(int index)
    {
        CheckIndex(index);
        Modifying();
        _vertices.RemoveAt(index);
    }

    public Point2d GetPoint2dAt(int index)
    {
        CheckIndex(index);
        return _vertices[index].Point;
    }

    public Point3d GetPoint3dAt(int index)
    {
        var p = GetPoint2dAt(index);
        return new Point3d(p.X, p.Y, _elevation);
    }

    public double GetBulgeAt(int index)
    {
        CheckIndex(index);
        return _vertices[index].Bulge;
    }

    internal override string DxfName => "LWPOLYLINE";

    private int SegmentCount => _vertices.Count < 2 ? 0 : _closed ? _vertices.Count : _vertices.Count - 1;

    private double SegmentLength(int i) =>
        Arcs.SegmentLength(_vertices[i].Point, _vertices[(i + 1) % _vertices.Count].Point, _vertices[i].Bulge);

    private void CheckIndex(int index)
    {
        if (index < 0 || index >= _vertices.Count)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        }
    }

    private protected override Extents3d? ComputeBounds()
    {
        var points = new List<Point3d>();
        for (int i = 0; i < _vertices.Count; i++)
        {
            var segment = i < SegmentCount
                ? Arcs.Extremes(_vertices[i].Point, _vertices[(i + 1) % _vertices.Count].Point, _vertices[i].Bulge)
                : new[] { _vertices[i].Point };
            points.AddRange(segment.Select(p => new Point3d(p.X, p.Y, _elevation)));
        }

        return Extents3d.Of(points);
    }

    private protected override void Transform(Matrix3d m)
    {
        var flip = m.IsMirror ? -1 : 1;
        var scale = m.ScaleFactor;
        _vertices = _vertices.Select(v =>
        {
            var p = new Point3d(v.Point.X, v.Point.Y, _elevation).TransformBy(m);
            return new Vertex(new Point2d(p.X, p.Y), v.Bulge * flip, v.StartWidth * scale, v.EndWidth * scale);
        }).ToList();
        _elevation = new Point3d(0, 0, _elevation).TransformBy(m).Z;
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        if (_vertices.Count == 0)
        {
            yield break;
        }

        var points = new List<Point2d>();
        for (int i = 0; i < SegmentCount; i++)
        {
            points.AddRange(Arcs.Tessellate(_vertices[i].Point, _vertices[(i + 1) % _vertices.Count].Point, _vertices[i].Bulge, false));
        }

        points.Add(_closed ? _vertices[0].Point : _vertices[^1].Point);
        yield return points.Select(p => new Point3d(p.X, p.Y, _elevation)).ToArray();
    }
}

public class Circle : Curve
{
    private Point3d _center;
    private Vector3d _normal = Vector3d.ZAxis;
    private double _radius;

    public Circle()
    {
    }

    public Circle(Point3d center, Vector3d normal, double radius)
    {
        _center = center;
        _normal = normal.GetNormal();
        _radius = radius;
    }

    public Point3d Center
    {
        get => _center;
        set
        {
            Modifying();
            _center = value;
        }
    }

    public double Radius
    {
        get => _radius;
        set
        {
            if (value <= 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "The radius must be positive.");
            }

            Modifying();
            _radius = value;
        }
    }

    public Vector3d Normal => _normal;

    public override bool Closed => true;

    public override double Area => Math.PI * _radius * _radius;

    public override double EndParam => 2 * Math.PI;

    public override double GetDistanceAtParameter(double value) => value * _radius;

    internal override string DxfName => "CIRCLE";

    private protected override Extents3d? ComputeBounds() =>
        new Extents3d(new Point3d(_center.X - _radius, _center.Y - _radius, _center.Z), new Point3d(_center.X + _radius, _center.Y + _radius, _center.Z));

    /// <summary>
    /// This moves the centre and scales the radius but never turns the normal, whereas AutoCAD
    /// rotates a circle's normal along with the matrix.
    /// </summary>
    private protected override void Transform(Matrix3d m)
    {
        _center = _center.TransformBy(m);
        _radius *= m.ScaleFactor;
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        yield return Enumerable.Range(0, 73)
            .Select(i => new Point3d(_center.X + _radius * Math.Cos(i * Math.PI / 36), _center.Y + _radius * Math.Sin(i * Math.PI / 36), _center.Z))
            .ToArray();
    }
}

/// <summary>Circular arc, counter-clockwise from the start angle to the end angle.</summary>
public class Arc : Curve
{
    private Point3d _center;
    private double _radius;
    private double _startAngle;
    private double _endAngle;

    public Arc()
    {
    }

    public Arc(Point3d center, double radius, double startAngle, double endAngle)
    {
        _center = center;
        _radius = radius;
        _startAngle = Arcs.NormalizeAngle(startAngle);
        _endAngle = Arcs.NormalizeAngle(endAngle);
    }

    public Point3d Center
    {
        get => _center;
        set
        {
            Modifying();
            _center = value;
        }
    }

    public double Radius
    {
        get => _radius;
        set
        {
            Modifying();
            _radius = value;
        }
    }

    public double StartAngle
    {
        get => _startAngle;
        set
        {
            Modifying();
            _startAngle = Arcs.NormalizeAngle(value);
        }
    }

    public double EndAngle
    {
        get => _endAngle;
        set
        {
            Modifying();
            _endAngle = Arcs.NormalizeAngle(value);
        }
    }

    public double Length => _radius * Sweep;

    public override double Area => _radius * _radius / 2 * (Sweep - Math.Sin(Sweep));

    public override double EndParam => _startAngle + Sweep;

    public override double GetDistanceAtParameter(double value) => (value - _startAngle) * _radius;

    internal override string DxfName => "ARC";

    private double Sweep => Arcs.Sweep(_startAngle, _endAngle);

    private Point3d At(double angle) => new(_center.X + _radius * Math.Cos(angle), _center.Y + _radius * Math.Sin(angle), _center.Z);

    private protected override Extents3d? ComputeBounds()
    {
        var points = new List<Point3d> { At(_startAngle), At(_endAngle) };
        points.AddRange(Arcs.ArcExtremes(_center.To2d(), _radius, _startAngle, Sweep).Select(p => new Point3d(p.X, p.Y, _center.Z)));
        return Extents3d.Of(points);
    }

    private protected override void Transform(Matrix3d m)
    {
        var start = At(_startAngle).TransformBy(m);
        var end = At(_endAngle).TransformBy(m);
        _center = _center.TransformBy(m);
        _radius *= m.ScaleFactor;
        var a = Math.Atan2(start.Y - _center.Y, start.X - _center.X);
        var b = Math.Atan2(end.Y - _center.Y, end.X - _center.X);
        // A mirror reverses the direction: the old end becomes the new start.
        (_startAngle, _endAngle) = m.IsMirror ? (Arcs.NormalizeAngle(b), Arcs.NormalizeAngle(a)) : (Arcs.NormalizeAngle(a), Arcs.NormalizeAngle(b));
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        var steps = Math.Max(2, (int)Math.Ceiling(Sweep / (Math.PI / 36)));
        yield return Enumerable.Range(0, steps + 1).Select(i => At(_startAngle + Sweep * i / steps)).ToArray();
    }
}

public class Ellipse : Curve
{
    private Point3d _center;
    private Vector3d _majorAxis = Vector3d.XAxis;
    private double _radiusRatio = 1;

    public Point3d Center
    {
        get => _center;
        set
        {
            Modifying();
            _center = value;
        }
    }

    public Vector3d MajorAxis
    {
        get => _majorAxis;
        set
        {
            Modifying();
            _majorAxis = value;
        }
    }

    public double RadiusRatio
    {
        get => _radiusRatio;
        set
        {
            Modifying();
            _radiusRatio = value;
        }
    }

    public override bool Closed => true;

    /// <summary>
    /// Always the area of the whole ellipse, as this stub keeps no start or end parameter; AutoCAD
    /// gives the area enclosed by an elliptical arc.
    /// </summary>
    public override double Area => Math.PI * _majorAxis.Length * _majorAxis.Length * _radiusRatio;

    internal override string DxfName => "ELLIPSE";

    private protected override void Transform(Matrix3d m)
    {
        _center = _center.TransformBy(m);
        _majorAxis = _majorAxis.TransformBy(m);
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        var major = _majorAxis;
        var minor = Vector3d.ZAxis.CrossProduct(major) * _radiusRatio;
        yield return Enumerable.Range(0, 73).Select(i => _center + major * Math.Cos(i * Math.PI / 36) + minor * Math.Sin(i * Math.PI / 36)).ToArray();
    }
}

/// <summary>Present so callers can recognise it; the stand-in keeps no spline geometry.</summary>
public class Spline : Curve
{
    internal override string DxfName => "SPLINE";
}

/// <summary>Present so callers can recognise it; the stand-in keeps no vertices for it.</summary>
public class Polyline2d : Curve
{
    internal override string DxfName => "POLYLINE";
}

/// <summary>Present so callers can recognise it; the stand-in keeps no vertices for it.</summary>
public class Polyline3d : Curve
{
    internal override string DxfName => "POLYLINE";
}

public class DBPoint : Entity
{
    private Point3d _position;

    public Point3d Position
    {
        get => _position;
        set
        {
            Modifying();
            _position = value;
        }
    }

    internal override string DxfName => "POINT";

    private protected override Extents3d? ComputeBounds() => new Extents3d(_position, _position);

    private protected override void Transform(Matrix3d m) => _position = _position.TransformBy(m);
}

/// <summary>Present so callers can recognise it (infinite construction line; no extents).</summary>
public class Xline : Curve
{
    internal override string DxfName => "XLINE";
}

/// <summary>Present so callers can recognise it (semi-infinite line; no extents).</summary>
public class Ray : Curve
{
    internal override string DxfName => "RAY";
}

/// <summary>Present so callers can recognise it.</summary>
public class Leader : Curve
{
    internal override string DxfName => "LEADER";
}

/// <summary>Present so callers can recognise it.</summary>
public class MLeader : Entity
{
    internal override string DxfName => "MULTILEADER";
}

/// <summary>Present so callers can recognise it.</summary>
public class Region : Entity
{
    internal override string DxfName => "REGION";
}

/// <summary>Present so callers can recognise it.</summary>
public class Solid3d : Entity
{
    internal override string DxfName => "3DSOLID";
}

/// <summary>Present so callers can recognise it.</summary>
public class Surface : Entity
{
    internal override string DxfName => "SURFACE";
}

/// <summary>A paper-space window onto model space.</summary>
public class Viewport : Entity
{
    internal override string DxfName => "VIEWPORT";
}

/// <summary>An image placed in the drawing; its file lives in the image definition.</summary>
public class RasterImage : Entity
{
    private ObjectId _imageDefId;

    public ObjectId ImageDefId
    {
        get => _imageDefId;
        set
        {
            Modifying();
            _imageDefId = value;
        }
    }

    private CoordinateSystem3d _orientation = new(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));

    /// <summary>Lower-left corner and the two edge vectors (width, height) of the placed image.</summary>
    public CoordinateSystem3d Orientation
    {
        get => _orientation;
        set
        {
            Modifying();
            _orientation = value;
        }
    }

    internal override IEnumerable<Point3d[]> Outline()
    {
        var o = _orientation;
        yield return [o.Origin, o.Origin + o.Xaxis, o.Origin + o.Xaxis + o.Yaxis, o.Origin + o.Yaxis, o.Origin];
    }

    private protected override void Transform(Matrix3d m)
    {
        var o = _orientation;
        var origin = o.Origin.TransformBy(m);
        _orientation = new CoordinateSystem3d(origin, (o.Origin + o.Xaxis).TransformBy(m) - origin, (o.Origin + o.Yaxis).TransformBy(m) - origin);
    }

    internal override string DxfName => "IMAGE";
}

/// <summary>A table: its position and its count of rows and columns (the stand-in keeps no cells).</summary>
public class Table : Entity
{
    private Point3d _position;
    private int _rows;
    private int _columns;

    public Point3d Position
    {
        get => _position;
        set
        {
            Modifying();
            _position = value;
        }
    }

    /// <summary>
    /// Count is always 0 for rows and columns, as nothing in this class sets the counts; in AutoCAD
    /// they follow the table's size.
    /// </summary>
    public RowsCollection Rows => new(_rows);

    public ColumnsCollection Columns => new(_columns);

    internal override string DxfName => "ACAD_TABLE";

    private protected override void Transform(Matrix3d m) => _position = _position.TransformBy(m);
}

public readonly struct RowsCollection
{
    internal RowsCollection(int count) => Count = count;

    public int Count { get; }
}

public readonly struct ColumnsCollection
{
    internal ColumnsCollection(int count) => Count = count;

    public int Count { get; }
}
