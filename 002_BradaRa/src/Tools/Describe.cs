/*
 * Turns Revit elements and their parameters into plain dictionaries, with lengths, areas, volumes
 * and angles converted through Units. Summary collects identity, type, level and location for any
 * element, then adds fields for walls, rooms, family instances, levels and views, and finally the
 * mark. Location covers point and curve locations and falls back to a grid's curve, while
 * BoundingBox gives the model extents. Parameters passes every parameter through Value and
 * UnitLabel, which test the same four data types so each converted value carries the matching
 * unit. IsYesNo lets Value turn yes/no integers into booleans.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace BradaRa.Tools;

/// <summary>Descrição genérica de elementos: identidade, tipo, geometria e parâmetros.</summary>
public static class Describe
{
    public static Dictionary<string, object?> Summary(Element e)
    {
        var doc = e.Document;
        var data = new Dictionary<string, object?>
        {
            ["id"] = e.Id.Value,
            ["category"] = e.Category?.Name,
            ["name"] = e.Name
        };
        // Type fields are added only when the element has a type id that resolves to an
        // ElementType; otherwise the keys are absent rather than null.
        if (e.GetTypeId() is { } typeId && typeId != ElementId.InvalidElementId && doc.GetElement(typeId) is ElementType et)
        {
            data["type"] = Lookup.TypeLabel(et);
            data["type_id"] = typeId.Value;
        }
        if (e.LevelId != ElementId.InvalidElementId && doc.GetElement(e.LevelId) is Level lvl)
            data["level"] = lvl.Name;

        if (Location(e) is { } loc) data["location"] = loc;

        // Only the first matching case runs; a ViewSheet falls into the View case and gets its
        // sheet number there.
        switch (e)
        {
            case Wall w:
                // A wall without a length parameter reports 0.
                data["length_m"] = Units.ToMeters(w.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0);
                data["width_m"] = Units.ToMeters(w.Width);
                if (w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM) is { } h) data["height_m"] = Units.ToMeters(h.AsDouble());
                // True for any usage other than non-bearing; a missing parameter gives false.
                data["structural"] = w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM)?.AsInteger() is int usage && usage != (int)StructuralWallUsage.NonBearing;
                break;
            case Room r:
                data["number"] = r.Number;
                data["room_name"] = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
                data["area_m2"] = Math.Round(Units.SquareFeetToSquareMeters(r.Area), 2);
                // A room with a location but zero area reports placed true and enclosed false.
                data["placed"] = r.Location != null;
                data["enclosed"] = r.Area > 0;
                break;
            case FamilyInstance fi:
                if (fi.Host != null) data["host_id"] = fi.Host.Id.Value;
                if (fi.Symbol != null) data["family"] = fi.Symbol.FamilyName;
                if (fi.Room != null) data["room"] = fi.Room.Name;
                break;
            case Level lv:
                data["elevation_m"] = Units.ToMeters(lv.Elevation);
                break;
            case View v:
                data["view_type"] = v.ViewType.ToString();
                if (v is ViewSheet s) data["sheet_number"] = s.SheetNumber;
                break;
        }

        // An empty mark is left out rather than reported as an empty string.
        if (e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) is { } mark && !string.IsNullOrEmpty(mark.AsString()))
            data["mark"] = mark.AsString();
        return data;
    }

    public static object? Location(Element e)
    {
        switch (e.Location)
        {
            case LocationPoint lp:
            {
                var data = new Dictionary<string, object?> { ["point"] = Units.ToMeters(lp.Point) };
                // Rotation is read inside a try, so an element whose rotation can't be read still
                // returns its point, just without rotation_deg.
                try { data["rotation_deg"] = Units.ToDegrees(lp.Rotation); } catch { }
                return data;
            }
            case LocationCurve lc:
            {
                var c = lc.Curve;
                var data = new Dictionary<string, object?>
                {
                    ["start"] = Units.ToMeters(c.GetEndPoint(0)),
                    ["end"] = Units.ToMeters(c.GetEndPoint(1))
                };
                // Only the start and end are given, so arcs are flagged to show that the path
                // between them is curved.
                if (c is Arc) data["arc"] = true;
                return data;
            }
        }
        // Grids are checked only after the location switch, for elements whose Location is neither
        // a point nor a curve.
        if (e is Grid g)
        {
            var c = g.Curve;
            return new Dictionary<string, object?>
            {
                ["start"] = Units.ToMeters(c.GetEndPoint(0)),
                ["end"] = Units.ToMeters(c.GetEndPoint(1))
            };
        }
        return null;
    }

    public static object? BoundingBox(Element e)
    {
        // A null view asks for the model bounding box; elements without one yield null.
        var bb = e.get_BoundingBox(null);
        if (bb == null) return null;
        return new Dictionary<string, object?>
        {
            ["min"] = Units.ToMeters(bb.Min),
            ["max"] = Units.ToMeters(bb.Max)
        };
    }

    public static List<Dictionary<string, object?>> Parameters(Element e, bool includeEmpty = false)
    {
        var list = new List<Dictionary<string, object?>>();
        // Sorting by name puts parameters with no definition first, and they are then skipped.
        foreach (Parameter p in e.Parameters.Cast<Parameter>().OrderBy(p => p.Definition?.Name))
        {
            if (p.Definition == null) continue;
            var value = Value(p);
            // Null values and empty strings are dropped unless includeEmpty is set; zero and false
            // are kept.
            if (!includeEmpty && (value == null || (value is string s && s.Length == 0))) continue;
            var item = new Dictionary<string, object?> { ["name"] = p.Definition.Name, ["value"] = value };
            if (UnitLabel(p) is { } u) item["unit"] = u;
            if (p.IsReadOnly) item["read_only"] = true;
            if (p.Definition is InternalDefinition idef && idef.BuiltInParameter != BuiltInParameter.INVALID)
                item["builtin"] = idef.BuiltInParameter.ToString();
            list.Add(item);
        }
        return list;
    }

    public static object? Value(Parameter p)
    {
        if (!p.HasValue) return null;
        switch (p.StorageType)
        {
            case StorageType.String:
                return p.AsString();
            case StorageType.Integer:
                if (IsYesNo(p)) return p.AsInteger() == 1;
                var s = p.AsValueString();
                // The display text is preferred when it is more than a bare integer, such as an
                // enumerated option's label. If it parses as an integer or is empty, the raw
                // integer is returned, so "3" becomes 3.
                return s != null && s.Length > 0 && !int.TryParse(s, out _) ? s : p.AsInteger();
            case StorageType.ElementId:
                var id = p.AsElementId();
                if (id == ElementId.InvalidElementId) return null;
                var el = p.Element.Document.GetElement(id);
                // A referenced element is shown as its name with the id; if the id no longer
                // resolves, the bare id number is returned.
                return el != null ? $"{el.Name} (id {id.Value})" : id.Value;
            case StorageType.Double:
                var dt = p.Definition.GetDataType();
                var d = p.AsDouble();
                if (dt == SpecTypeId.Length) return Units.ToMeters(d);
                if (dt == SpecTypeId.Area) return Units.SquareFeetToSquareMeters(d);
                if (dt == SpecTypeId.Volume) return Units.CubicFeetToCubicMeters(d);
                if (dt == SpecTypeId.Angle) return Units.ToDegrees(d);
                // Other numeric types fall back to Revit's formatted text, or to the raw internal
                // value rounded to six decimals when there is none.
                return p.AsValueString() ?? (object)Math.Round(d, 6);
        }
        return null;
    }

    public static string? UnitLabel(Parameter p)
    {
        // Mirrors the conversions in Value: only lengths, areas, volumes and angles get a unit, so
        // any other parameter has no unit key.
        if (p.StorageType != StorageType.Double) return null;
        var dt = p.Definition.GetDataType();
        if (dt == SpecTypeId.Length) return "m";
        if (dt == SpecTypeId.Area) return "m2";
        if (dt == SpecTypeId.Volume) return "m3";
        if (dt == SpecTypeId.Angle) return "deg";
        return null;
    }

    public static bool IsYesNo(Parameter p)
    {
        // A definition whose data type can't be read is treated as not yes/no, leaving Value to
        // handle it as a plain integer.
        try { return p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo; }
        catch { return false; }
    }
}
