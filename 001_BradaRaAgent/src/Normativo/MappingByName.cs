/*
 * Name-based mapping suggestions, computed on this computer without AI: each option the host
 * listed (area scheme, region type, line style, level, layer, block...) whose name, without
 * accents and case, contains a known word for a role becomes a suggestion for that role. The more
 * specific words are tried first, so "não computável" never reads as "computável". Nothing is
 * applied: the user accepts each suggestion.
 */
using System.Globalization;
using System.Text;
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>Sugestões de mapeamento pelo nome, sem IA e sem rede.</summary>
internal static class MappingByName
{
    /// <summary>Palavras (sem acento, minúsculas) por papel, da mais específica para a mais geral.</summary>
    private static readonly (string Word, ElementRole Role)[] Words =
    {
        ("nao computavel", ElementRole.AreaNaoComputavel),
        ("nao-computavel", ElementRole.AreaNaoComputavel),
        ("naocomputavel", ElementRole.AreaNaoComputavel),
        ("computavel", ElementRole.AreaComputavel),
        ("permeavel", ElementRole.Permeavel),
        ("projecao", ElementRole.Projecao),
        ("divisa frente", ElementRole.DivisaFrente),
        ("alinhamento", ElementRole.DivisaFrente),
        ("frente", ElementRole.DivisaFrente),
        ("lateral", ElementRole.DivisaLateral),
        ("fundos", ElementRole.DivisaFundos),
        ("fundo", ElementRole.DivisaFundos),
        ("ponto mais alto", ElementRole.PontoMaisAlto),
        ("cumeeira", ElementRole.PontoMaisAlto),
        ("terreno", ElementRole.Terreno),
        ("lote", ElementRole.Terreno),
        ("area declarada", ElementRole.AreaDeclarada),
        ("quadro de areas", ElementRole.AreaDeclarada),
    };

    public static MappingSuggestResult Suggest(MappingCandidates candidates)
    {
        var result = new MappingSuggestResult
        {
            Notice = "Sugestões pelo nome, calculadas neste computador: nada foi enviado nem cobrado.",
        };
        foreach (var (kind, options) in candidates.Options)
        {
            foreach (var (label, _) in options)
            {
                var name = Plain(label);
                var hit = Words.FirstOrDefault(w => name.Contains(w.Word, StringComparison.Ordinal));
                if (hit.Word is null)
                {
                    result.Discarded++;
                    continue;
                }
                result.Suggestions.Add(new MappingSuggestion
                {
                    Role = hit.Role,
                    Kind = kind,
                    Name = label,
                    Confidence = "media",
                    Reason = $"o nome contém \"{hit.Word}\"",
                    Source = "nome",
                });
            }
        }
        return result;
    }

    /// <summary>Minúsculas, sem acentos, com '_' e '.' como espaço.</summary>
    private static string Plain(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c is '_' or '.' ? ' ' : char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
