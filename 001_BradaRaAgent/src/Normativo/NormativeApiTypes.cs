/*
 * Plain data types that the normative module's server calls answer (INormativeApi): coverage,
 * estimates, analyses and their summaries, consultation, correction log entries and zone
 * suggestions. String and list members start empty, like the other module types.
 */
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>Regras que o módulo cobre, com o estado de cada uma.</summary>
public sealed class CoverageInfo
{
    public List<CoverageRule> Rules { get; set; } = new();
    public CoveragePack Pack { get; set; } = new();
    /// <summary>Dispositivos revisados e aprovados na base.</summary>
    public int ApprovedProvisions { get; set; }
    public DateTimeOffset? LastCollection { get; set; }
    public DateTimeOffset CheckedAt { get; set; }
    public List<CoverageExclusion> OutOfScope { get; set; } = new();
    public List<LegalAlertRef> ActiveAlerts { get; set; } = new();
    /// <summary>Documentos com mudança coletada e ainda não validada.</summary>
    public List<string> UnvalidatedChanges { get; set; } = new();
    public string Notice { get; set; } = string.Empty;
}

/// <summary>Uma regra da cobertura.</summary>
public sealed class CoverageRule
{
    public string RuleId { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>"ativa", "em-preparacao"…</summary>
    public string Status { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>Custo estimado de uma operação, em centavos.</summary>
public sealed class EstimateInfo
{
    public string Operation { get; set; } = string.Empty;
    /// <summary>Custo máximo da operação.</summary>
    public long MaxCents { get; set; }
    /// <summary>Saldo disponível da conta.</summary>
    public long AvailableCents { get; set; }
    /// <summary>A IA está disponível no plano; senão AiDenial diz por quê.</summary>
    public bool AiAvailable { get; set; }
    public string? AiDenial { get; set; }
    public string LevelNote { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>Uma análise no servidor: estado, progresso e, concluída, o resultado.</summary>
public sealed class RunInfo
{
    public Guid Id { get; set; }
    /// <summary>"na-fila", "executando", "concluida", "cancelada" ou "falhou".</summary>
    public string Status { get; set; } = string.Empty;
    public string Stage { get; set; } = string.Empty;
    /// <summary>Progresso de 0 a 100.</summary>
    public double Progress { get; set; }
    /// <summary>O resultado veio de uma análise igual já feita, sem novo consumo.</summary>
    public bool Reused { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string HostApp { get; set; } = string.Empty;
    public int PackVersion { get; set; }
    public long ChargedCents { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public AnalysisResult? Result { get; set; }
    public List<RuleExplanation> Explanations { get; set; } = new();
    public List<ReviewNote> Notes { get; set; } = new();
}

/// <summary>Explicação de uma regra pela IA, com os avisos das citações.</summary>
public sealed class RuleExplanation
{
    public string RuleId { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public List<string> Flags { get; set; } = new();
}

/// <summary>Observação do revisor sobre uma regra; não altera o resultado.</summary>
public sealed class ReviewNote
{
    public string RuleId { get; set; } = string.Empty;
    public AnnotationKind Kind { get; set; }
    public string Author { get; set; } = string.Empty;
    public string Justification { get; set; } = string.Empty;
}

/// <summary>Linha do histórico de análises de um projeto.</summary>
public sealed class RunSummary
{
    public Guid Id { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public string HostApp { get; set; } = string.Empty;
    public int PackVersion { get; set; }
    public string Counts { get; set; } = string.Empty;
}

/// <summary>Resposta de uma consulta ao módulo.</summary>
public sealed class ConsultResult
{
    public string Answer { get; set; } = string.Empty;
    public List<string> Citations { get; set; } = new();
    public long ChargedCents { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>Aderência das conclusões às fontes citadas.</summary>
    public string Adherence { get; set; } = string.Empty;
    public List<string> Flags { get; set; } = new();
    public List<ConsultSource> Sources { get; set; } = new();
    /// <summary>Resposta reaproveitada de consulta igual, sem novo consumo.</summary>
    public bool Reused { get; set; }
    public string Level { get; set; } = string.Empty;
    public string LevelReason { get; set; } = string.Empty;
    /// <summary>Data de vigência considerada.</summary>
    public DateTime ReferenceDate { get; set; }
    public int ApprovedProvisions { get; set; }
    public string Disclaimer { get; set; } = string.Empty;
}

/// <summary>Registro de uma correção aplicada ao mapeamento.</summary>
public sealed class CorrectionRecord
{
    public string RuleId { get; set; } = string.Empty;
    public string Option { get; set; } = string.Empty;
    public string Before { get; set; } = string.Empty;
    public string After { get; set; } = string.Empty;
    public bool Applied { get; set; }
    public DateTimeOffset At { get; set; }
}

/// <summary>Zona sugerida para o lote do SQL (cadastro fiscal).</summary>
public sealed class ZoneSuggestionInfo
{
    public string Sql { get; set; } = string.Empty;
    public List<string> Zones { get; set; } = new();
    public string Message { get; set; } = string.Empty;
}
