/*
 * The logic behind the normative module's window for one open project (named by the host's
 * project key). OpenAsync reads the binding the host keeps in the document and the document's
 * identity (path, document id): no binding means not activated; a binding whose path or document
 * id differs from the open file means a copy or a move that the user must confirm
 * (ConfirmSameProjectAsync keeps the module project, ConfirmCopyAsync starts a new one). Settings,
 * local history and applied corrections live in NormativeProjectStore under the module project id.
 *
 * Nothing is read from the model before activation, and nothing leaves the computer without the
 * data-sharing consent of the project (DataSent lists what may go; a consent given for an older
 * list reads as Outdated and no longer counts). Diagnosis, staleness checks, name-based mapping
 * suggestions and change monitoring run only on this computer. AnalyzeAsync extracts the model
 * through the host with the saved mapping and, with a server connection, submits the snapshot and
 * the site context to INormativeApi and polls the run until it ends (cancelling it on the server
 * when the token is cancelled); without a connection (no session), it runs 006's engine here with
 * the rule candidates still in preparation, which yields measurements but no normative conclusion.
 * Finished runs go to the local history with the site context they used.
 */
using System.Text.Json;
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>Lógica do módulo Análise normativa num projeto aberto.</summary>
public sealed class NormativeModule : IDisposable
{
    /// <summary>Versão da lista <see cref="DataSent"/>; sobe sempre que a lista muda.</summary>
    public const int DataSentVersion = 2;

    /// <summary>O que pode sair do computador, só com a autorização do projeto.</summary>
    public static readonly IReadOnlyList<string> DataSent = new[]
    {
        "Na análise: os elementos lidos pelo mapeamento salvo (papel, geometria em metros, níveis e ids), " +
        "sem o arquivo do projeto.",
        "Na análise: os dados do imóvel informados na aba Imóvel e as verificações escolhidas.",
        "Na sugestão de zona: só o SQL do lote, que o servidor repassa ao mapa digital da Prefeitura (GeoSampa).",
        "Na sugestão de mapeamento com IA: só os nomes e as quantidades de layers, blocos, esquemas e níveis.",
        "Na consulta: a pergunta e, se você escolher, o enquadramento do imóvel (zona, uso, intervenção, datas), " +
        "sem endereço nem SQL.",
        "As observações de revisão e o registro das correções aplicadas.",
    };

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan ChangeDelay = TimeSpan.FromSeconds(3);
    private static readonly string[] FinalStatuses = { "concluida", "cancelada", "falhou" };

    private readonly INormativeHost _host;
    private readonly Func<INormativeApi> _api;
    private readonly NormativeProjectStore _store;
    private readonly string _projectKey;
    private readonly object _watchSync = new();

    private (string Path, string DocumentId)? _identity;
    private NormativeProjectSettings? _settings;
    private ModelSnapshot? _lastSnapshot;
    private List<DiagnosticItem> _lastItems = new();
    private IDisposable? _watch;
    private Timer? _changeTimer;
    private int _checking;
    private string? _notifiedHash;
    private bool _disposed;

