/*
 * Reduces whatever a script returns to plain values for serialization. Scalars pass through,
 * AutoCAD ids, handles and objects become handle strings or handle-and-type pairs, and points and
 * vectors become rounded number arrays. Dictionaries and sequences are rebuilt recursively with
 * size caps, and past depth 4 the value's ToString() text is used instead.
 */
namespace BradaRa.Tools;

using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

/// <summary>Safe conversion of the variable the script returns (objects with handles, points with rounding, etc.).</summary>
internal static class ScriptResult
{
    public static object Simplify(object value, int depth = 0)
    {
        if (value is null)
        {
            return null;
        }
        // Example: in a list nested five levels deep, the innermost value arrives at depth 5 and
        // is returned as ToString() text.
        if (depth > 4)
        {
            return value.ToString();
        }
        switch (value)
        {
            // Order matters: string must be caught here before the IEnumerable case, or it would
            // become a list of characters, and IDictionary must also come before IEnumerable.
            case string or bool or int or long or double or float or decimal:
                return value;
            case ObjectId id:
                return id.IsNull ? null : Cad.H(id);
            case Handle handle:
                return handle.ToString();
            case Point3d p:
                return Cad.P(p);
            case Point2d p2:
                // Components are rounded to 4 places through Cad.R, while Point3d goes through
                // Cad.P instead.
                return new[] { Cad.R(p2.X, 4), Cad.R(p2.Y, 4) };
            case Vector3d v:
                return new[] { Cad.R(v.X, 4), Cad.R(v.Y, 4), Cad.R(v.Z, 4) };
            case DBObject obj:
                // An object that is not in a database has a null ObjectId, so only its type name
                // is returned.
                return obj.ObjectId.IsNull ? obj.GetType().Name : new { handle = Cad.H(obj.ObjectId), type = obj.GetType().Name };
            case IDictionary dict:
            {
                var map = new Dictionary<string, object>();
                foreach (DictionaryEntry entry in dict)
                {
                    // At most 200 entries are kept, with no truncation marker. Keys become
                    // strings, a null key becomes "null", and keys with the same text overwrite
                    // each other.
                    if (map.Count >= 200) break;
                    map[entry.Key?.ToString() ?? "null"] = Simplify(entry.Value, depth + 1);
                }
                return map;
            }
            case IEnumerable enumerable:
            {
                var list = new List<object>();
                foreach (object item in enumerable)
                {
                    // After 300 items a "... (truncado)" marker is appended, giving 301 entries.
                    if (list.Count >= 300) { list.Add("... (truncado)"); break; }
                    list.Add(Simplify(item, depth + 1));
                }
                return list;
            }
            default:
            {
                // Anonymous objects and simple POCOs serialize fine with reflection.
                Type type = value.GetType();
                // Primitives not matched above, such as short or char, and enums become text.
                if (type.IsPrimitive || type.IsEnum)
                {
                    return value.ToString();
                }
                // Other Autodesk types are returned as text.
                if (type.Namespace is { } ns && ns.StartsWith("Autodesk", StringComparison.Ordinal))
                {
                    return value.ToString();
                }
                // Remaining objects are passed through unchanged, so their members are not
                // simplified or depth-limited here.
                return value;
            }
        }
    }
}
