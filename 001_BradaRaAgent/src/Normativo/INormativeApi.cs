/*
 * Declares the server calls of the normative module: coverage, cost estimates, site context,
 * submitting and tracking analyses, cancellation, history, reports, reviewer notes, consultation,
 * correction logs, data deletion and suggestions. Most calls are scoped by a module project id or
 * by the Guid of an analysis. SubmitAsync, ConsultAsync and SuggestMappingAsync take an
 * idempotency key, so a repeated request can carry the same key.
 */
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>
/// API do modulo normativo.
/// </summary>
public interface INormativeApi
{
    /// <summary>
    /// Returns the module's coverage information.
    /// </summary>
    Task<CoverageInfo> CoverageAsync(CancellationToken ct);

    /// <summary>Estimativa do custo de uma operacao.</summary>
    Task<EstimateInfo> EstimateAsync(string operation, CancellationToken ct);

    /// <summary>
    /// Stores the site context for a module project; SubmitAsync also receives a context directly.
    /// </summary>
    Task SaveContextAsync(string moduleProjectId, SiteContext context, CancellationToken ct);

    /// <summary>Cria a analise.</summary>
    Task<RunInfo> SubmitAsync(string moduleProjectId, string idempotencyKey, ModelSnapshot snapshot,
        SiteContext context, IReadOnlyCollection<string> rules, bool explain, CancellationToken ct);

    /// <summary>Estado da analise.</summary>
    Task<RunInfo> GetRunAsync(Guid id, CancellationToken ct);

    /// <summary>Cancela uma analise no proprio modulo.</summary>
    Task<string> CancelRunAsync(Guid id, CancellationToken ct);

    /// <summary>Cancela as analises de um projeto.</summary>
    Task<int> CancelProjectAsync(string moduleProjectId, CancellationToken ct);

    /// <summary>
    /// Lists earlier analyses of a project as summaries.
    /// </summary>
    Task<List<RunSummary>> HistoryAsync(string moduleProjectId, CancellationToken ct);

    /// <summary>HTML do relatorio de uma analise.</summary>
    Task<string> ReportHtmlAsync(Guid id, CancellationToken ct);

    /// <summary>Anotacao do revisor.</summary>
    Task AddNoteAsync(Guid runId, string ruleId, AnnotationKind kind, string? justification, CancellationToken ct);

    /// <summary>
    /// Asks the module a question within a project and returns the answer.
    /// </summary>
    Task<ConsultResult> ConsultAsync(string idempotencyKey, string question, string moduleProjectId, CancellationToken ct);

    /// <summary>
    /// Records a correction, optionally tied to an analysis by runId.
    /// </summary>
    Task LogCorrectionAsync(string moduleProjectId, Guid? runId, CorrectionRecord record, CancellationToken ct);

    /// <summary>Exclusao dos dados do projeto no servidor.</summary>
    Task DeleteProjectDataAsync(string moduleProjectId, CancellationToken ct);

    /// <summary>
    /// hostApp matches INormativeHost.HostApp; each item is an unnamed (string, string, int) tuple.
    /// </summary>
    Task<MappingSuggestResult> SuggestMappingAsync(string idempotencyKey, string hostApp,
        IReadOnlyList<(string, string, int)> items, CancellationToken ct);

    /// <summary>
    /// Suggests a zone from the given sql string.
    /// </summary>
    Task<ZoneSuggestionInfo> SuggestZoneAsync(string sql, CancellationToken ct);
}