    public NormativeModule(INormativeHost host, Func<INormativeApi> api, NormativeProjectStore store, string projectKey)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _projectKey = projectKey ?? throw new ArgumentNullException(nameof(projectKey));
    }

    /// <summary>Estado do módulo mudou (vínculo, ativação, autorização, monitoramento).</summary>
    public event Action? Changed;

    /// <summary>
    /// O projeto mudou desde a última análise (monitoramento): traz a nova leitura, feita só
    /// neste computador. Pode vir de outra thread.
    /// </summary>
    public event Action<ModelSnapshot>? ReanalysisAvailable;

    public BindingState State { get; private set; } = BindingState.NotActivated;

    /// <summary>Vínculo do documento com o projeto do módulo, quando há.</summary>
    public ProjectBinding? Binding { get; private set; }

    /// <summary>Configuração local; null fora do estado Ready ou antes da primeira ativação.</summary>
    public NormativeProjectSettings? Settings => State == BindingState.Ready ? _settings : null;

    public bool Enabled => State == BindingState.Ready && _settings?.Enabled == true;

    public bool Monitoring => Enabled && _settings!.Monitoring;

    public ConsentStatus DataConsentStatus => Settings switch
    {
        null => ConsentStatus.None,
        { ConsentVersion: <= 0 } => ConsentStatus.None,
        { ConsentVersion: var v } when v < DataSentVersion => ConsentStatus.Outdated,
        _ => ConsentStatus.Current,
    };

    /// <summary>Envio autorizado para a lista atual de dados.</summary>
    public bool HasDataConsent => Enabled && DataConsentStatus == ConsentStatus.Current;

    // ------------------------------------------------------------------ vínculo

    /// <summary>Lê o vínculo e a identidade do documento e decide o estado.</summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        var binding = await _host.ReadBindingAsync(_projectKey, ct).ConfigureAwait(false);
        var identity = await _host.DocumentIdentityAsync(_projectKey, ct).ConfigureAwait(false);
        _identity = (identity.Item1 ?? string.Empty, identity.Item2 ?? string.Empty);
        Binding = binding;
        if (binding is null || string.IsNullOrWhiteSpace(binding.ModuleProjectId))
        {
            Binding = null;
            SetState(BindingState.NotActivated, null);
        }
        else if (SameDocument(binding, _identity.Value))
        {
            SetState(BindingState.Ready, _store.LoadSettings(binding.ModuleProjectId));
        }
        else
        {
            SetState(BindingState.NeedsConfirmation, null);
        }
    }

    /// <summary>Ativa neste projeto: grava o vínculo no documento e a configuração local.</summary>
    public async Task ActivateAsync(CancellationToken ct = default)
    {
        var (path, documentId) = RequireIdentity();
        if (State == BindingState.NeedsConfirmation)
            throw new NormativeModuleException(ModuleProblem.NeedsConfirmation,
                "Confirme na aba Início se este arquivo é o mesmo projeto ou uma cópia.");
        var binding = Binding;
        if (binding is null)
        {
            binding = await _host.WriteBindingAsync(_projectKey, new ProjectBinding
            {
                ModuleProjectId = Guid.NewGuid().ToString("N"),
                BoundPath = path,
                DocumentId = documentId,
                BoundAt = DateTimeOffset.UtcNow,
            }, ct).ConfigureAwait(false);
        }
        Binding = binding;
        var settings = _store.LoadSettings(binding.ModuleProjectId)
                       ?? new NormativeProjectSettings { ModuleProjectId = binding.ModuleProjectId };
        settings.Enabled = true;
        _store.SaveSettings(settings);
        SetState(BindingState.Ready, settings);
    }

    /// <summary>O arquivo foi movido ou renomeado: o vínculo passa a apontar para ele.</summary>
    public async Task ConfirmSameProjectAsync(CancellationToken ct = default)
    {
        var (path, documentId) = RequireIdentity();
        var binding = RequireConflict();
        binding.BoundPath = path;
        binding.DocumentId = documentId;
        Binding = await _host.WriteBindingAsync(_projectKey, binding, ct).ConfigureAwait(false);
        SetState(BindingState.Ready, _store.LoadSettings(Binding.ModuleProjectId));
    }

    /// <summary>
    /// O arquivo é uma cópia, um novo projeto a partir de modelo ou uma variante: novo projeto do
    /// módulo, com o mapeamento e as regras do original, e os dados do imóvel por confirmar de novo.
    /// A autorização de envio não passa para a cópia.
    /// </summary>
    public async Task ConfirmCopyAsync(CancellationToken ct = default)
    {
        var (path, documentId) = RequireIdentity();
        var original = _store.LoadSettings(RequireConflict().ModuleProjectId);
        var binding = await _host.WriteBindingAsync(_projectKey, new ProjectBinding
        {
            ModuleProjectId = Guid.NewGuid().ToString("N"),
            BoundPath = path,
            DocumentId = documentId,
            BoundAt = DateTimeOffset.UtcNow,
        }, ct).ConfigureAwait(false);
        var context = original is null ? new SiteContext() : Clone(original.Context);
        context.ConfirmedByProfessional = false;
        context.ConfirmedAt = null;
        var settings = new NormativeProjectSettings
        {
            ModuleProjectId = binding.ModuleProjectId,
            Enabled = original?.Enabled == true,
            Context = context,
            Mapping = original is null ? new ExtractionMapping() : Clone(original.Mapping),
            SelectedRules = original?.SelectedRules.ToList() ?? new List<string>(),
        };
        _store.SaveSettings(settings);
        Binding = binding;
        SetState(BindingState.Ready, settings);
    }

    /// <summary>Desativa neste projeto; dados e histórico ficam. Devolve o texto para a tela.</summary>
    public async Task<string> DisableAsync(CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        var consented = HasDataConsent;
        settings.Enabled = false;
        settings.Monitoring = false;
        _store.SaveSettings(settings);
        StopWatch();
        Changed?.Invoke();

        var message = "Análise normativa desativada neste projeto: nada mais é lido, enviado ou analisado. " +
                      "Os resultados anteriores continuam no Histórico.";
        var api = consented ? _api() : null;
        if (api is null) return message;
        try
        {
            var cancelled = await api.CancelProjectAsync(settings.ModuleProjectId, ct).ConfigureAwait(false);
            return cancelled > 0 ? message + $" {cancelled} análise(s) em andamento foram canceladas." : message;
        }
        catch (Exception ex) when (ex is NormativeApiException or HttpRequestException)
        {
            AgentLog.Error("Análise normativa: cancelar análises do projeto", ex);
            return message + " Não foi possível confirmar no servidor o cancelamento de análises em andamento.";
        }
    }

    // --------------------------------------------------------------- configuração

    /// <summary>Altera e grava a configuração local do projeto.</summary>
    public void UpdateSettings(Action<NormativeProjectSettings> change)
    {
        var settings = RequireEnabled();
        change(settings);
        settings.ModuleProjectId = Binding!.ModuleProjectId;
        _store.SaveSettings(settings);
        Changed?.Invoke();
    }

    /// <summary>Autoriza o envio da lista atual de dados (<see cref="DataSent"/>).</summary>
    public void GrantDataSharing()
    {
        var settings = RequireEnabled();
        settings.ConsentVersion = DataSentVersion;
        settings.ConsentAt = DateTimeOffset.UtcNow;
        _store.SaveSettings(settings);
        Changed?.Invoke();
    }

    /// <summary>Retira a autorização: nada mais vai ao servidor.</summary>
    public void RevokeDataSharing()
    {
        var settings = RequireEnabled();
        settings.ConsentVersion = 0;
        settings.ConsentAt = null;
        _store.SaveSettings(settings);
        Changed?.Invoke();
    }

    /// <summary>
    /// Liga o monitoramento só com a confirmação do usuário; desligar limpa o estado em memória.
    /// </summary>
    public void SetMonitoring(bool enabled, bool confirmed)
    {
        var on = enabled && confirmed;
        if (on) RequireEnabled();
        if (_settings is { } settings && State == BindingState.Ready && settings.Monitoring != on)
        {
            settings.Monitoring = on;
            _store.SaveSettings(settings);
        }
        if (on) StartWatch();
        else StopWatch();
        Changed?.Invoke();
    }

    /// <summary>Análises guardadas neste computador, da mais recente para a mais antiga.</summary>
    public List<RunInfo> LocalHistory()
        => State == BindingState.Ready && Binding is not null
            ? _store.Runs(Binding.ModuleProjectId).Select(r => r.Run).ToList()
            : new List<RunInfo>();

    /// <summary>Apaga configuração, mapeamento, análises e correções guardadas neste computador.</summary>
    public void DeleteLocalData()
    {
        StopWatch();
        if (Binding is { } binding && State == BindingState.Ready) _store.Delete(binding.ModuleProjectId);
        _settings = null;
        _lastSnapshot = null;
        _lastItems = new List<DiagnosticItem>();
        Changed?.Invoke();
    }

    /// <summary>Exclui no servidor as análises, consultas e observações do projeto.</summary>
    public async Task DeleteServerDataAsync(CancellationToken ct = default)
    {
        if (Binding is null || State != BindingState.Ready)
            throw new NormativeModuleException(ModuleProblem.Disabled, "Este projeto não tem dados do módulo.");
        await Api().DeleteProjectDataAsync(Binding.ModuleProjectId, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ servidor

    /// <summary>Cobertura e atualização da base (não envia dados do projeto).</summary>
    public Task<CoverageInfo> CoverageAsync(CancellationToken ct = default) => Api().CoverageAsync(ct);

    /// <summary>Preço atual de uma operação (não envia dados do projeto).</summary>
    public Task<EstimateInfo> EstimateAsync(string operation, CancellationToken ct = default)
        => Api().EstimateAsync(operation, ct);

    /// <summary>Zona sugerida para o SQL do lote: só o SQL normalizado sai do computador.</summary>
    public Task<ZoneSuggestionInfo> SuggestZoneAsync(string sql, CancellationToken ct = default)
    {
        RequireConsent();
        var normalized = ZoneForm.NormalizeSql(sql)
            ?? throw new NormativeModuleException(ModuleProblem.InvalidOption,
                $"\"{sql}\" não está no formato SSS.QQQ.LLLL-D.");
        return Api().SuggestZoneAsync(normalized, ct);
    }

    /// <summary>
    /// Pergunta aos atos. Com <paramref name="useProject"/>, o enquadramento do imóvel (sem
    /// endereço, SQL, nome ou responsável) é guardado no projeto do módulo antes da pergunta;
    /// sem ele, a pergunta vai sem projeto.
    /// </summary>
    public async Task<ConsultResult> ConsultAsync(string question, bool useProject, CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        RequireConsent();
        if (string.IsNullOrWhiteSpace(question))
            throw new NormativeModuleException(ModuleProblem.InvalidOption, "Escreva a pergunta.");
        var api = Api();
        var projectId = string.Empty;
        if (useProject)
        {
            projectId = settings.ModuleProjectId;
            await api.SaveContextAsync(projectId, Framing(settings.Context), ct).ConfigureAwait(false);
        }
        return await api.ConsultAsync(Guid.NewGuid().ToString("N"), question.Trim(), projectId, ct).ConfigureAwait(false);
    }

    // --------------------------------------------------------------- mapeamento

    /// <summary>Opções reais do projeto para o mapeamento (lidas no host, nada é enviado).</summary>
    public Task<MappingCandidates> CandidatesAsync(CancellationToken ct = default)
    {
        RequireEnabled();
        return _host.ListCandidatesAsync(_projectKey, ct);
    }

    /// <summary>
    /// Sugestões de mapeamento. Sem IA, pelo nome, neste computador; com IA, os nomes e as
    /// quantidades vão ao servidor (com autorização) e só voltam escolhas que existem no projeto.
    /// </summary>
    public async Task<MappingSuggestResult> SuggestMappingAsync(MappingCandidates candidates, bool useAi,
        CancellationToken ct = default)
    {
        RequireEnabled();
        if (!useAi) return MappingByName.Suggest(candidates);

        RequireConsent();
        var items = candidates.Options
            .SelectMany(o => o.Value.Select(v => (o.Key, v.Label, v.Count)))
            .ToList();
        var result = await Api().SuggestMappingAsync(Guid.NewGuid().ToString("N"), _host.HostApp, items, ct)
            .ConfigureAwait(false);
        var real = result.Suggestions.Where(s => candidates.Options.TryGetValue(s.Kind, out var options)
            && options.Any(o => string.Equals(o.Label, s.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        result.Discarded += result.Suggestions.Count - real.Count;
        result.Suggestions = real;
        return result;
    }

    // ------------------------------------------------------------ diagnóstico

    /// <summary>Lê o projeto pelo mapeamento salvo e confere o que falta para as famílias.</summary>
    public async Task<(ModelSnapshot Snapshot, List<DiagnosticItem> Items)> DiagnoseAsync(
        IEnumerable<string> families, CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        var snapshot = await ExtractAsync(settings, ct).ConfigureAwait(false);
        var items = NormativeDiagnostics.Run(snapshot, settings.Context, families);
        _lastSnapshot = snapshot;
        _lastItems = items;
        return (snapshot, items);
    }

    /// <summary>
    /// Aplica uma correção aprovada: confere antes se o documento e o modelo são os da análise
    /// (ou do diagnóstico), aplica no host, registra, e refaz o diagnóstico das famílias afetadas.
    /// </summary>
    public async Task<(AppliedCorrection Record, List<DiagnosticItem> Refreshed)> ApplyCorrectionAsync(
        CorrectionProposal proposal, string option, Guid? runId, CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        option ??= string.Empty;
        if (proposal.Options.Count > 0 && !proposal.Options.Contains(option, StringComparer.Ordinal))
            throw new NormativeModuleException(ModuleProblem.InvalidOption, "Escolha uma das opções da correção.");
        await EnsureSameDocumentAsync(ct).ConfigureAwait(false);

        // Vale a leitura da análise ou a última leitura deste módulo (diagnóstico ou correção anterior).
        var stored = runId is { } id ? _store.FindRun(settings.ModuleProjectId, id) : null;
        var expected = new[] { stored?.Run.Result?.SnapshotHash, _lastSnapshot?.ContentHash }
            .Where(h => !string.IsNullOrEmpty(h))
            .ToList();
        var before = await ExtractAsync(settings, ct).ConfigureAwait(false);
        if (expected.Count > 0 && !expected.Contains(before.ContentHash, StringComparer.Ordinal))
            throw new NormativeModuleException(ModuleProblem.ProjectChanged,
                "O projeto mudou desde " + (stored is null ? "o diagnóstico" : "a análise") +
                ": prepare o diagnóstico de novo antes de aplicar a correção.");

        var families = (stored?.Run.Result?.Diagnostics ?? _lastItems)
            .Where(i => i.ElementIds.Intersect(proposal.ElementIds).Any())
            .SelectMany(i => i.Families)
            .Distinct()
            .ToList();
        if (families.Count == 0) families = RuleFamilies.All.Select(f => f.Id).ToList();

        var outcome = await _host.ApplyCorrectionAsync(_projectKey, proposal, option, ct).ConfigureAwait(false);
        if (!outcome.Applied)
            throw new NormativeModuleException(ModuleProblem.InvalidOption,
                outcome.Message.Length > 0 ? outcome.Message : "A correção não foi aplicada.");

        var record = new AppliedCorrection
        {
            AppliedAt = DateTimeOffset.UtcNow,
            Kind = proposal.Kind,
            Title = proposal.Title,
            ElementIds = proposal.ElementIds.ToList(),
            Option = option,
            Before = outcome.Before.Length > 0 ? outcome.Before : proposal.Before,
            After = outcome.After.Length > 0 ? outcome.After : proposal.After.Replace("(opção escolhida)", option),
            Message = outcome.Message,
            RunId = runId,
        };
        _store.AddCorrection(settings.ModuleProjectId, record);
        await LogCorrectionAsync(settings, record, ct).ConfigureAwait(false);

        var after = await ExtractAsync(settings, ct).ConfigureAwait(false);
        var refreshed = NormativeDiagnostics.Run(after, settings.Context, families);
        _lastSnapshot = after;
        _lastItems = refreshed;
        return (record, refreshed);
    }

    private async Task LogCorrectionAsync(NormativeProjectSettings settings, AppliedCorrection record, CancellationToken ct)
    {
        var api = HasDataConsent ? _api() : null;
        if (api is null) return;
        try
        {
            await api.LogCorrectionAsync(settings.ModuleProjectId, record.RunId, new CorrectionRecord
            {
                RuleId = record.Kind.ToString(),
                Option = record.Option,
                Before = record.Before,
                After = record.After,
                Applied = true,
                At = record.AppliedAt,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NormativeApiException or HttpRequestException)
        {
            // A correção já está no modelo e no registro local; o registro no servidor é melhor esforço.
            AgentLog.Error("Análise normativa: registro da correção no servidor", ex);
        }
    }

    // ------------------------------------------------------------------ análise

    /// <summary>
    /// Lê o projeto e analisa: no servidor (com autorização), acompanhando o progresso até o fim;
    /// sem sessão, neste computador com as regras em preparação. Cancelar o token cancela a
    /// análise no servidor e devolve o estado final ("cancelada").
    /// </summary>
    public async Task<RunInfo> AnalyzeAsync(IReadOnlyCollection<string> rules, bool explain, IProgress<RunInfo>? progress,
        CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        await EnsureSameDocumentAsync(ct).ConfigureAwait(false);
        var api = _api();
        if (api is not null) RequireConsent();
        var snapshot = await ExtractAsync(settings, ct).ConfigureAwait(false);
        var context = Clone(settings.Context);
        var selected = (rules ?? Array.Empty<string>()).Distinct().ToList();

        RunInfo run;
        if (api is null)
        {
            run = RunLocally(snapshot, context, selected, explain);
            progress?.Report(run);
        }
        else
        {
            run = await api.SubmitAsync(settings.ModuleProjectId, Guid.NewGuid().ToString("N"), snapshot, context,
                selected, explain, ct).ConfigureAwait(false);
            progress?.Report(run);
            try
            {
                while (!IsFinal(run.Status))
                {
                    await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                    run = await api.GetRunAsync(run.Id, ct).ConfigureAwait(false);
                    progress?.Report(run);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                run = await CancelOnServerAsync(api, run).ConfigureAwait(false);
                progress?.Report(run);
            }
        }

        if (run.CreatedAt == default) run.CreatedAt = DateTimeOffset.UtcNow;
        if (run.HostApp.Length == 0) run.HostApp = _host.HostApp;
        _store.SaveRun(settings.ModuleProjectId, new StoredRun { Run = run, Context = context, Local = api is null });
        _notifiedHash = null;
        Changed?.Invoke();
        return run;
    }

    private static async Task<RunInfo> CancelOnServerAsync(INormativeApi api, RunInfo run)
    {
        var message = await api.CancelRunAsync(run.Id, CancellationToken.None).ConfigureAwait(false);
        RunInfo final;
        try
        {
            final = await api.GetRunAsync(run.Id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (NormativeApiException ex)
        {
            AgentLog.Error("Análise normativa: estado após cancelar", ex);
            final = run;
        }
        if (!IsFinal(final.Status) || final.Status == "cancelada")
        {
            final.Status = "cancelada";
            if (final.Message.Length == 0) final.Message = message.Length > 0 ? message : "Análise cancelada a pedido.";
        }
        return final;
    }

    /// <summary>Motor local com os candidatos do catálogo (em preparação): medições, sem conclusão.</summary>
    private RunInfo RunLocally(ModelSnapshot snapshot, SiteContext context, List<string> rules, bool explain)
    {
        var pack = new RulePack { Version = 0, Published = false, Rules = Catalog.SaoPauloCandidates() };
        pack.ContentHash = pack.ComputeHash();
        var env = new AnalysisEnvironment { AnalysisDate = DateTime.Today, Production = true };
        var now = DateTimeOffset.UtcNow;
        var result = NormativeEngine.Run(pack, snapshot, context, env, rules.Count == 0 ? null : rules, now);
        result.Notices.Insert(0, "Calculada neste computador, sem sessão na conta: as regras ainda estão em preparação " +
                                 "e os valores medidos são apenas informativos. Nada foi enviado.");
        if (explain) result.Notices.Add("As explicações precisam do servidor e não foram geradas.");
        return new RunInfo
        {
            Id = Guid.NewGuid(),
            Status = "concluida",
            Stage = "Concluída neste computador",
            Progress = 100,
            CreatedAt = now,
            HostApp = _host.HostApp,
            PackVersion = pack.Version,
            Message = "Análise local: nenhuma conclusão normativa.",
            Result = result,
        };
    }

    /// <summary>O projeto (leitura atual) ou os dados do imóvel mudaram desde a análise?</summary>
    public async Task<bool> IsStaleAsync(RunInfo run, CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        if (run.Result is null) return true;
        var snapshot = await ExtractAsync(settings, ct).ConfigureAwait(false);
        return !string.Equals(snapshot.ContentHash, run.Result.SnapshotHash, StringComparison.Ordinal)
               || !string.Equals(settings.Context.ComputeHash(), run.Result.ContextHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Observação do revisor numa regra; o resultado não muda. Fica no histórico local e, com
    /// autorização, também no servidor (análises feitas lá).
    /// </summary>
    public async Task AddNoteAsync(Guid runId, string ruleId, AnnotationKind kind, string? justification,
        CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        var stored = _store.FindRun(settings.ModuleProjectId, runId)
            ?? throw new NormativeModuleException(ModuleProblem.InvalidOption, "Análise não encontrada neste computador.");
        var api = !stored.Local && HasDataConsent ? _api() : null;
        if (api is not null)
            await api.AddNoteAsync(runId, ruleId, kind, justification, ct).ConfigureAwait(false);
        stored.Run.Notes.Add(new ReviewNote
        {
            RuleId = ruleId,
            Kind = kind,
            Author = Environment.UserName,
            Justification = justification ?? string.Empty,
        });
        _store.SaveRun(settings.ModuleProjectId, stored);
    }

    /// <summary>Estado atual da análise: do servidor (com autorização), senão do histórico local.</summary>
    public async Task<RunInfo> RefreshRunAsync(Guid runId, CancellationToken ct = default)
    {
        var settings = RequireEnabled();
        var stored = _store.FindRun(settings.ModuleProjectId, runId)
            ?? throw new NormativeModuleException(ModuleProblem.InvalidOption, "Análise não encontrada neste computador.");
        var api = !stored.Local && HasDataConsent ? _api() : null;
        if (api is null) return stored.Run;

        var fresh = await api.GetRunAsync(runId, ct).ConfigureAwait(false);
        foreach (var note in stored.Run.Notes.Where(n => !fresh.Notes.Any(f =>
                     f.RuleId == n.RuleId && f.Kind == n.Kind && f.Justification == n.Justification)))
            fresh.Notes.Add(note);
        if (fresh.CreatedAt == default) fresh.CreatedAt = stored.Run.CreatedAt;
        if (fresh.HostApp.Length == 0) fresh.HostApp = stored.Run.HostApp;
        fresh.Result ??= stored.Run.Result;
        stored.Run = fresh;
        _store.SaveRun(settings.ModuleProjectId, stored);
        return fresh;
    }

    /// <summary>
    /// Relatório HTML: o do servidor para análises feitas lá (com autorização); senão montado
    /// aqui pelo ReportBuilder, com o contexto do imóvel usado na análise.
    /// </summary>
    public async Task<string> ReportHtmlAsync(RunInfo run, CancellationToken ct = default)
    {
        if (run.Result is null)
            throw new NormativeModuleException(ModuleProblem.InvalidOption, "Esta análise não tem resultado para exportar.");
        var stored = Binding is { } binding && State == BindingState.Ready
            ? _store.FindRun(binding.ModuleProjectId, run.Id)
            : null;
        var api = stored is { Local: false } && HasDataConsent ? _api() : null;
        if (api is not null)
            return await api.ReportHtmlAsync(run.Id, ct).ConfigureAwait(false);

        var context = stored?.Context ?? _settings?.Context ?? new SiteContext();
        var notes = run.Notes.Select((n, i) => new FindingAnnotation
        {
            Id = i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            RuleId = n.RuleId,
            Kind = n.Kind,
            Justification = n.Justification,
            Author = n.Author,
            At = run.CreatedAt,
        });
        return ReportBuilder.Html(run.Result, context, run.HostApp, notes, run.Id.ToString("D"));
    }

    // ------------------------------------------------------------ monitoramento

    private void StartWatch()
    {
        lock (_watchSync)
        {
            if (_disposed || _watch is not null) return;
            _changeTimer ??= new Timer(_ => _ = CheckChangesAsync(), null, Timeout.Infinite, Timeout.Infinite);
            _watch = _host.WatchChanges(_projectKey, OnModelChanged);
        }
    }

    private void StopWatch()
    {
        lock (_watchSync)
        {
            _watch?.Dispose();
            _watch = null;
            _changeTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _notifiedHash = null;
        }
    }

    /// <summary>Cada mudança adia a releitura: ela acontece alguns segundos depois da última.</summary>
    private void OnModelChanged()
    {
        lock (_watchSync)
        {
            if (_watch is not null) _changeTimer?.Change(ChangeDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Relê pelo mapeamento salvo e avisa quando a leitura difere da última análise.</summary>
    private async Task CheckChangesAsync()
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            OnModelChanged();
            return;
        }
        try
        {
            if (!Monitoring || _disposed) return;
            var settings = _settings!;
            var last = LocalHistory().FirstOrDefault(r => r.Result is not null)?.Result?.SnapshotHash;
            if (last is null || settings.Mapping.IsEmpty) return;
            var snapshot = await ExtractAsync(settings, CancellationToken.None).ConfigureAwait(false);
            if (snapshot.ContentHash == last || snapshot.ContentHash == _notifiedHash || !Monitoring) return;
            _notifiedHash = snapshot.ContentHash;
            ReanalysisAvailable?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Monitoramento normativo", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    public void Dispose()
    {
        lock (_watchSync)
        {
            if (_disposed) return;
            _disposed = true;
        }
        StopWatch();
        _changeTimer?.Dispose();
        _changeTimer = null;
    }

    // ------------------------------------------------------------------ apoio

    private void SetState(BindingState state, NormativeProjectSettings? settings)
    {
        State = state;
        _settings = settings;
        if (Monitoring) StartWatch();
        else StopWatch();
        Changed?.Invoke();
    }

    private static bool SameDocument(ProjectBinding binding, (string Path, string DocumentId) identity)
    {
        if (identity.Path.Length == 0 || !SamePath(binding.BoundPath, identity.Path)) return false;
        return binding.DocumentId.Length == 0 || identity.DocumentId.Length == 0
               || string.Equals(binding.DocumentId, identity.DocumentId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SamePath(string a, string b)
    {
        static string Norm(string p)
        {
            try
            {
                return Path.GetFullPath(p.Trim()).TrimEnd('\\', '/');
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return p.Trim();
            }
        }
        return a.Length > 0 && string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Relê a identidade: documento diferente do vínculo exige confirmação antes de seguir.</summary>
    private async Task EnsureSameDocumentAsync(CancellationToken ct)
    {
        var identity = await _host.DocumentIdentityAsync(_projectKey, ct).ConfigureAwait(false);
        _identity = (identity.Item1 ?? string.Empty, identity.Item2 ?? string.Empty);
        if (Binding is { } binding && SameDocument(binding, _identity.Value)) return;
        SetState(BindingState.NeedsConfirmation, null);
        throw new NormativeModuleException(ModuleProblem.ProjectChanged,
            "Este arquivo parece ser uma cópia ou foi movido: confirme na aba Início antes de continuar.");
    }

    private (string Path, string DocumentId) RequireIdentity()
    {
        if (_identity is not { } identity)
            throw new NormativeModuleException(ModuleProblem.NeedsConfirmation,
                "A identificação do projeto ainda não foi lida: feche e abra a janela de novo.");
        if (identity.Path.Length == 0)
            throw new NormativeModuleException(ModuleProblem.NeedsConfirmation,
                "Salve o arquivo antes: a Análise normativa identifica o projeto pelo caminho do arquivo.");
        return identity;
    }

    private ProjectBinding RequireConflict()
    {
        if (State != BindingState.NeedsConfirmation || Binding is null)
            throw new NormativeModuleException(ModuleProblem.InvalidOption, "Não há cópia ou mudança de arquivo a confirmar.");
        return Binding;
    }

    private NormativeProjectSettings RequireEnabled()
    {
        if (State == BindingState.NeedsConfirmation)
            throw new NormativeModuleException(ModuleProblem.NeedsConfirmation,
                "Confirme na aba Início se este arquivo é o mesmo projeto ou uma cópia.");
        if (!Enabled)
            throw new NormativeModuleException(ModuleProblem.Disabled,
                "Ative a Análise normativa neste projeto na aba Início.");
        return _settings!;
    }

    private void RequireConsent()
    {
        if (HasDataConsent) return;
        throw new NormativeModuleException(ModuleProblem.ConsentRequired,
            DataConsentStatus == ConsentStatus.Outdated
                ? "O que é enviado mudou desde a sua autorização: autorize o envio de novo na aba Início."
                : "Autorize o envio dos dados na aba Início antes de usar o servidor.");
    }

    private INormativeApi Api()
        => _api() ?? throw new NormativeModuleException(ModuleProblem.NoConnection,
            "Entre na sua conta em Configurações > Conta para usar o servidor da Análise normativa.");

    private async Task<ModelSnapshot> ExtractAsync(NormativeProjectSettings settings, CancellationToken ct)
    {
        if (settings.Mapping.IsEmpty)
            throw new NormativeModuleException(ModuleProblem.InvalidOption,
                "Nenhuma regra de mapeamento salva: indique na aba Mapeamento o que representa cada papel.");
        var snapshot = await _host.ExtractAsync(_projectKey, settings.ModuleProjectId, settings.Mapping, ct)
            .ConfigureAwait(false);
        if (string.IsNullOrEmpty(snapshot.ContentHash)) snapshot.Seal();
        return snapshot;
    }

    private static bool IsFinal(string status) => FinalStatuses.Contains(status, StringComparer.Ordinal);

    /// <summary>Só o enquadramento: sem endereço, SQL, nome do projeto nem responsável.</summary>
    private static SiteContext Framing(SiteContext c) => new()
    {
        Jurisdiction = c.Jurisdiction,
        Zone = c.Zone,
        IntendedUse = c.IntendedUse,
        UseClassification = c.UseClassification,
        Intervention = c.Intervention,
        ProtocolDate = c.ProtocolDate,
        SpecialRegimes = c.SpecialRegimes.ToList(),
        SpecialRegimesChecked = c.SpecialRegimesChecked,
    };

    private static T Clone<T>(T value)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, NormativeJson.Compact), NormativeJson.Compact)!;
}
