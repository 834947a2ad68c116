/*
 * Read helpers for CreditsApi that do not throw on an unexpected shape. Each one checks that the
 * parent is an object and that the field has the expected JSON kind, and returns its fallback
 * otherwise. Long and Caps build on NullableLong, and Date builds on Str.
 */
using System.Globalization;
using System.Text.Json;

namespace BradaRa.Agent.Account;

/// <summary>Leitura tolerante do JSON do motor de créditos: campos que faltam viram o
/// padrão do contrato (null, 0, false), e o que não é objeto não quebra o resultado.</summary>
internal static class CreditsReader
{
    /// <summary>Centavos como inteiro, ou null quando o campo não vem.</summary>
    public static long? NullableLong(JsonElement e, string name)
    {
        // A fractional value such as 12.5, a number beyond Int64, or a numeric string like "12"
        // all give null.
        return e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt64(out var n)
            ? n
            : null;
    }

    /// <summary>Centavos como inteiro; 0 quando o campo não vem.</summary>
    public static long Long(JsonElement e, string name) => NullableLong(e, name) ?? 0;

    public static string? Str(JsonElement e, string name)
    {
        return e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    public static bool Bool(JsonElement e, string name)
    {
        // Only a literal JSON true counts; a string "true" or the number 1 reads as false.
        return e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.True;
    }

    public static DateTimeOffset? Date(JsonElement e, string name)
    {
        var s = Str(e, name);
        // Text without an offset is read as local time, and unparseable text gives null.
        return s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Each limit stays nullable, so an absent limit is kept apart from a limit of 0. Ultra being
    /// on is a plain flag that defaults to false.
    /// </summary>
    public static CapSettings Caps(JsonElement e) => new(
        NullableLong(e, "leve"), NullableLong(e, "alto"), NullableLong(e, "extremo"),
        NullableLong(e, "ultra"), NullableLong(e, "confirmarAcima"),
        NullableLong(e, "ultraDiario"), Bool(e, "ultraAtivo"),
        NullableLong(e, "ultraMaximoCentavos"));

    /// <summary>Itens de um array do objeto, ou vazio quando o campo não vem ou não é array.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement e, string name)
    {
        return e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray()
            : Array.Empty<JsonElement>();
    }
}
