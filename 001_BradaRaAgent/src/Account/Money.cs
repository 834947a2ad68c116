/*
 * Amounts in whole cents shown and typed as Brazilian reais: "R$ 1.234,50". Parse accepts what a
 * person types in a cap field ("12", "12,5", "R$ 1.234,50") and refuses anything else; a dot
 * followed by one or two digits at the end reads as someone using the dot for cents.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BradaRa.Agent.Account;

/// <summary>Valores em centavos como reais.</summary>
public static class Money
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>"R$ 12,50"; negativos levam o sinal na frente.</summary>
    public static string Format(long cents)
        => (cents < 0 ? "-" : string.Empty) + "R$ " + (Math.Abs((decimal)cents) / 100m).ToString("N2", PtBr);

    /// <summary>"R$ 1,00 a R$ 3,00", ou um valor só quando os dois são iguais.</summary>
    public static string Range(long minCents, long maxCents)
        => minCents == maxCents ? Format(minCents) : Format(minCents) + " a " + Format(maxCents);

    /// <summary>Número com separadores brasileiros e as casas pedidas, sem símbolo.</summary>
    public static string Number(decimal value, int decimals) => value.ToString("N" + decimals, PtBr);

    /// <summary>Centavos do texto em reais, ou null quando não é um valor.</summary>
    public static long? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || UsesDotForCents(text)) return null;
        var t = text.Trim();
        if (t.StartsWith("R$", StringComparison.Ordinal)) t = t[2..].Trim();
        if (!Regex.IsMatch(t, @"^(\d{1,3}(\.\d{3})+|\d+)(,\d{1,2})?$")) return null;
        return decimal.TryParse(t, NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint, PtBr, out var reais)
            ? (long)Math.Round(reais * 100m)
            : null;
    }

    /// <summary>"12.50" ou "R$ 3.5": o ponto usado como vírgula dos centavos.</summary>
    public static bool UsesDotForCents(string? text)
        => text is not null && Regex.IsMatch(text.Trim(), @"^(R\$\s*)?\d+\.\d{1,2}$");
}
