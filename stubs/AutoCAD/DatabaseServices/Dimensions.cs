// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Dimensions: aligned, rotated (linear), radial and diametric. The measurement follows the definition
// points; the text override replaces it ("<>" stands for the measurement).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Dimension : Entity
{
    private string _text;
    private ObjectId _style;

    private protected Dimension(string dimensionText, ObjectId dimensionStyle)
    {
        _text = dimensionText ?? string.Empty;
        _style = dimensionStyle;
    }

    /// <summary>Text override; empty shows the measurement.</summary>
    public string DimensionText
    {
        get => _text;
        set
        {
            Modifying();
            _text = value ?? string.Empty;
        }
    }

    public ObjectId DimensionStyle
    {
        get => _style;
        set
        {
            Modifying();
            _style = value;
        }
    }

    public string DimensionStyleName => (_style.Resolve() as DimStyleTableRecord)?.Name ?? string.Empty;

    public abstract double Measurement { get; }

    internal override string DxfName => "DIMENSION";

    private protected override void ApplyStyleDefaults(Database db) => _style = db.Dimstyle;

    private protected override void FillStyleDefaults(Database db)
    {
        if (_style.IsNull)
        {
            _style = db.Dimstyle;
        }
    }

    private protected abstract IEnumerable<Point3d> Points();

    internal override IEnumerable<Point3d[]> Outline()
    {
        var points = Points().ToArray();
        yield return points;
    }
}

public class AlignedDimension : Dimension
{
    private Point3d _p1;
    private Point3d _p2;
    private Point3d _line;

    public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        : base(dimText, dimStyle)
    {
        _p1 = xLine1Point;
        _p2 = xLine2Point;
        _line = dimLinePoint;
    }

    public Point3d XLine1Point => _p1;

    public Point3d XLine2Point => _p2;

    public Point3d DimLinePoint => _line;

    public override double Measurement => _p1.DistanceTo(_p2);

    private protected override IEnumerable<Point3d> Points() => new[] { _p1, _p2, _line };

    private protected override void Transform(Matrix3d m)
    {
        _p1 = _p1.TransformBy(m);
        _p2 = _p2.TransformBy(m);
        _line = _line.TransformBy(m);
    }
}

/// <summary>Linear dimension measured along the rotation direction (0 horizontal, π/2 vertical).</summary>
public class RotatedDimension : Dimension
{
    private double _rotation;
    private Point3d _p1;
    private Point3d _p2;
    private Point3d _line;

    public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        : base(dimensionText, dimensionStyle)
    {
        _rotation = rotation;
        _p1 = line1Point;
        _p2 = line2Point;
        _line = dimensionLinePoint;
    }

    public double Rotation => _rotation;

    public Point3d XLine1Point => _p1;

    public Point3d XLine2Point => _p2;

    public Point3d DimLinePoint => _line;

    public override double Measurement => Math.Abs((_p2.X - _p1.X) * Math.Cos(_rotation) + (_p2.Y - _p1.Y) * Math.Sin(_rotation));

    private protected override IEnumerable<Point3d> Points() => new[] { _p1, _p2, _line };

    private protected override void Transform(Matrix3d m)
    {
        _p1 = _p1.TransformBy(m);
        _p2 = _p2.TransformBy(m);
        _line = _line.TransformBy(m);
        _rotation = Arcs.NormalizeAngle(_rotation + m.XRotation);
    }
}

public class RadialDimension : Dimension
{
    private Point3d _center;
    private Point3d _chord;

    /// <summary>
    /// The leader length argument is ignored and kept nowhere in this stub, unlike AutoCAD, where a
    /// radial dimension stores it as its LeaderLength.
    /// </summary>
    public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        : base(dimensionText, dimensionStyle)
    {
        _center = center;
        _chord = chordPoint;
    }

    public Point3d Center => _center;

    public override double Measurement => _center.DistanceTo(_chord);

    private protected override IEnumerable<Point3d> Points() => new[] { _center, _chord };

    private protected override void Transform(Matrix3d m)
    {
        _center = _center.TransformBy(m);
        _chord = _chord.TransformBy(m);
    }
}

public class DiametricDimension : Dimension
{
    private Point3d _chord;
    private Point3d _farChord;

    /// <summary>
    /// As with the radial dimension, the leader length argument is dropped here, whereas AutoCAD
    /// keeps it as the dimension's LeaderLength.
    /// </summary>
    public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        : base(dimensionText, dimensionStyle)
    {
        _chord = chordPoint;
        _farChord = farChordPoint;
    }

    public override double Measurement => _chord.DistanceTo(_farChord);

    private protected override IEnumerable<Point3d> Points() => new[] { _chord, _farChord };

    private protected override void Transform(Matrix3d m)
    {
        _chord = _chord.TransformBy(m);
        _farChord = _farChord.TransformBy(m);
    }
}
