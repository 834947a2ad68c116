// Stand-in of the Revit API for building and testing without Revit.
// Host elements and their types: walls, floors, ceilings and footprint roofs.
using System.Collections.Immutable;

namespace Autodesk.Revit.DB;

public class WallType : ElementType
{
    /// <summary>Stand-in only: a wall type as a project template would hold it (width in feet).</summary>
    public WallType(Document document, string name, double width, WallKind kind = WallKind.Basic)
        : base(document, BuiltInCategory.OST_Walls, kind + " Wall", name)
    {
        if (!(width > 0)) throw new Exceptions.ArgumentException("The width must be positive.");
        Width = width;
        Kind = kind;
        document.Seed(this);
        document.OfferDefault(ElementTypeGroup.WallType, Id);
    }

    public double Width { get; }

    public WallKind Kind { get; }
}

public class Wall : Element
{
    private Curve _curve;
    private double _unconnectedHeight;

    private Wall(Document document, Curve curve, WallType type, Level level, double height, double offset, bool structural)
        : base(document, BuiltInCategory.OST_Walls)
    {
        _curve = curve;
        _unconnectedHeight = height;
        InitType(type.Id);
        InitLevel(level.Id);
        Declare(BuiltInParameter.ALL_MODEL_MARK);
        Declare(BuiltInParameter.CURVE_ELEM_LENGTH, read: e => ((Wall)e)._curve.Length);
        Declare(BuiltInParameter.WALL_USER_HEIGHT_PARAM,
            read: e => ((Wall)e).Height,
            write: (e, v) => ((Wall)e).SetUnconnectedHeight(v),
            readOnlyWhen: e => ((Wall)e).TopLevel is not null);
        Declare(BuiltInParameter.WALL_BASE_OFFSET, offset);
        Declare(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId, accepts: ParameterCatalog.LevelOrNone);
        Declare(BuiltInParameter.WALL_TOP_OFFSET, 0.0);
        Declare(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM, structural ? 1 : 0);
    }

    /// <remarks><paramref name="flip"/> only swaps the wall's sides, which the stand-in does not model.</remarks>
    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId,
        double height, double offset, bool flip, bool structural)
    {
        var type = document.GetElement(wallTypeId) as WallType
            ?? throw new Exceptions.ArgumentException($"{wallTypeId} is not a wall type.");
        var level = document.GetElement(levelId) as Level
            ?? throw new Exceptions.ArgumentException($"{levelId} is not a level.");
        if (!(height > 0)) throw new Exceptions.ArgumentException("The height must be positive.");
        if (Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z) > 1e-9)
            throw new Exceptions.ArgumentException("The wall's curve must be horizontal.");
        var wall = new Wall(document, curve, type, level, height, offset, structural);
        document.Add(wall);
        return wall;
    }

    public WallType WallType => (WallType)Document.GetElement(GetTypeId())!;

    public double Width => WallType.Width;

    public override string Name
    {
        get => WallType.Name;
        set => throw new Exceptions.InvalidOperationException("A wall is named by its type.");
    }

    public override Location Location => new LocationCurve(_curve);

    internal Curve Curve => _curve;

    private bool SetUnconnectedHeight(object? value)
    {
        if (value is not double height || height <= 0) return false;
        _unconnectedHeight = height;
        return true;
    }

    internal Level? TopLevel => Document.GetElement(Stored<ElementId>(BuiltInParameter.WALL_HEIGHT_TYPE) ?? ElementId.InvalidElementId) as Level;

    private double BaseElevation => ((Level)Document.GetElement(LevelId)!).Elevation + Stored<double>(BuiltInParameter.WALL_BASE_OFFSET);

    /// <summary>Unconnected height, or the height up to the top constraint.</summary>
    internal double Height => TopLevel is { } top
        ? top.Elevation + Stored<double>(BuiltInParameter.WALL_TOP_OFFSET) - BaseElevation
        : _unconnectedHeight;

    internal override BoundingBoxXYZ? Bounds() =>
        BoundingBoxXYZ.Around(_curve.Tessellate(), Width / 2, BaseElevation, BaseElevation + Height);

    internal override double SurfaceArea => 2 * _curve.Length * Height;

    internal override bool CanTransform => true;

    /// <summary>A wall stays on its level: the vertical part of a move goes into the base offset.</summary>
    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        var moved = _curve.Transformed(transform);
        var dz = moved.GetEndPoint(0).Z - _curve.GetEndPoint(0).Z;
        _curve = moved.Transformed(Transform.Translation(new XYZ(0, 0, -dz)));
        Store(BuiltInParameter.WALL_BASE_OFFSET, Stored<double>(BuiltInParameter.WALL_BASE_OFFSET) + dz);
    }
}

