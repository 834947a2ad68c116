/*
 * Holds a fixed, ordered list of zone and public-area codes, each with a descriptive name, one of
 * four class labels and a boolean flag, and answers lookups against it. Find trims the input and
 * matches the code case-insensitively, returning the first entry, or null for blank input.
 * IsKnown, Canonical and Problem are all built on Find. Canonical returns the code spelled as
 * stored, so input like "zeu" becomes "ZEU". Problem returns null for blank or recognised input
 * and otherwise the guidance text from UnknownMessage, which quotes the trimmed input.
 */
using System.Collections.Generic;
using System.Linq;

namespace BradaRa.Normativo;

/// <summary>
/// Catálogo das zonas da LPUOS vigente e das áreas públicas, agrupadas por classe
/// (transformação, qualificação, preservação e área pública).
/// </summary>
public static class ZoneCatalog
{
    /// <summary>
    /// Each entry's class is one of these four strings, so filtering by class compares against
    /// these constants.
    /// </summary>
    public const string Transformacao = "Transformação";
    public const string Qualificacao = "Qualificação";
    public const string Preservacao = "Preservação";
    public const string AreaPublica = "Área pública";

    /// <summary>
    /// There are 43 entries: 6 in Transformação, 21 in Qualificação, 9 in Preservação and 7 in Área
    /// pública. The last constructor argument is false only for ZOE, ZEP, ZEPEC and AL. No two
    /// codes are equal ignoring case, so Find's first-match rule never hides an entry. A suffix
    /// makes a distinct code: "ZEUa" does not match "ZEU", because the whole string is compared.
    /// </summary>
    public static readonly IReadOnlyList<ZoneInfo> All =
    [
        new("ZEU", "Zona Eixo de Estruturação da Transformação Urbana", Transformacao, true),
        new("ZEUa", "Zona Eixo de Estruturação da Transformação Urbana Ambiental", Transformacao, true),
        new("ZEUP", "Zona Eixo de Estruturação da Transformação Urbana Previsto", Transformacao, true),
        new("ZEUPa", "Zona Eixo de Estruturação da Transformação Urbana Previsto Ambiental", Transformacao, true),
        new("ZEM", "Zona Eixo de Estruturação da Transformação Metropolitana", Transformacao, true),
        new("ZEMP", "Zona Eixo de Estruturação da Transformação Metropolitana Previsto", Transformacao, true),
        new("ZC", "Zona Centralidade", Qualificacao, true),
        new("ZCa", "Zona Centralidade Ambiental", Qualificacao, true),
        new("ZC-ZEIS", "Zona Centralidade lindeira à ZEIS", Qualificacao, true),
        new("ZCOR-1", "Zona Corredor 1", Qualificacao, true),
        new("ZCOR-2", "Zona Corredor 2", Qualificacao, true),
        new("ZCOR-3", "Zona Corredor 3", Qualificacao, true),
        new("ZCORa", "Zona Corredor Ambiental", Qualificacao, true),
        new("ZM", "Zona Mista", Qualificacao, true),
        new("ZMa", "Zona Mista Ambiental", Qualificacao, true),
        new("ZMIS", "Zona Mista de Interesse Social", Qualificacao, true),
        new("ZMISa", "Zona Mista de Interesse Social Ambiental", Qualificacao, true),
        new("ZEIS-1", "Zona Especial de Interesse Social 1", Qualificacao, true),
        new("ZEIS-2", "Zona Especial de Interesse Social 2", Qualificacao, true),
        new("ZEIS-3", "Zona Especial de Interesse Social 3", Qualificacao, true),
        new("ZEIS-4", "Zona Especial de Interesse Social 4", Qualificacao, true),
        new("ZEIS-5", "Zona Especial de Interesse Social 5", Qualificacao, true),
        new("ZDE-1", "Zona de Desenvolvimento Econômico 1", Qualificacao, true),
        new("ZDE-2", "Zona de Desenvolvimento Econômico 2", Qualificacao, true),
        new("ZPI-1", "Zona Predominantemente Industrial 1", Qualificacao, true),
        new("ZPI-2", "Zona Predominantemente Industrial 2", Qualificacao, true),
        new("ZOE", "Zona de Ocupação Especial", Qualificacao, false),
        new("ZPR", "Zona Predominantemente Residencial", Preservacao, true),
        new("ZER-1", "Zona Exclusivamente Residencial 1", Preservacao, true),
        new("ZER-2", "Zona Exclusivamente Residencial 2", Preservacao, true),
        new("ZERa", "Zona Exclusivamente Residencial Ambiental", Preservacao, true),
        new("ZPDS", "Zona de Preservação e Desenvolvimento Sustentável", Preservacao, true),
        new("ZPDSr", "Zona de Preservação e Desenvolvimento Sustentável da Zona Rural", Preservacao, true),
        new("ZEPAM", "Zona Especial de Proteção Ambiental", Preservacao, true),
        new("ZEP", "Zona Especial de Preservação", Preservacao, false),
        new("ZEPEC", "Zona Especial de Preservação Cultural", Preservacao, false),
        new("AVP-1", "Área verde pública sem equipamento social", AreaPublica, true),
        new("AVP-2", "Área verde pública com equipamento social", AreaPublica, true),
        new("AI", "Área institucional (Macrozona de Estruturação e Qualificação Urbana)", AreaPublica, true),
        new("AIa", "Área institucional (Macrozona de Proteção e Recuperação Ambiental)", AreaPublica, true),
        new("AC-1", "Área de clube esportivo social", AreaPublica, true),
        new("AC-2", "Área de clube de campo ou náutico", AreaPublica, true),
        new("AL", "Área livre", AreaPublica, false),
    ];

    /// <summary>
    /// Blank or whitespace input returns null before any search. Otherwise the input is trimmed but
    /// stored codes are compared as written, so " zcor-1 " finds "ZCOR-1" while a spaced variant
    /// like "ZCOR 1" finds nothing.
    /// </summary>
    public static ZoneInfo? Find(string sigla)
        => string.IsNullOrWhiteSpace(sigla) ? null : All.FirstOrDefault(z => string.Equals(z.Sigla, sigla.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shares Find's trimming and case rules, so a code accepted here always has a Canonical form.
    /// </summary>
    public static bool IsKnown(string sigla) => Find(sigla) is not null;

    /// <summary>Sigla exatamente como o catálogo a escreve.</summary>
    public static string? Canonical(string sigla) => Find(sigla)?.Sigla;

    /// <summary>Texto de orientação quando o modelador digita uma sigla que o catálogo não reconhece.</summary>
    public static string UnknownMessage(string zone)
        => $"A zona \"{zone.Trim()}\" não está na lista da LPUOS vigente (Lei 16.402/2016, art. 6º e áreas do art. 27). Escolha a sigla na lista: o Arqevik não escolhe parâmetros por aproximação.";

    /// <summary>Problema de validação de um campo digitado como zona; null quando vazio ou conhecido.</summary>
    public static string? Problem(string zone)
        => !string.IsNullOrWhiteSpace(zone) && !IsKnown(zone) ? UnknownMessage(zone) : null;
}
