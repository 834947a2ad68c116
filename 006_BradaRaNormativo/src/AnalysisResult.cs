/*
 * Declares what the normative engine outputs. There are enums for outcome, curation status,
 * severity, data quality, exception effect, three-state logic and annotations, plus a Finding per
 * evaluated rule and a DiagnosticItem per data gap. AnalysisResult wraps these with the engine,
 * pack, snapshot and context versions and hashes that produced them. Its Counts property counts
 * findings per outcome in a fixed order (Divergente, Inconclusivo, ErroTecnico, Conforme,
 * NaoAplicavel, ForaDaCobertura) and drops zero counts, so 2 divergent and 5 conforming findings
 * become two labelled entries joined by " · ".
 */
using BradaRa.Normativo.Domain;

namespace BradaRa.Normativo;

/// <summary>
/// Counts lists outcomes in its own order, not in this declaration order; a new member here is left
/// out of Counts until it is added there too.
/// </summary>
public enum Outcome
{
    Conforme,
    Divergente,
    NaoAplicavel,
    Inconclusivo,
    ForaDaCobertura,
    ErroTecnico,
}

public enum CurationStatus
{
    EmPreparacao,
    EmRevisao,
    Aprovada,
    Rejeitada,
    Retirada,
}

/// <summary>
/// The numeric values follow declaration order (Alerta 0 up to Alta 3), so numeric comparisons rank
/// Alerta lowest.
/// </summary>
public enum Severity
{
    Alerta,
    Baixa,
    Media,
    Alta,
}

/// <summary>Qualidade dos dados que sustentam um achado.</summary>
public enum DataQuality
{
    Estimado,
    Aproximado,
    Insuficiente,
}

/// <summary>Efeito de uma exceção aplicável: isenta a regra ou pede análise do profissional.</summary>
public enum ExceptionEffect
{
    Isenta,
    ExigeAnalise,
}

/// <summary>Valor lógico de três estados: uma condição sem dado fica desconhecida.</summary>
public enum Tri
{
    /// <summary>
    /// False is the zero value, so an uninitialized Tri reads as False, not Unknown.
    /// </summary>
    False,
    True,
    Unknown,
}

/// <summary>Anotação do profissional sobre um achado (não altera o resultado).</summary>
public enum AnnotationKind
{
    Pendente,
    Confirmado,
    Contestado,
    Observacao,
}

/// <summary>Resultado de uma regra.</summary>
public sealed class Finding
{
    public string RuleId { get; set; } = string.Empty;
    public int RuleVersion { get; set; }
    public string Family { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public Severity Severity { get; set; }
    public Outcome Outcome { get; set; }
    public DataQuality DataQuality { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? Regime { get; set; }
    public string? ParameterRowId { get; set; }
    /// <summary>
    /// Both values are nullable, so a finding can be recorded without a numeric comparison.
    /// </summary>
    public double? ObservedValue { get; set; }
    public double? RequiredValue { get; set; }
    public string Comparison { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string MeasurementCriteria { get; set; } = string.Empty;
    public string SuggestedAlternative { get; set; } = string.Empty;
    public List<string> Justification { get; set; } = [];
    public List<ProvisionRef> Basis { get; set; } = [];
    public List<string> ExceptionsConsidered { get; set; } = [];
    public List<string> ExceptionsNotEvaluated { get; set; } = [];
    public List<string> ConditionsConsidered { get; set; } = [];
    public List<string> Pending { get; set; } = [];
    public List<string> ElementIds { get; set; } = [];
    public List<Measurement> Measurements { get; set; } = [];
    public List<string> CalculationSteps { get; set; } = [];
}

/// <summary>Pendência de dados de uma ou mais famílias de regras.</summary>
public sealed class DiagnosticItem
{
    public string Code { get; set; } = string.Empty;
    public GapSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<string> Families { get; set; } = [];
    public List<string> ElementIds { get; set; } = [];
    /// <summary>
    /// A sorted dictionary with an ordinal comparer keeps keys in ordinal order whatever the
    /// insertion order, so the serialized form is stable.
    /// </summary>
    public SortedDictionary<string, string> Data { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Saída do motor: achados, diagnóstico e correções, com as versões que a produziram.</summary>
public sealed class AnalysisResult
{
    /// <summary>
    /// Filled from NormativeEngine.Version when the object is constructed, not when it is filled in
    /// later.
    /// </summary>
    public string EngineVersion { get; set; } = NormativeEngine.Version;
    public string PackCode { get; set; } = string.Empty;
    public int PackVersion { get; set; }
    public string PackHash { get; set; } = string.Empty;
    public bool PackPublished { get; set; }
    public bool Synthetic { get; set; }
    /// <summary>
    /// SnapshotHash and ContextHash identify the exact project reading and site context that were
    /// analysed.
    /// </summary>
    public string SnapshotHash { get; set; } = string.Empty;
    public string ContextHash { get; set; } = string.Empty;
    public DateTimeOffset ExecutedAt { get; set; }
    public DateTime ReferenceDate { get; set; }
    public List<string> SelectedRules { get; set; } = [];
    public List<LegalAlertRef> Alerts { get; set; } = [];
    public List<TransitionSpec> Transitions { get; set; } = [];
    public List<string> Notices { get; set; } = [];
    public List<Finding> Findings { get; set; } = [];
    public List<DiagnosticItem> Diagnostics { get; set; } = [];
    /// <summary>
    /// The proposals built by CorrectionPlanner.Plan from the diagnostics.
    /// </summary>
    public List<CorrectionProposal> Corrections { get; set; } = [];

    /// <summary>Contagem dos achados por resultado, na ordem do relatório.</summary>
    public string Counts => Findings.Count == 0 ? "Nenhuma regra avaliada." : string.Join(" · ",
        new[] { Outcome.Divergente, Outcome.Inconclusivo, Outcome.ErroTecnico, Outcome.Conforme, Outcome.NaoAplicavel, Outcome.ForaDaCobertura }
            .Select(o => (o, n: Findings.Count(f => f.Outcome == o))).Where(x => x.n > 0)
            .Select(x => $"{NormativeEngine.Describe(x.o)}: {x.n}"));
}
