// Stand-in of the Revit API for building and testing without Revit.
// Loadable families, their types (symbols) and placed instances: hosted doors/windows, columns,
// point-based components and curve-based beams.
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB;

public class Family : Element
{
    /// <summary>Stand-in only: a loaded family of the given category and placement.</summary>
    public Family(Document document, string name, BuiltInCategory category, FamilyPlacementType placementType, bool isInPlace = false)
        : base(document, BuiltInCategory.INVALID, name)
    {
        FamilyCategory = category;
        FamilyPlacementType = placementType;
        IsInPlace = isInPlace;
        document.Seed(this);
    }

    public FamilyPlacementType FamilyPlacementType { get; }

    public bool IsInPlace { get; }

    internal BuiltInCategory FamilyCategory { get; }

    internal override void CheckJoin() => ValidateName(Name);

    internal override void ValidateName(string name)
    {
        base.ValidateName(name);
        RequireUniqueName<Family>(name, f => f.FamilyCategory == FamilyCategory);
    }
}

public class FamilySymbol : ElementType
{
    private bool _active;

    /// <summary>Stand-in only: a type of a loaded family (inactive until activated).</summary>
    public FamilySymbol(Family family, string name)
        : base(family.Document, family.FamilyCategory, family.Name, name)
    {
        FamilyId = family.Id;
        family.Document.Seed(this);
        family.Document.OfferDefaultFamilyType(family.FamilyCategory, Id);
    }

    private ElementId FamilyId { get; }

    public Family Family => (Family)Document.GetElement(FamilyId)!;

    public override string FamilyName => Family.Name;

    public bool IsActive => _active;

    public void Activate()
    {
        Changing();
        _active = true;
    }

    internal override bool IsSystemType => false;

    internal override IEnumerable<ElementId> DependsOn() => base.DependsOn().Append(FamilyId);
}

public class FamilyInstance : Element
{
    private XYZ? _point;
    private Curve? _curve;
    private double _rotation;
    private ElementId _hostId = ElementId.InvalidElementId;
    private bool _facingFlipped;
    private bool _handFlipped;

    /// <remarks>The structural type is accepted and not kept: the stand-in places every instance the same way.</remarks>
    private FamilyInstance(Document document, FamilySymbol symbol, Level? level, StructuralType structuralType)
        : base(document, symbol.Family.FamilyCategory)
    {
        InitType(symbol.Id);
        if (level is not null) InitLevel(level.Id);
        Declare(BuiltInParameter.ALL_MODEL_MARK);
    }

    public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(GetTypeId())!;

    public Element? Host => Document.GetElement(_hostId);

    /// <summary>The room the instance stands in (on its level), if any.</summary>
    public Room? Room => _point is null || LevelId == ElementId.InvalidElementId
        ? null
        : Document.Elements.OfType<Room>().FirstOrDefault(r => r.LevelId == LevelId && r.Encloses(_point));

    /// <summary>Hosted instances (doors, windows) can be flipped; the stand-in keeps the flip state only.</summary>
    public bool CanFlipFacing => Host is not null;

    public bool CanFlipHand => Host is not null;

    public void flipFacing()
    {
        if (!CanFlipFacing) throw new Exceptions.InvalidOperationException("This instance cannot be flipped.");
        Changing();
        _facingFlipped = !_facingFlipped;
    }

    public void flipHand()
    {
        if (!CanFlipHand) throw new Exceptions.InvalidOperationException("This instance cannot be flipped.");
        Changing();
        _handFlipped = !_handFlipped;
    }

    public override string Name
    {
        get => Symbol.Name;
        set => throw new Exceptions.InvalidOperationException("A family instance is named by its type.");
    }

    public override Location Location => _curve is not null ? new LocationCurve(_curve) : new LocationPoint(_point!, _rotation);

