// Stand-in of the Revit API for building and testing without Revit.
// Parameters: definitions, data types, project units and the value store behind get_Parameter/LookupParameter.
using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB;

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    /// <summary>
    /// The constructor is internal here, so only the stub's own code can create ids. Revit's
    /// ForgeTypeId has public constructors, so caller code can build an id from any string.
    /// </summary>
    internal ForgeTypeId(string typeId) => TypeId = typeId;

    public string TypeId { get; }

    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;

    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);

    public override int GetHashCode() => TypeId.GetHashCode();

    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static class SpecTypeId
{
    /// <summary>
    /// These ids carry the stub's own strings, not the identifiers Revit uses. Comparing TypeId
    /// text with Revit's real spec strings never matches here. Only comparing against the
    /// SpecTypeId properties works.
    /// </summary>
    public static ForgeTypeId Length { get; } = new("stand-in.spec:length");

    public static ForgeTypeId Area { get; } = new("stand-in.spec:area");

    public static ForgeTypeId Volume { get; } = new("stand-in.spec:volume");

    public static ForgeTypeId Angle { get; } = new("stand-in.spec:angle");

    public static class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new("stand-in.spec:yes-no");
    }
}

/// <summary>Project units of a stand-in document: metric (mm, m², m³, degrees).</summary>
public class Units
{
    private static readonly Dictionary<ForgeTypeId, (ForgeTypeId Unit, double PerInternal, string Symbol)> Display = new()
    {
        [SpecTypeId.Length] = (new("stand-in.unit:millimeters"), 304.8, string.Empty),
        [SpecTypeId.Area] = (new("stand-in.unit:square-meters"), 0.09290304, " m²"),
        [SpecTypeId.Volume] = (new("stand-in.unit:cubic-meters"), 0.028316846592, " m³"),
        [SpecTypeId.Angle] = (new("stand-in.unit:degrees"), 180 / Math.PI, "°"),
    };

    /// <summary>
    /// The constructor is internal and takes no unit system. Revit's Units has a public constructor
    /// that takes a UnitSystem. It also takes its settings from the document, not from this fixed
    /// metric table.
    /// </summary>
    internal Units()
    {
    }

    /// <summary>
    /// A spec missing from the table gets a general unit here. Revit throws an ArgumentException
    /// when the spec is not a measurable spec.
    /// </summary>
    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
        new(Display.TryGetValue(specTypeId, out var d) ? d.Unit : new ForgeTypeId("stand-in.unit:general"));

    /// <summary>Display units per internal unit for a spec, and the symbol shown after the number.</summary>
    internal static (double PerInternal, string Symbol) Scale(ForgeTypeId spec) =>
        Display.TryGetValue(spec, out var d) ? (d.PerInternal, d.Symbol) : (1, string.Empty);
}

/// <summary>
/// Only the unit is kept. Revit's FormatOptions can be constructed by callers and also carries
/// accuracy, a symbol and rounding settings, none of which exist here.
/// </summary>
public class FormatOptions
{
    private readonly ForgeTypeId _unit;

    internal FormatOptions(ForgeTypeId unit) => _unit = unit;

    public ForgeTypeId GetUnitTypeId() => _unit;
}

public abstract class Definition
{
    private protected Definition(string name) => Name = name;

    public string Name { get; }

    public abstract ForgeTypeId GetDataType();
}

public class InternalDefinition : Definition
{
    private readonly ForgeTypeId _dataType;

    internal InternalDefinition(string name, BuiltInParameter builtInParameter, ForgeTypeId dataType) : base(name)
    {
        BuiltInParameter = builtInParameter;
        _dataType = dataType;
    }

    /// <summary>The built-in parameter, or INVALID for a project/shared parameter.</summary>
    public BuiltInParameter BuiltInParameter { get; }

    public override ForgeTypeId GetDataType() => _dataType;
}

/// <summary>
/// Only enumeration is offered. Revit's ParameterSet also has Size, IsEmpty, Insert and Contains,
/// so code using those members will not build against this stub.
/// </summary>
public class ParameterSet : IEnumerable<Parameter>
{
    private readonly List<Parameter> _parameters;

    internal ParameterSet(IEnumerable<Parameter> parameters) => _parameters = parameters.ToList();

    public IEnumerator<Parameter> GetEnumerator() => _parameters.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A view on one parameter slot of one element: reads and writes go to the element's store.</summary>
public class Parameter
{
    private readonly ParameterSlot _slot;

    internal Parameter(Element element, ParameterSlot slot)
    {
        Element = element;
        _slot = slot;
    }

    public Element Element { get; }

    public Definition Definition => _slot.Definition;

    public StorageType StorageType => _slot.Storage;

    public bool IsReadOnly => _slot.ReadOnly || (_slot.ReadOnlyWhen?.Invoke(Element) ?? false);

    public bool HasValue => Raw is not null;

    private object? Raw => Element.ReadParameter(_slot);

