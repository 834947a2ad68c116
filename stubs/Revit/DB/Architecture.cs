// Stand-in of the Revit API for building and testing without Revit.
// Rooms: a point on a level; the room is the smallest region the walls of that level enclose around it.
namespace Autodesk.Revit.DB.Architecture;

public class Room : SpatialElement
{
    private XYZ? _point;

    private Room(Document document, Level level, XYZ point) : base(document, BuiltInCategory.OST_Rooms, string.Empty)
    {
        _point = point;
        InitLevel(level.Id);
        Declare(BuiltInParameter.ROOM_NAME, "Room");
        Declare(BuiltInParameter.ROOM_NUMBER, NextNumber(document));
        Declare(BuiltInParameter.ROOM_AREA, read: e => ((Room)e).Area);
    }

    /// <summary>The room's name (its ROOM_NAME parameter).</summary>
    public override string Name
    {
        get => Stored<string>(BuiltInParameter.ROOM_NAME) ?? string.Empty;
        set
        {
            ValidateName(value);
            Changing();
            Store(BuiltInParameter.ROOM_NAME, value);
        }
    }

    public string Number
    {
        get => Stored<string>(BuiltInParameter.ROOM_NUMBER) ?? string.Empty;
        set
        {
            if (string.IsNullOrWhiteSpace(value)) throw new Exceptions.ArgumentException("The room number cannot be empty.");
            Changing();
            Store(BuiltInParameter.ROOM_NUMBER, value);
        }
    }

    /// <summary>Null for a room that is not placed.</summary>
    public override Location? Location => _point is null ? null : new LocationPoint(_point, 0);

    /// <summary>Stand-in only: takes the room out of the plan, as deleting it from a view would; it stays in the model unplaced.</summary>
    public void Unplace()
    {
        Changing();
        _point = null;
    }

    internal static Room Create(Document document, Level level, XYZ point)
    {
        var room = new Room(document, level, new XYZ(point.X, point.Y, level.Elevation));
        document.Add(room);
        return room;
    }

    internal RoomRegions.Region? Region => _point is null ? null : RoomRegions.At(Document, LevelId, _point);

    internal bool Encloses(XYZ point) => Region is { } region && region.Contains(point);

    internal override double ComputedArea => Region?.Area ?? 0;

    internal override IReadOnlyList<IReadOnlyList<Curve>> BoundaryLoops =>
        Region is { } region ? new[] { Plane2D.Loop(region.Polygon.Select(p => new XYZ(p.X, p.Y, Level?.Elevation ?? 0)).ToList()) } : Array.Empty<IReadOnlyList<Curve>>();

    internal override BoundingBoxXYZ? Bounds() =>
        Region is { } region ? BoundingBoxXYZ.Around(region.Polygon, 0, Level?.Elevation ?? 0, Level?.Elevation ?? 0) : null;

    internal override bool CanTransform => _point is not null;

    internal override void ApplyTransform(Transform transform)
    {
        Changing();
        var moved = transform.OfPoint(_point!);
        _point = new XYZ(moved.X, moved.Y, _point!.Z);
    }

    internal override void PrepareCopy() => Store(BuiltInParameter.ROOM_NUMBER, NextNumber(Document));

    private static string NextNumber(Document document)
    {
        var used = document.Elements.OfType<Room>().Select(r => r.Number).ToHashSet();
        var n = 1;
        while (used.Contains(n.ToString(System.Globalization.CultureInfo.InvariantCulture))) n++;
        return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
