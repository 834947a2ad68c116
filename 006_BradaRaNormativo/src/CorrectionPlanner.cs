/*
 * Turns data-gap diagnostics into correction proposals that are applied only once approved. Plan
 * considers only diagnostics tied to exactly one element. An unclassified area becomes a
 * ParameterValue proposal offering two classifications, and an open polyline becomes a
 * FecharPolilinha proposal. Every other code yields nothing.
 */
namespace BradaRa.Normativo;

public enum CorrectionKind
{
    ParameterValue,
    /// <summary>
    /// Closing joins the polyline's last vertex to its first.
    /// </summary>
    FecharPolilinha,
}

/// <summary>Alteração do projeto proposta a partir de uma pendência; só se aplica com aprovação.</summary>
public sealed class CorrectionProposal
{
    public CorrectionKind Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> ElementIds { get; set; } = [];
    public List<string> Options { get; set; } = [];
    public string Before { get; set; } = string.Empty;
    public string After { get; set; } = string.Empty;
    /// <summary>
    /// Carries what applying the proposal needs, such as the parameter name for ParameterValue.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Correções assistidas que as pendências da leitura admitem (uma por elemento).</summary>
public static class CorrectionPlanner
{
    public static List<CorrectionProposal> Plan(ModelSnapshot snapshot, IEnumerable<DiagnosticItem> diagnostics)
    {
        var proposals = new List<CorrectionProposal>();
        // Diagnostics with no element or with several elements are skipped, because each proposal
        // targets one element.
        foreach (var d in diagnostics.Where(d => d.ElementIds.Count == 1))
        {
            var id = d.ElementIds[0];
            // An area diagnostic without a "parametro" entry is skipped, since there would be no
            // parameter to write; it does not fall through to the polyline branch.
            if (d.Code == "area-sem-classificacao" && d.Data.TryGetValue("parametro", out var parameter))
                proposals.Add(new CorrectionProposal
                {
                    Kind = CorrectionKind.ParameterValue,
                    Title = $"Classificar a área {id}",
                    Description = d.Message + " Escolha a classificação a gravar no parâmetro.",
                    ElementIds = { id },
                    Options = { "computavel", "nao-computavel" },
                    Before = $"{parameter} sem classificação válida",
                    After = $"{parameter} = (opção escolhida)",
                    Parameters = { ["parametro"] = parameter },
                });
            else if (d.Code == "polilinha-aberta")
                proposals.Add(new CorrectionProposal
                {
                    Kind = CorrectionKind.FecharPolilinha,
                    Title = $"Fechar a polilinha {id}",
                    Description = d.Message + " A polilinha passa a ser fechada, ligando a última ponta à primeira.",
                    ElementIds = { id },
                    Before = "polilinha aberta",
                    After = "polilinha fechada",
                    Parameters = new(d.Data, StringComparer.Ordinal),
                });
        }
        // Proposals keep the input order, one per qualifying diagnostic; an empty list means
        // nothing can be corrected automatically.
        return proposals;
    }
}