    private bool IsYesNo => _slot.DataType == SpecTypeId.Boolean.YesNo;

    public double AsDouble() => Raw is double d ? d : 0;

    public int AsInteger() => Raw is int i ? i : 0;

    public string? AsString() => Raw as string;

    public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;

    /// <summary>The value as Revit shows it, in the project units.</summary>
    public string? AsValueString()
    {
        var raw = Raw;
        switch (raw)
        {
            case null:
                return null;
            case double d:
                var (scale, symbol) = Units.Scale(_slot.DataType);
                // Rounding is fixed at three decimals, whatever the project settings. Revit
                // formats by the document's FormatOptions accuracy, so the text can differ. For
                // example, 1.0 ft gives "304.8" here.
                return Math.Round(d * scale, 3).ToString("0.###", CultureInfo.InvariantCulture) + symbol;
            case int i:
                return IsYesNo ? (i == 1 ? "Yes" : "No") : i.ToString(CultureInfo.InvariantCulture);
            case ElementId id:
                return Element.Document.GetElement(id)?.Name ?? string.Empty;
            default:
                return raw.ToString();
        }
    }

    public bool Set(double value) => Assign(StorageType.Double, value);

    public bool Set(int value) => Assign(StorageType.Integer, value);

    public bool Set(string value) => Assign(StorageType.String, value);

    public bool Set(ElementId value) => Assign(StorageType.ElementId, value);

    /// <summary>Parses text as Revit does for value parameters: a number with an optional unit ("30 cm", "2.5 m", "45°").</summary>
    public bool SetValueString(string valueString)
    {
        var text = valueString.Trim();
        switch (StorageType)
        {
            case StorageType.Integer:
                if (IsYesNo)
                {
                    var lower = text.ToLowerInvariant();
                    if (lower is "yes" or "true" or "1") return Set(1);
                    if (lower is "no" or "false" or "0") return Set(0);
                    return false;
                }
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && Set(i);
            case StorageType.Double:
                return TryParseQuantity(text, _slot.DataType, out var internalValue) && Set(internalValue);
            default:
                return false;
        }
    }

    /// <summary>
    /// The pattern allows one number and at most one unit token. Compound feet-and-inches text such
    /// as 5' 6" therefore fails, and SetValueString returns false. Revit's unit parser accepts such
    /// text.
    /// </summary>
    private static readonly Regex Quantity = new(@"^([-+]?(?:\d+(?:\.\d*)?|\.\d+))\s*([^\d\s]*)$", RegexOptions.CultureInvariant);

    private static bool TryParseQuantity(string text, ForgeTypeId spec, out double internalValue)
    {
        internalValue = 0;
        var m = Quantity.Match(text.Replace(',', '.'));
        if (!m.Success) return false;
        var number = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var unit = m.Groups[2].Value.ToLowerInvariant();
        double? perInternal = unit switch
        {
            "" => Units.Scale(spec).PerInternal,
            "mm" when spec == SpecTypeId.Length => 304.8,
            "cm" when spec == SpecTypeId.Length => 30.48,
            "m" when spec == SpecTypeId.Length => 0.3048,
            "ft" or "'" when spec == SpecTypeId.Length => 1,
            "in" or "\"" when spec == SpecTypeId.Length => 12,
            "m²" or "m2" when spec == SpecTypeId.Area => 0.09290304,
            "m³" or "m3" when spec == SpecTypeId.Volume => 0.028316846592,
            "°" or "deg" when spec == SpecTypeId.Angle => 180 / Math.PI,
            _ => null,
        };
        if (perInternal is null) return false;
        internalValue = number / perInternal.Value;
        return true;
    }

    private bool Assign(StorageType given, object? value)
    {
        if (IsReadOnly)
            throw new Exceptions.InvalidOperationException($"The parameter '{Definition.Name}' is read-only.");
        if (given != StorageType)
            throw new Exceptions.InvalidOperationException($"The parameter '{Definition.Name}' stores {StorageType}, not {given}.");
        switch (value)
        {
            case double d when double.IsNaN(d) || double.IsInfinity(d):
                return false;
            case int i when IsYesNo && i is not (0 or 1):
                return false;
            case ElementId id when id != ElementId.InvalidElementId && Element.Document.GetElement(id) is null:
                return false;
        }
        if (_slot.Accepts is { } accepts && !accepts(Element, value)) return false;
        return Element.WriteParameter(_slot, value);
    }
}

/// <summary>One parameter an element carries: its definition and, for derived values, how to read/write it.</summary>
internal sealed class ParameterSlot
{
    public ParameterSlot(string key, string name, BuiltInParameter builtIn, StorageType storage, ForgeTypeId dataType, bool readOnly)
    {
        Key = key;
        BuiltIn = builtIn;
        Storage = storage;
        DataType = dataType;
        ReadOnly = readOnly;
        Definition = new InternalDefinition(name, builtIn, dataType);
    }

