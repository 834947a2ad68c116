/*
 * Builds the JSON-Schema-style nested dictionaries that tool Schema properties return. Req and Opt
 * make (name, schema, required) tuples. Obj folds those tuples into a "properties" map plus a
 * "required" name list. Leaf builders like Str, Num, Arr and Point produce the property schemas,
 * as CreateViewsTool does when it composes Obj, Req, Arr, ObjItem and Str into one schema.
 */
namespace BradaRa.Tools;

public static class S
{
    /// <summary>
    /// A repeated name overwrites the earlier schema in properties, but each Req occurrence appends
    /// to required, so the same name can appear there more than once.
    /// </summary>
    public static Dictionary<string, object?> Obj(params (string Name, Dictionary<string, object?> Schema, bool Required)[] props)
    {
        var properties = new Dictionary<string, object?>();
        var required = new List<string>();
        foreach (var p in props)
        {
            properties[p.Name] = p.Schema;
            if (p.Required) required.Add(p.Name);
        }
        // "required" is always emitted, as an empty list when every property was made with Opt.
        return new Dictionary<string, object?>
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = required,
        };
    }

    public static (string Name, Dictionary<string, object?> Schema, bool Required) Req(string name, Dictionary<string, object?> schema) => (name, schema, true);
    public static (string Name, Dictionary<string, object?> Schema, bool Required) Opt(string name, Dictionary<string, object?> schema) => (name, schema, false);

    public static Dictionary<string, object?> Str(string description, params string[] enumValues)
    {
        var s = new Dictionary<string, object?> { ["type"] = "string", ["description"] = description };
        // The enum key is only added when at least one value is passed, so Str("Nome da vista.")
        // yields just type and description.
        if (enumValues.Length > 0) s["enum"] = enumValues;
        return s;
    }

    public static Dictionary<string, object?> Num(string description)
        => new() { ["type"] = "number", ["description"] = description };

    public static Dictionary<string, object?> Int(string description)
        => new() { ["type"] = "integer", ["description"] = description };

    public static Dictionary<string, object?> Bool(string description)
        => new() { ["type"] = "boolean", ["description"] = description };

    /// <summary>
    /// The type is a union array, so the value may arrive as a string, a number or a boolean.
    /// </summary>
    public static Dictionary<string, object?> Any(string description)
        => new() { ["type"] = new[] { "string", "number", "boolean" }, ["description"] = description };

    public static Dictionary<string, object?> Arr(Dictionary<string, object?> items, string description, int? min = null, int? maxItems = null)
    {
        var s = new Dictionary<string, object?> { ["type"] = "array", ["items"] = items, ["description"] = description };
        // minItems and maxItems are only written when given, so Ids produces an unbounded array.
        if (min is { } mn) s["minItems"] = mn;
        if (maxItems is { } mx) s["maxItems"] = mx;
        return s;
    }

    /// <summary>
    /// The unit hint is appended to the caller's text, e.g. Point("Origem.") describes "Origem.
    /// Formato [x, y] ou [x, y, z], em metros.", with 2 to 3 numeric items.
    /// </summary>
    public static Dictionary<string, object?> Point(string description)
        => Arr(new Dictionary<string, object?> { ["type"] = "number" }, description + " Formato [x, y] ou [x, y, z], em metros.", 2, 3);

    public static Dictionary<string, object?> Ids(string description)
        => Arr(new Dictionary<string, object?> { ["type"] = "integer" }, description);

    /// <summary>
    /// Same output as Obj, used where the object schema is the items of an array.
    /// </summary>
    public static Dictionary<string, object?> ObjItem(params (string Name, Dictionary<string, object?> Schema, bool Required)[] props) => Obj(props);
}