    /// <summary>Instance at a point: on a host wall (doors, windows), a column, or a free-standing component.</summary>
    internal static FamilyInstance AtPoint(Document document, XYZ point, FamilySymbol symbol, Element? host, Level level, StructuralType structuralType)
    {
        CheckSymbol(symbol);
        var placement = symbol.Family.FamilyPlacementType;
        if (placement is not (FamilyPlacementType.OneLevelBased or FamilyPlacementType.OneLevelBasedHosted))
            throw new Exceptions.ArgumentException($"A {placement} family cannot be placed at a point on a level.");
        if ((placement == FamilyPlacementType.OneLevelBasedHosted) != (host is not null))
            throw new Exceptions.ArgumentException(host is null ? "This family needs a host." : "This family is not hosted.");
        var instance = new FamilyInstance(document, symbol, level, structuralType) { _point = point };
        if (host is not null)
        {
            if (host is not Wall wall)
                throw new Exceptions.ArgumentException("The stand-in hosts instances on walls only.");
            var onAxis = wall.Curve.Project(new XYZ(point.X, point.Y, wall.Curve.GetEndPoint(0).Z)).XYZPoint;
            if (new XYZ(point.X, point.Y, 0).DistanceTo(new XYZ(onAxis.X, onAxis.Y, 0)) > wall.Width / 2 + 1e-6)
                throw new Exceptions.ArgumentException("The point does not lie on the host wall.");
            var end0 = wall.Curve.GetEndPoint(0);
            var end1 = wall.Curve.GetEndPoint(1);
            instance._hostId = wall.Id;
            instance._rotation = Math.Atan2(end1.Y - end0.Y, end1.X - end0.X);
            instance.Declare(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, 0.0);
        }
        else if (symbol.Family.FamilyCategory is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_Columns)
        {
            instance.Declare(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, ElementId.InvalidElementId, accepts: ParameterCatalog.LevelOrNone);
            instance.Declare(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, 0.0);
            instance.Declare(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM,
                read: e => ((FamilyInstance)e).OffsetFromLevel, write: (e, v) => ((FamilyInstance)e).SetOffsetFromLevel(v));
        }
        else
        {
            instance.Declare(BuiltInParameter.INSTANCE_ELEVATION_PARAM,
                read: e => ((FamilyInstance)e).OffsetFromLevel, write: (e, v) => ((FamilyInstance)e).SetOffsetFromLevel(v));
        }
        document.Add(instance);
        return instance;
    }

    /// <summary>Instance along a curve (beams and other curve-driven families).</summary>
    internal static FamilyInstance AlongCurve(Document document, Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
    {
        CheckSymbol(symbol);
        if (symbol.Family.FamilyPlacementType is not (FamilyPlacementType.CurveBased or FamilyPlacementType.CurveDrivenStructural))
            throw new Exceptions.ArgumentException("The family is not placed along a curve.");
        var instance = new FamilyInstance(document, symbol, level, structuralType) { _curve = curve };
        document.Add(instance);
        return instance;
    }

    /// <summary>A title block placed on a sheet.</summary>
    internal static FamilyInstance OnSheet(Document document, FamilySymbol symbol, View sheet)
    {
        var instance = new FamilyInstance(document, symbol, null, StructuralType.NonStructural) { _point = new XYZ(0, 0, 0) };
        instance.InitOwnerView(sheet.Id);
        document.Add(instance);
        return instance;
    }

    private static void CheckSymbol(FamilySymbol symbol)
    {
        if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
    }

    private double OffsetFromLevel => _point!.Z - ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0);

    private bool SetOffsetFromLevel(object? value)
    {
        if (value is not double offset) return false;
        var levelElevation = (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;
        _point = new XYZ(_point!.X, _point.Y, levelElevation + offset);
        return true;
    }

    internal override IEnumerable<ElementId> DependsOn() =>
        _hostId == ElementId.InvalidElementId ? base.DependsOn() : base.DependsOn().Append(_hostId);

    /// <summary>
    /// Revit takes bounds from the family's geometry. Here a point-placed instance gets a plan
    /// square of the type's width, not turned by its rotation, rising from the point by the type's
    /// height, and a missing width or height counts as 0. For width 3 and height 7 at (10, 5, 0),
    /// the box runs X 8.5 to 11.5, Y 3.5 to 6.5 and Z 0 to 7.
    /// </summary>
    internal override BoundingBoxXYZ? Bounds()
    {
        if (_curve is not null) return BoundingBoxXYZ.Around(_curve.Tessellate());
        var symbol = Symbol;
        double Size(params BuiltInParameter[] parameters) =>
            parameters.Select(p => symbol.get_Parameter(p)).FirstOrDefault(p => p is { HasValue: true })?.AsDouble() ?? 0;
        var half = Size(BuiltInParameter.DOOR_WIDTH, BuiltInParameter.CASEWORK_WIDTH, BuiltInParameter.GENERIC_WIDTH) / 2;
        var height = Size(BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.CASEWORK_HEIGHT, BuiltInParameter.GENERIC_HEIGHT);
        return BoundingBoxXYZ.Around(new[] { _point! }, half, _point!.Z, _point.Z + height);
    }

    internal override bool CanTransform => OwnerViewId == ElementId.InvalidElementId;

    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        if (_curve is not null)
        {
            _curve = _curve.Transformed(transform);
            return;
        }
        _point = transform.OfPoint(_point!);
        _rotation += transform.RotationAboutZ;
        if (Host is Wall wall)
        {
            var onAxis = wall.Curve.Project(new XYZ(_point.X, _point.Y, wall.Curve.GetEndPoint(0).Z)).XYZPoint;
            _point = new XYZ(onAxis.X, onAxis.Y, _point.Z);
        }
    }

    /// <summary>Moves a copied hosted instance onto the copy of its host.</summary>
    internal void Rehost(Wall wall) => _hostId = wall.Id;
}