public class FloorType : ElementType
{
    /// <summary>Stand-in only: a floor type (thickness in feet).</summary>
    public FloorType(Document document, string name, double thickness)
        : base(document, BuiltInCategory.OST_Floors, "Floor", name)
    {
        Thickness = thickness;
        Declare(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, read: e => ((FloorType)e).Thickness);
        document.Seed(this);
        document.OfferDefault(ElementTypeGroup.FloorType, Id);
    }

    internal double Thickness { get; }
}

public class Floor : Element
{
    private IReadOnlyList<IReadOnlyList<Curve>> _loops;

    private Floor(Document document, IReadOnlyList<IReadOnlyList<Curve>> loops, FloorType type, Level level)
        : base(document, BuiltInCategory.OST_Floors)
    {
        _loops = loops;
        InitType(type.Id);
        InitLevel(level.Id);
        Declare(BuiltInParameter.ALL_MODEL_MARK);
        Declare(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
        Declare(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, 0);
        Declare(BuiltInParameter.HOST_AREA_COMPUTED, read: e => Plane2D.Area(((Floor)e)._loops));
    }

    /// <summary>Floor from closed horizontal loops: the first is the outline, the others are openings.</summary>
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        var type = document.GetElement(floorTypeId) as FloorType
            ?? throw new Exceptions.ArgumentException($"{floorTypeId} is not a floor type.");
        var level = document.GetElement(levelId) as Level
            ?? throw new Exceptions.ArgumentException($"{levelId} is not a level.");
        var floor = new Floor(document, Profiles.Check(profile), type, level);
        document.Add(floor);
        return floor;
    }

    public override string Name
    {
        get => Document.GetElement(GetTypeId())!.Name;
        set => throw new Exceptions.InvalidOperationException("A floor is named by its type.");
    }

    private double Top => ((Level)Document.GetElement(LevelId)!).Elevation + Stored<double>(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);

    internal override BoundingBoxXYZ? Bounds() =>
        Profiles.Bounds(_loops, Top - ((FloorType)Document.GetElement(GetTypeId())!).Thickness, Top);

    internal override double SurfaceArea => 2 * Plane2D.Area(_loops);

    internal override bool CanTransform => true;

    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        _loops = Profiles.MoveXY(_loops, transform, out var dz);
        Store(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, Stored<double>(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) + dz);
    }
}

public class CeilingType : ElementType
{
    /// <summary>Stand-in only: a ceiling type (thickness in feet).</summary>
    public CeilingType(Document document, string name, double thickness)
        : base(document, BuiltInCategory.OST_Ceilings, "Compound Ceiling", name)
    {
        Thickness = thickness;
        document.Seed(this);
        document.OfferDefault(ElementTypeGroup.CeilingType, Id);
    }

    internal double Thickness { get; }
}

public class Ceiling : Element
{
    private IReadOnlyList<IReadOnlyList<Curve>> _loops;

    private Ceiling(Document document, IReadOnlyList<IReadOnlyList<Curve>> loops, CeilingType type, Level level)
        : base(document, BuiltInCategory.OST_Ceilings)
    {
        _loops = loops;
        InitType(type.Id);
        InitLevel(level.Id);
        Declare(BuiltInParameter.ALL_MODEL_MARK);
        Declare(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, 0.0);
    }

    public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
    {
        var type = document.GetElement(ceilingTypeId) as CeilingType
            ?? throw new Exceptions.ArgumentException($"{ceilingTypeId} is not a ceiling type.");
        var level = document.GetElement(levelId) as Level
            ?? throw new Exceptions.ArgumentException($"{levelId} is not a level.");
        var ceiling = new Ceiling(document, Profiles.Check(profile), type, level);
        document.Add(ceiling);
        return ceiling;
    }

    public override string Name
    {
        get => Document.GetElement(GetTypeId())!.Name;
        set => throw new Exceptions.InvalidOperationException("A ceiling is named by its type.");
    }

    private double Bottom => ((Level)Document.GetElement(LevelId)!).Elevation + Stored<double>(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);

    internal override BoundingBoxXYZ? Bounds() =>
        Profiles.Bounds(_loops, Bottom, Bottom + ((CeilingType)Document.GetElement(GetTypeId())!).Thickness);

    internal override double SurfaceArea => 2 * Plane2D.Area(_loops);

    internal override bool CanTransform => true;

    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        _loops = Profiles.MoveXY(_loops, transform, out var dz);
        Store(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, Stored<double>(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM) + dz);
    }
}

public class RoofType : ElementType
{
    /// <summary>Stand-in only: a basic roof type (thickness in feet).</summary>
    public RoofType(Document document, string name, double thickness)
        : base(document, BuiltInCategory.OST_Roofs, "Basic Roof", name)
    {
        Thickness = thickness;
        Declare(BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM, read: e => ((RoofType)e).Thickness);
        document.Seed(this);
        document.OfferDefault(ElementTypeGroup.RoofType, Id);
    }

