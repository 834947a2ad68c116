/*
 * The reasoning levels a person picks for the assistant: "auto" lets the credit engine choose,
 * the others ("leve", "alto", "extremo", "ultra") fix it. Each concrete level runs on a Claude
 * model; Ultra is locked until the account turns it on.
 */
namespace BradaRa.Agent;

/// <summary>Níveis de raciocínio e o modelo de cada um.</summary>
public static class ReasoningLevels
{
    public static readonly string[] All = { "auto", "leve", "alto", "extremo", "ultra" };

    /// <summary>O nível conhecido, em minúsculas; qualquer outro valor vira "auto".</summary>
    public static string Normalize(string? level)
    {
        var l = (level ?? string.Empty).Trim().ToLowerInvariant();
        return Array.IndexOf(All, l) >= 0 ? l : "auto";
    }

    /// <summary>Um nível escolhido pela pessoa, e não o automático.</summary>
    public static bool IsConcrete(string? level) => Normalize(level) != "auto";

    public static string DisplayName(string? level) => Normalize(level) switch
    {
        "leve" => "Leve",
        "alto" => "Alto",
        "extremo" => "Extremo",
        "ultra" => "Ultra 🔒",
        _ => "Auto",
    };

    /// <summary>Modelo do Claude para o nível.</summary>
    public static string ModelAlias(string? level) => Normalize(level) switch
    {
        "leve" => "claude-haiku-4-5",
        "extremo" or "ultra" => "claude-opus-4-5",
        _ => "claude-sonnet-4-5",
    };
}
