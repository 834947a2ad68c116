/*
 * Builds the São Paulo candidate rule list with one rule per calculation family, all still in
 * preparation. It also lists the topics left out of scope, each with its reason.
 */
using System.Text.Json.Serialization;

namespace BradaRa.Normativo;

/// <summary>
/// Each call to SaoPauloCandidates builds a new list. Only "consistencia-areas" gets Alerta
/// severity. The metre-based families "recuos" and "gabarito" get precision 0.005, and the
/// fraction-based ones get 0.0001.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// Candidatos derivados das famílias de cálculo, uma regra por família. Entram
    /// em preparação até a curadoria preencher limites, dispositivos e casos.
    /// </summary>
    public static List<RuleVersionSpec> SaoPauloCandidates() => RuleFamilies.All.Select(f => new RuleVersionSpec
    {
        RuleId = "sp." + f.Id,
        Family = f.Id,
        Title = f.Title,
        Status = CurationStatus.EmPreparacao,
        Severity = f.Id == "consistencia-areas" ? Severity.Alerta : Severity.Media,
        Precision = f.Id is "recuos" or "gabarito" ? 0.005 : 0.0001,
        MeasurementCriteria = "A definir na curadoria, conforme o critério legal de medição da norma aplicável.",
    }).ToList();

    /// <summary>Disposições de outras fases e excluídas.</summary>
    public static readonly IReadOnlyList<(string Id, string Title, string Reason)> OutOfScope =
    [
        ("acessibilidade", "Acessibilidade", "Fase seguinte; depende de normas técnicas com acesso restrito e especialista."),
        ("circulacao", "Circulação e escadas", "Fase seguinte."),
        ("ventilacao-iluminacao", "Ventilação e iluminação", "Fase seguinte."),
        ("incendio", "Segurança contra incêndio", "Fase seguinte; regulamentação estadual (Corpo de Bombeiros) e especialista."),
        ("regimes-especiais", "Regimes especiais (patrimônio, ambiente, operações urbanas)", "Não avaliados automaticamente; tornam os resultados inconclusivos quando declarados."),
        ("vagas", "Vagas e estacionamento", "Não incluído nesta versão."),
    ];
}