    internal double Thickness { get; }
}

/// <summary>Roof by footprint: each footprint edge (a sketch line owned by the roof) may define a
/// slope (rise over run) and carry an overhang.</summary>
public class FootPrintRoof : Element
{
    private ImmutableArray<Curve> _footprint;
    private ImmutableArray<ElementId> _edges = ImmutableArray<ElementId>.Empty;
    private ImmutableArray<bool> _definesSlope;
    private ImmutableArray<double> _slope;
    private ImmutableArray<double> _overhang;

    private FootPrintRoof(Document document, IReadOnlyList<Curve> footprint, RoofType type, Level level)
        : base(document, BuiltInCategory.OST_Roofs)
    {
        _footprint = footprint.ToImmutableArray();
        _definesSlope = Enumerable.Repeat(false, footprint.Count).ToImmutableArray();
        _slope = Enumerable.Repeat(0.0, footprint.Count).ToImmutableArray();
        _overhang = Enumerable.Repeat(0.0, footprint.Count).ToImmutableArray();
        InitType(type.Id);
        InitLevel(level.Id);
        Declare(BuiltInParameter.ALL_MODEL_MARK);
        Declare(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, 0.0);
    }

    internal static FootPrintRoof Create(Document document, CurveArray footprint, Level level, RoofType roofType, out ModelCurveArray edges)
    {
        var loop = CurveLoop.Of(footprint);
        Profiles.Check(new[] { loop });
        var roof = new FootPrintRoof(document, loop.ToList(), roofType, level);
        document.Add(roof);
        roof.AddEdges();
        edges = new ModelCurveArray(roof.Edges);
        return roof;
    }

    public override string Name
    {
        get => Document.GetElement(GetTypeId())!.Name;
        set => throw new Exceptions.InvalidOperationException("A roof is named by its type.");
    }

    public void set_DefinesSlope(ModelCurve curve, bool value)
    {
        var i = IndexOf(curve);
        Changing();
        _definesSlope = _definesSlope.SetItem(i, value);
    }

    public void set_SlopeAngle(ModelCurve curve, double value)
    {
        var i = IndexOf(curve);
        if (!(value >= 0)) throw new Exceptions.ArgumentException("The slope must not be negative.");
        Changing();
        _slope = _slope.SetItem(i, value);
    }

    public void set_Overhang(ModelCurve curve, double value)
    {
        var i = IndexOf(curve);
        Changing();
        _overhang = _overhang.SetItem(i, value);
    }

    internal IEnumerable<ModelCurve> Edges => _edges.Select(id => (ModelCurve)Document.GetElement(id)!);

    internal Curve EdgeCurve(int index) => _footprint[index];

    private void AddEdges()
    {
        var edges = _footprint.Select((_, i) => new ModelCurve(this, i)).ToList();
        foreach (var edge in edges) Document.Add(edge);
        Changing();
        _edges = edges.Select(e => e.Id).ToImmutableArray();
    }

    private int IndexOf(ModelCurve curve)
    {
        var i = _edges.IndexOf(curve.Id);
        return i >= 0 ? i : throw new Exceptions.ArgumentException("The curve is not an edge of this roof's footprint.");
    }

    /// <summary>Height of the ridge: the steepest slope over half the footprint's smaller side.</summary>
    internal override BoundingBoxXYZ? Bounds()
    {
        var points = _footprint.SelectMany(c => c.Tessellate()).ToList();
        var width = points.Max(p => p.X) - points.Min(p => p.X);
        var depth = points.Max(p => p.Y) - points.Min(p => p.Y);
        var slope = Enumerable.Range(0, _footprint.Length).Where(i => _definesSlope[i]).Select(i => _slope[i]).DefaultIfEmpty(0).Max();
        var bottom = ((Level)Document.GetElement(LevelId)!).Elevation + Stored<double>(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
        var top = bottom + ((RoofType)Document.GetElement(GetTypeId())!).Thickness + slope * Math.Min(width, depth) / 2;
        return BoundingBoxXYZ.Around(points, _overhang.DefaultIfEmpty(0).Max(), bottom, top);
    }

    internal override double SurfaceArea => 2 * Math.Abs(Plane2D.SignedArea(Plane2D.Polygon(_footprint)));

    internal override bool CanTransform => true;

    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        // Only the footprint curves move here, so a vertical move changes their Z but leaves
        // ROOF_LEVEL_OFFSET_PARAM, and with it the bottom that Bounds works out, as it was; Revit
        // instead keeps a moved roof on its level and takes the vertical part of the move into its
        // base offset, the way Wall.ApplyTransform does in this stub.
        _footprint = _footprint.Select(c => c.Transformed(transform)).ToImmutableArray();
    }

    /// <summary>A copied roof gets sketch lines of its own.</summary>
    internal override void Copied() => AddEdges();
}
