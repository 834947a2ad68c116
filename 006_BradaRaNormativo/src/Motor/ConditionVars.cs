/*
 * Holds text and numeric context variables and tests rule conditions against them, giving a
 * three-valued result. Text values go into one case-insensitive map and numbers into another.
 * NumericKeys decides which map Match reads for a key. Set trims text and stores blank text as
 * null, so an empty field acts like a missing one and yields Unknown. MatchAll applies Match to
 * every entry of a condition map, and With returns a changed copy without touching the original.
 */
using System.Globalization;

namespace BradaRa.Normativo.Motor;

/// <summary>
/// Interpreta a condição do regime contra as variáveis do contexto. Strings suportam <c>*</c> (qualquer valor),
/// igualdade e listas separadas por <c>|</c> (casa qualquer item). Valores numéricos aceitam
/// intervalo com <c>;</c> (por exemplo <c>&gt;=10000;&lt;=50000</c>). Uma variável não informada deixa a condição Unknown,
/// nunca fora de campo por presunção.
/// </summary>
public sealed class ConditionVars
{
    private readonly Dictionary<string, string?> _text = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double?> _numbers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only these keys are compared as numeric ranges. Any other key is matched as text, even if
    /// its value looks numeric.
    /// </summary>
    public static readonly HashSet<string> NumericKeys = new(StringComparer.OrdinalIgnoreCase) { "areaTerrenoM2", "alturaM" };

    public ConditionVars Set(string key, string? value) { _text[key] = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); return this; }
    public ConditionVars Set(string key, double? value) { _numbers[key] = value; return this; }

    /// <summary>
    /// Copies both maps into a new instance before setting, so the receiver stays unchanged. Only
    /// the text overload is offered here.
    /// </summary>
    public ConditionVars With(string key, string? value)
    {
        var copy = new ConditionVars();
        foreach (var kv in _text) { copy._text[kv.Key] = kv.Value; }
        foreach (var kv in _numbers) { copy._numbers[kv.Key] = kv.Value; }
        return copy.Set(key, value);
    }

    /// <summary>Resultado Tri da comparação de uma chave com sua condição.</summary>
    public Tri Match(string key, string expected)
    {
        expected = expected.Trim();
        if (expected == "*")
        {
            return Tri.True;
        }

        // A numeric key never falls back to the text map. If no number was set, the result is
        // Unknown even when a text value exists.
        if (NumericKeys.Contains(key))
        {
            if (!_numbers.TryGetValue(key, out var value) || value is null)
            {
                return Tri.Unknown;
            }
            return MatchRange(value.Value, expected) ? Tri.True : Tri.False;
        }

        if (!_text.TryGetValue(key, out var actual) || actual is null)
        {
            return Tri.Unknown;
        }
        // Example: expected "residencial | misto" against actual "Misto" splits into two items,
        // and the trimmed, case-insensitive compare hits the second.
        var hit = expected.Split('|').Any(e => string.Equals(e.Trim(), actual, StringComparison.OrdinalIgnoreCase));
        return hit ? Tri.True : Tri.False;
    }

    /// <summary>
    /// Returns False at the first False. Otherwise every Unknown key is collected, so the result is
    /// Unknown with all unresolved keys listed, or True when each key matched. An empty map yields
    /// True.
    /// </summary>
    public Tri MatchAll(IReadOnlyDictionary<string, string> when, out List<string> unknownKeys)
    {
        unknownKeys = [];
        var any = false;
        foreach (var (key, expected) in when)
        {
            var tri = Match(key, expected);
            if (tri == Tri.False)
            {
                return Tri.False;
            }
            if (tri == Tri.Unknown)
            {
                any = true;
                unknownKeys.Add(key);
            }
        }
        return any ? Tri.Unknown : Tri.True;
    }

    public static bool MatchRange(double value, string expression)
    {
        bool Holds(string term)
        {
            // Two-character operators are tested first so ">=" isn't read as ">". A term with no
            // operator is treated as equality.
            var op = term.StartsWith(">=") || term.StartsWith("<=") ? term[..2] : term.StartsWith(">") || term.StartsWith("<") || term.StartsWith("=") ? term[..1] : "=";
            // Example: "<=50000" gives op "<=" and number "50000". "10,5" has no operator, keeps
            // offset 0 and becomes "10.5" for invariant parsing.
            var number = term[(op == "=" && !term.StartsWith("=") ? 0 : op.Length)..].Trim().Replace(',', '.');
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold))
            {
                // An unparsable threshold makes the term fail, so the whole range is false rather
                // than an error.
                return false;
            }
            return op switch
            {
                ">=" => value >= threshold,
                "<=" => value <= threshold,
                ">" => value > threshold,
                "<" => value < threshold,
                _ => value == threshold,
            };
        }

        // Every term must hold, and an expression with no terms after splitting is never a match.
        // Example: 30000 against ">=10000;<=50000" passes both terms.
        var terms = expression.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return terms.Length > 0 && terms.All(Holds);
    }

    /// <summary>Número de chaves com condição específica (≠ <c>*</c>).</summary>
    public static int Specificity(IReadOnlyDictionary<string, string> when)
        => when.Count(kv => kv.Value.Trim() != "*");

    public static string Describe(IReadOnlyDictionary<string, string> when)
        => when.Count == 0 ? "sem condições" : string.Join("; ", when.Select(kv => $"{kv.Key} = {kv.Value}"));
}
