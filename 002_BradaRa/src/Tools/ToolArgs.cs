/*
 * Wraps the JSON arguments object of one tool call and reads typed values from it. When a required
 * value is missing or malformed, it throws a ToolException with a Portuguese message naming the
 * parameter. Has treats JSON null the same as absence, so every Opt reader and every reader with a
 * default falls back in both cases. Lists of objects come back as new ToolArgs, so the same
 * readers apply to each item. Points go through ToPoint and Units.PointFromMeters, which is where
 * meter values become Revit feet.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace BradaRa.Tools;

/// <summary>
/// Leitor tipado dos argumentos que o modelo enviou (JsonElement).
/// Unidades: no contrato das tools, coordenadas e comprimentos são METROS e ângulos são GRAUS;
/// a conversão para a interna do Revit (pés/radianos) acontece aqui, em um único lugar.
/// </summary>
public sealed class ToolArgs
{
    public ToolArgs(JsonElement root)
    {
        // TryGetProperty throws on a non-object element, so an array, string or null root is
        // replaced by an empty object, and every lookup then just reports absence.
        Root = root.ValueKind == JsonValueKind.Object ? root : JsonDocument.Parse("{}").RootElement;
    }

    public JsonElement Root { get; }

    public bool Has(string name) =>
        Root.TryGetProperty(name, out var p) && p.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;

    public JsonElement? Get(string name) => Has(name) ? Root.GetProperty(name) : null;

    public string String(string name)
        => OptString(name) ?? throw new ToolException($"Parâmetro obrigatório ausente: '{name}'.");

    public string? OptString(string name)
    {
        if (!Has(name)) return null;
        var v = Root.GetProperty(name);
        // Non-string values come back as raw JSON text, e.g. 3 becomes "3" and true becomes
        // "true". Empty or whitespace-only text counts as absent, so String throws for "  ".
        string? s = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    public double Double(string name)
        => OptDouble(name) ?? throw new ToolException($"Parâmetro numérico obrigatório ausente: '{name}'.");

    public double? OptDouble(string name)
    {
        if (!Has(name)) return null;
        return ToDouble(Root.GetProperty(name), name);
    }

    /// <summary>
    /// The value is rounded with Math.Round's default midpoint-to-even rule: 2.5 gives 2, 3.5 gives
    /// 4, and the string "7,6" reads as 7.6 and gives 8.
    /// </summary>
    public int Int(string name, int defaultValue)
        => Has(name) ? (int)Math.Round(ToDouble(Root.GetProperty(name), name)) : defaultValue;

    public bool Bool(string name, bool defaultValue = false)
    {
        if (!Has(name)) return defaultValue;
        var v = Root.GetProperty(name);
        // bool.TryParse accepts "true" or "False" in any case, and any other string falls back to
        // the default. Any nonzero number is true. Arrays and objects also give the default.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(v.GetString(), out var b) ? b : defaultValue,
            JsonValueKind.Number => v.GetDouble() != 0,
            _ => defaultValue,
        };
    }

    /// <summary>
    /// An absent list with required false yields an empty list. A present non-array value throws
    /// regardless of required. Non-object items become empty ToolArgs through the constructor.
    /// </summary>
    public List<ToolArgs> Objects(string name, bool required = true)
    {
        if (!Has(name))
        {
            if (required) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (lista).");
            return new List<ToolArgs>();
        }
        if (Root.GetProperty(name).ValueKind != JsonValueKind.Array)
            throw new ToolException($"'{name}' deve ser uma lista.");
        return Root.GetProperty(name).EnumerateArray()
            .Select(e => new ToolArgs(e)).ToList();
    }

    public List<string> Strings(string name)
    {
        if (!Has(name)) return new List<string>();
        var v = Root.GetProperty(name);
        // A single string is promoted to a one-item list. Non-string array items are kept as raw
        // JSON text, and unlike OptString nothing is trimmed.
        if (v.ValueKind == JsonValueKind.String) return new List<string> { v.GetString()! };
        if (v.ValueKind != JsonValueKind.Array) throw new ToolException($"'{name}' deve ser uma lista de textos.");
        return v.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText()).ToList();
    }

    internal static double ToDouble(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Number) return e.GetDouble();
        // The comma is swapped for a dot before invariant parsing, so "2,5" reads as 2.5.
        if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString()!.Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        throw new ToolException($"'{name}' deve ser numérico (recebido: {e.GetRawText()}).");
    }

    internal static long ToLong(JsonElement e, string name)
    {
        // TryGetInt64 fails for fractional numbers such as 12.5, which then reach the throw below,
        // while numeric strings like "123" are accepted.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var l)) return l;
        if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out var s)) return s;
        throw new ToolException($"'{name}' deve conter ids numéricos de elementos (recebido: {e.GetRawText()}).");
    }

    /// <summary>Lista de ElementIds (BIGINT embrulhado em ElementId).</summary>
    public List<ElementId> Ids(string name, bool required = true)
    {
        if (!Has(name))
        {
            if (required) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (lista de ids).");
            return new List<ElementId>();
        }
        var el = Root.GetProperty(name);
        // A bare scalar is treated as a one-element list, so 42 yields a single ElementId.
        IEnumerable<JsonElement> items = el.ValueKind == JsonValueKind.Array ? el.EnumerateArray() : new[] { el };
        return items.Select(e => new ElementId(ToLong(e, name))).ToList();
    }

    public ElementId Id(string name)
    {
        if (!Has(name)) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (id).");
        return new ElementId(ToLong(Root.GetProperty(name), name));
    }

    /// <summary>Ponto em metros → XYZ interno.</summary>
    public XYZ Point(string name, double defaultZMeters = 0d)
    {
        if (!Has(name)) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (ponto [x, y] em metros).");
        return ToPoint(Root.GetProperty(name), name, defaultZMeters);
    }

    /// <summary>Ponto opcional (em metros); null se ausente.</summary>
    public XYZ? OptPoint(string name, double defaultZMeters = 0d)
        => Has(name) ? ToPoint(Root.GetProperty(name), name, defaultZMeters) : null;

    public List<XYZ> Points(string name, double defaultZMeters = 0d)
    {
        if (!Has(name)) throw new ToolException($"Parâmetro obrigatório ausente: '{name}' (lista de pontos [x, y]).");
        var v = Root.GetProperty(name);
        if (v.ValueKind != JsonValueKind.Array) throw new ToolException($"'{name}' deve ser uma lista de pontos.");
        // Each element is labeled with its index, so an error for the third entry names
        // "pontos[2]" when the parameter is "pontos".
        return v.EnumerateArray().Select((e, i) => ToPoint(e, $"{name}[{i}]", defaultZMeters)).ToList();
    }

    internal static XYZ ToPoint(JsonElement e, string name, double defaultZMeters = 0d)
    {
        double[] c;
        if (e.ValueKind == JsonValueKind.Array)
            c = e.EnumerateArray().Select(x => ToDouble(x, name)).ToArray();
        else if (e.ValueKind == JsonValueKind.Object)
        {
            // The object form needs x and y. GetProperty throws KeyNotFoundException, not
            // ToolException, when one of them is missing.
            var l = new List<double> { ToDouble(e.GetProperty("x"), name), ToDouble(e.GetProperty("y"), name) };
            if (e.TryGetProperty("z", out var z)) l.Add(ToDouble(z, name));
            c = l.ToArray();
        }
        else throw new ToolException($"'{name}' deve ser um ponto [x, y] ou [x, y, z] em metros.");
        // [1] and [1, 2, 3, 4] are rejected. With two coordinates z comes from defaultZMeters, so
        // [3, 4] with the default 0 becomes (3, 4, 0) m, about (9.843, 13.123, 0) ft.
        if (c.Length < 2 || c.Length > 3) throw new ToolException($"'{name}' deve ter 2 ou 3 coordenadas.");
        return Units.PointFromMeters(c[0], c[1], c.Length == 3 ? c[2] : defaultZMeters);
    }
}