    public string Key { get; }

    public BuiltInParameter BuiltIn { get; }

    public StorageType Storage { get; }

    public ForgeTypeId DataType { get; }

    public bool ReadOnly { get; }

    public InternalDefinition Definition { get; }

    /// <summary>Derived value (read from the element's state instead of the store).</summary>
    public Func<Element, object?>? Read { get; init; }

    /// <summary>Custom write into the element's state; returns whether the value was accepted.</summary>
    public Func<Element, object?, bool>? Write { get; init; }

    public Func<Element, bool>? ReadOnlyWhen { get; init; }

    /// <summary>Extra validation of a new value (e.g. must be a level).</summary>
    public Func<Element, object?, bool>? Accepts { get; init; }
}

/// <summary>Names (the stand-in's own), storage and data types of the built-in parameters the stand-in model carries.</summary>
internal static class ParameterCatalog
{
    private static readonly ForgeTypeId None = new(string.Empty);

    private static readonly ImmutableDictionary<BuiltInParameter, (string Name, StorageType Storage, ForgeTypeId Spec, bool ReadOnly)> Entries =
        new Dictionary<BuiltInParameter, (string, StorageType, ForgeTypeId, bool)>
        {
            [BuiltInParameter.ALL_MODEL_MARK] = ("Mark", StorageType.String, None, false),
            [BuiltInParameter.CURVE_ELEM_LENGTH] = ("Length", StorageType.Double, SpecTypeId.Length, true),
            [BuiltInParameter.WALL_USER_HEIGHT_PARAM] = ("Height", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.WALL_BASE_OFFSET] = ("Base Offset", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.WALL_HEIGHT_TYPE] = ("Top Level", StorageType.ElementId, None, false),
            [BuiltInParameter.WALL_TOP_OFFSET] = ("Top Offset", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM] = ("Structural", StorageType.Integer, None, false),
            [BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM] = ("Offset From Level", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL] = ("Structural", StorageType.Integer, SpecTypeId.Boolean.YesNo, false),
            [BuiltInParameter.HOST_AREA_COMPUTED] = ("Area", StorageType.Double, SpecTypeId.Area, true),
            [BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM] = ("Thickness", StorageType.Double, SpecTypeId.Length, true),
            [BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM] = ("Thickness", StorageType.Double, SpecTypeId.Length, true),
            [BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM] = ("Offset From Level", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM] = ("Offset From Level", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.ROOM_NAME] = ("Name", StorageType.String, None, false),
            [BuiltInParameter.ROOM_NUMBER] = ("Number", StorageType.String, None, false),
            [BuiltInParameter.ROOM_AREA] = ("Area", StorageType.Double, SpecTypeId.Area, true),
            [BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM] = ("Sill Height", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.INSTANCE_ELEVATION_PARAM] = ("Offset From Level", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.FAMILY_TOP_LEVEL_PARAM] = ("Top Level", StorageType.ElementId, None, false),
            [BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM] = ("Top Offset", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM] = ("Base Offset", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.DOOR_WIDTH] = ("Width", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.DOOR_HEIGHT] = ("Height", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.CASEWORK_WIDTH] = ("Width", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.CASEWORK_HEIGHT] = ("Height", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.GENERIC_WIDTH] = ("Width", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.GENERIC_HEIGHT] = ("Height", StorageType.Double, SpecTypeId.Length, false),
            [BuiltInParameter.MATERIAL_ID_PARAM] = ("Material", StorageType.ElementId, None, false),
        }.ToImmutableDictionary();

    public static ParameterSlot Slot(
        BuiltInParameter parameter,
        Func<Element, object?>? read = null,
        Func<Element, object?, bool>? write = null,
        Func<Element, bool>? readOnlyWhen = null,
        Func<Element, object?, bool>? accepts = null)
    {
        if (!Entries.TryGetValue(parameter, out var e))
            throw new Exceptions.ArgumentException($"The stand-in model has no definition for {parameter}.");
        return new ParameterSlot(parameter.ToString(), e.Name, parameter, e.Storage, e.Spec, e.ReadOnly)
        {
            Read = read,
            Write = write,
            ReadOnlyWhen = readOnlyWhen,
            Accepts = accepts,
        };
    }

    public static ParameterSlot User(string name, StorageType storage, ForgeTypeId? dataType) =>
        new("user:" + name, name, BuiltInParameter.INVALID, storage, dataType ?? None, false);

    public static bool Fits(StorageType storage, object value) => storage switch
    {
        StorageType.Double => value is double,
        StorageType.Integer => value is int,
        StorageType.String => value is string,
        StorageType.ElementId => value is ElementId,
        _ => false,
    };

    /// <summary>Checks that a new value of an ElementId parameter is a level or none.</summary>
    public static bool LevelOrNone(Element element, object? value) =>
        value is ElementId id && (id == ElementId.InvalidElementId || element.Document.GetElement(id) is Level);
}
