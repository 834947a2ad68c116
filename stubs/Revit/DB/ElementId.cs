// Stand-in of the Revit API for building and testing without Revit.
// ElementId: the key of every element in a Document.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public ElementId(long id) => Value = id;

    public ElementId(BuiltInCategory category) => Value = (long)category;

    public static ElementId InvalidElementId { get; } = new(-1L);

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;

    public override bool Equals(object? obj) => Equals(obj as ElementId);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}
