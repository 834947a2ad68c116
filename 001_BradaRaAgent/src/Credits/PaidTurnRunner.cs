/*
 * Runs one paid assistant turn from start to finish. A fresh request enters through RunAsync and a
 * paused one through ResumeAsync. Both get a task plan from the credits API, ask the user to
 * confirm through the prompts, adopt the plan on the agent and then hand off to ExecuteLoopAsync.
 * The loop calls the agent again after each credit pause, either renewing an expired task once or
 * asking the user whether to stop or continue, and it replaces the plan each time. Spending is
 * added up in the _charges tracker, which both entry points replace at their start, and the exit
 * paths close the server task through TryFinishAsync.
 */
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;

namespace BradaRa.Agent.Credits;

/// <summary>
/// Turno de Cobranca (contrato 18, doc 46. O turno e uma tarefa, decisao 6).
/// O plano passa pelo servidor antes da primeira chamada, a confirmacao acontece em tres
/// estagios (estimativa alta, Ultra, pausa) e a pausa por teto continua no mesmo turno
/// (decisao 11, a pessoa escolhe, nunca reinicia). A conversa pausada so sai daqui pelo
/// caminho da Pausa, porque a visao da interface usa a mesma conversa do chat comum.
/// </summary>
public sealed partial class PaidTurnRunner
{
    private readonly ClaudeAgent _agent;
    private readonly ICreditsApi _api;
    private readonly ICreditPrompts _prompts;
    private readonly PaidAnswerStore? _answers;    // null: um teste da Pausa nao monta a loja
    /// <summary>
    /// When null, every save and delete of the paused conversation is skipped through the
    /// null-conditional calls, and AskOnPauseAsync shows the prompt without saving anything.
    /// </summary>
    private readonly PausedConversationStore? _paused;

    // O que a API cobrou, na conversa inteira: o plano pode subir para Extremo (decisao 3) e o turno
    // segue no mesmo tetoInicialCentavos, gastos_tarefa_centavos acumula sem parar (doc 46, 2.6).
    // Comeca no total do pedido pausado, porque o gasto dele tambem so cresce.
    private ChargeTracker _charges = new(0);

    /// <summary>Intervalo antes da nova tentativa do encerramento em segundo plano (0026), ajustavel.</summary>
    public TimeSpan FinishRetryDelay { get; set; } = TimeSpan.FromSeconds(3);

    public PaidTurnRunner(ClaudeAgent agent, ICreditsApi api, ICreditPrompts prompts, PaidAnswerStore? answers,
        PausedConversationStore? paused)
    {
        _agent = agent;
        _api = api;
        _prompts = prompts;
        _answers = answers;
        _paused = paused;
    }

    /// <summary>
    /// Set only in AdoptAsync, so a later turn that is cancelled before adoption leaves the
    /// previous plan here.
    /// </summary>
    public TaskPlan? LastPlan { get; private set; }
    /// <summary>
    /// Reads the tracker of the current turn, which RunAsync starts at zero and ResumeAsync starts
    /// at the paused spend.
    /// </summary>
    public long ChargedCents { get => _charges.Total; }

    /// <summary>Um pedido novo (contrato 18, pergunta 2). Uma resposta ja recebida e reaberta sai
    /// agora, sem custo e sem consulta ao servidor, e reconsultar a ferramenta o paga de novo.</summary>
    public async Task<TurnOutcome> RunAsync(TurnRequest request, IAgentObserver observer,
        CancellationToken ct)
    {
        // A fresh tracker for a new request, so nothing from an earlier turn is counted in
        // ChargedCents.
        _charges = new ChargeTracker(0);
        // RepeatKey returns null whenever there is no answer store, so a non-null key means
        // _answers is set for the lookup below.
        string? key = RepeatKey(request);
        SavedAnswer? saved = key is null ? null : _answers!.Find(key);
        // If the user turns the saved answer down, the code falls through to a paid run with the
        // same key, so the new answer can be saved under it.
        if (saved is not null && await _prompts.UseSavedAnswerAsync(saved, ct).ConfigureAwait(true))
        {
            NoteSavedAnswer(saved);    // antes que qualquer pergunta futura veja o historico sem o trecho
            return new TurnOutcome(TurnResult.ShowedSavedAnswer, null, 0, null, saved);
        }

        // O preparo roda na thread da interface (o chamador configura o agente na thread da chamada)
        // porque WorkingDirectory espera na thread de construcao do SolidWorks: no worker daria deadlock.
        await _agent.PrepareTurnAsync(request.Question, request.Context, request.Attachments, observer,
            ct).ConfigureAwait(true);
        TaskPlan? plan;
        try
        {
            // A plan that throws or comes back null leaves the prepared turn on the agent, so both
            // paths below discard it before leaving.
            plan = await PlanNewAsync(request, ct).ConfigureAwait(true);
        }
        catch
        {
            _agent.DiscardPreparedTurn();    // falha de rede na estimativa: o tipo do pedido continua certo
            throw;
        }
        if (plan is null)
        {
            _agent.DiscardPreparedTurn();    // recusou o custo ou o saldo evaporou: o tipo do pedido continua certo
            return new TurnOutcome(TurnResult.Cancelled, null, 0, null, null);
        }
        // plan.Level can be "extremo" rather than the requested level when the user moved up from
        // the Ultra prompt in PlanNewAsync.
        _agent.SetLevel(plan.Level);         // so agora, porque SetLevel reconstroi o leque (doc 49)
        // If OnPlanned throws, AdoptAsync has already closed the task and discarded the
        // preparation, and the exception leaves RunAsync here.
        await AdoptAsync(plan, request).ConfigureAwait(true);
        // Only fresh requests pass the key, so only their answers can be saved. ResumeAsync passes
        // null.
        return await ExecuteLoopAsync(request, plan, key, observer, ct).ConfigureAwait(true);
    }

    /// <summary>Continua um pedido pausado (0018: confirmacao no retomar e escalada no mesmo turno).</summary>
    public async Task<TurnOutcome> ResumeAsync(PausedConversation paused, TurnRequest request,
        IAgentObserver observer, CancellationToken ct)
    {
        // Seeded with what the paused task already spent, so the totals reported after resuming
        // include the earlier calls.
        _charges = new ChargeTracker(paused.SpentCents);
        _agent.Import(paused.Snapshot);
        // Import comes first, so the level is set on the restored conversation.
        _agent.SetLevel(paused.Level);       // o historico de outro nivel ja foi apagado no Import
        // A pending part made only of system notes is not sent. The paused record is deleted and
        // its task closed, with no new plan requested.
        if (!HasSomethingToSend(paused.Snapshot))
        {
            // Uma observacao de Aviso nao e o que o modelo pediu: e so um registro que ficou no turno.
            // Sem nada para enviar, a volta sai da mesma forma que entrou, na Pausa, sem abrir tarefa.
            _paused?.Delete();
            await TryFinishAsync(paused.TaskId).ConfigureAwait(true);
            return new TurnOutcome(TurnResult.Cancelled, null, 0, null, null);
        }

        // Instance flag that AdoptAsync sets on failure. It is cleared here so a failure from an
        // earlier resume cannot delete this paused conversation.
        _adoptFailed = false;
        TaskPlan? plan;
        try
        {
            plan = await ContinueAsync(request, paused.TaskId, observer, ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _agent.DiscardPreparedTurn();
            // A conversa pausada se apaga so depois da tarefa adotada (0021): ate la uma falha do
            // modelo veio de fora, e o guardado continua valendo. Com a tarefa adotada, o envio nao
            // e repetido sobre um pedido pausado, porque retomar por palpite custaria de novo.
            if (_adoptFailed) _paused?.Delete();
            throw;
        }
        if (plan is null)
            return await StopAsync(paused.TaskId, null, null).ConfigureAwait(true);

        // A different task id means the server opened a new task, so the tracker is told before
        // execution resumes.
        if (plan.TaskId != paused.TaskId) _charges.NewTask();
        // A null key means a resumed turn never reaches SaveAnswer's store.
        return await ExecuteLoopAsync(request, plan, null, observer, ct).ConfigureAwait(true);
    }

    /// <summary>Sugere o proximo teto pelo que a estimativa da tarefa pede, em multiplos de 100.</summary>
    public static long EstimateMore(TaskPlan plan, long spentCents)
    {
        // Uses the rest of the estimate, but never less than the cost of one step. With a maximum
        // of 1250, spent 400 and a first step of 300, remaining is 850. With spent 1300 it becomes
        // 300.
        long remaining = Math.Max(plan.EstimateMaxCents - spentCents, plan.FirstStepCents);
        // Rounds up to the next multiple of 100: 850 becomes 949 / 100 * 100 = 900, and 300 stays
        // 300.
        return (remaining + 99) / 100 * 100;
    }

    /// <summary>Planeja um turno novo com confirmacoes em tres estagios (0019).</summary>
    private async Task<TaskPlan?> PlanNewAsync(TurnRequest request, CancellationToken ct)
    {
        // Starts at the requested level and switches to "extremo" each time the user picks that
        // option on the Ultra prompt.
        string level = request.RequestedLevel;
        while (true)
        {
            // A null plan means the user stopped at the low-balance prompt, and no task is open.
            TaskPlan? plan = await PlanOrAskAsync(request, level, null, ct).ConfigureAwait(true);
            if (plan is null) return null;
            Consent consent;
            try { consent = await AskConsentAsync(plan, ct).ConfigureAwait(true); }
            catch
            {
                // The plan opened a task on the server, so a prompt that throws still closes it
                // before rethrowing.
                await TryFinishAsync(plan.TaskId).ConfigureAwait(true);    // o plano subiu sem a decisao
                throw;
            }
            if (consent == Consent.Accepted) return plan;
            // A declined or escalated plan is never sent, so its task is closed before the next
            // plan or the return.
            await TryFinishAsync(plan.TaskId).ConfigureAwait(true);    // sem envio a tarefa nao fica aberta
            if (consent == Consent.Declined) return null;
            level = "extremo";       // a pessoa subiu o plano: uma segunda tarefa com o mesmo pedido
        }
    }

    /// <summary>
    /// Ultra confirmation replaces the ordinary cost prompt. Only ConfirmUltra tells the server,
    /// through TaskOf, which throws when the plan carries no task id.
    /// </summary>
    private async Task<Consent> AskConsentAsync(TaskPlan plan, CancellationToken ct)
    {
        if (plan.NeedsUltraConfirmation)
        {
            var choice = await _prompts.ConfirmUltraAsync(plan, ct).ConfigureAwait(true);
            if (choice == UltraChoice.UseUltra)
            {
                await _api.ConfirmUltraAsync(TaskOf(plan), ct).ConfigureAwait(true);
                return Consent.Accepted;
            }
            // Any other Ultra choice than UseExtremo counts as a decline.
            return choice == UltraChoice.UseExtremo ? Consent.UseExtremo : Consent.Declined;
        }
        // The cost prompt appears only when the plan flags NeedsConfirmation; otherwise the plan
        // is accepted without asking.
        if (plan.NeedsConfirmation && !await _prompts.ConfirmCostAsync(plan, ct).ConfigureAwait(true))
            return Consent.Declined;
        return Consent.Accepted;
    }

    /// <summary>Na continuacao, recusar reconhece o que chegou na conferencia.</summary>
    private async Task<TaskPlan?> ContinueAsync(TurnRequest request, Guid? previous, IAgentObserver observer,
        CancellationToken ct)
    {
        // Plans at the agent's current level and passes the previous task id, so the server can
        // keep the same task or open a new one.
        TaskPlan? plan = await PlanOrAskAsync(request, _agent.Level, previous, ct).ConfigureAwait(true);
        if (plan is null) return null;
        // When the server kept the same task, the user already agreed to it, and the plan is
        // adopted without a new prompt.
        if (plan.TaskId != previous)
        {
            // Tarefa nova retomada (a da pausa encerrou sem resposta, 0026): o teto pode ser o mesmo, mas
            // o turno pode ter escalado de nivel. Muda o que se paga, entao o custo volta a ser avisado.
            Consent consent;
            try { consent = await AskConsentAsync(plan, ct).ConfigureAwait(true); }
            catch (OperationCanceledException)
            {
                // A cancellation closes the new task and still propagates to the caller.
                await TryFinishAsync(plan.TaskId).ConfigureAwait(true);    // cancelada: uma tarefa por pedido
                throw;
            }
            catch (Exception ex)
            {
                // Uma novidade de segundo plano expirada ou um cancelamento do Studio no meio da
                // confirmacao: o pedido foi parado antes do envio e diz isso na tela (0026).
                AgentLog.Info("confirmação da tarefa nova falhou: " + ex.Message);
                // Account errors carry a message for the user. Any other error gets a generic
                // retry hint.
                string motive = ex is AccountException ? " " + ex.Message
                    : " Tente de novo em instantes.";
                observer.OnNotice("Não foi possível confirmar a continuação do pedido, que foi parado." + motive,
                    true);
                // Any other failure becomes a decline, so the task is closed below and null ends
                // the turn as stopped rather than throwing.
                consent = Consent.Declined;
            }
            if (consent != Consent.Accepted)
            {
                await TryFinishAsync(plan.TaskId).ConfigureAwait(true);
                return null;
            }
        }
        // Reached both for a kept task and for an accepted new one.
        await AdoptAsync(plan, request).ConfigureAwait(true);
        return plan;
    }

    /// <summary>Pede o plano ao servidor e, com saldo curto, pergunta o que fazer (contrato 17, 3.3).</summary>
    private async Task<TaskPlan?> PlanOrAskAsync(TurnRequest request, string level, Guid? previous,
        CancellationToken ct)
    {
        // Repeats only after a low-balance pause where the user chose Continue. Each pass rebuilds
        // the request from the agent's current state.
        while (true)
        {
            var planRequest = new PlanRequest { Level = level, Request = _agent.BuildNextRequestJson(),
                PreviousTask = previous, Program = request.Program, ProjectName = request.ProjectName,
                ProjectId = request.ProjectId, Question = request.Question, HasAttachments = request.Attachments.Count > 0,
                Messages = _agent.MessageCount, ProjectSummary = request.ProjectSummary };
            try
            {
                return await _api.PlanAsync(planRequest, ct).ConfigureAwait(true);
            }
            catch (AccountException ex) when (ex.Code == "saldo_insuficiente")
            {
                // No task spending is known at this point, so spent, cap and estimate are zero and
                // the balance comes from the error.
                var pause = new PauseInfo(PauseKind.NoBalance, previous, 0, 0, 0, ex.BalanceCents, ex.Message,
                    false);
                var choice = await _prompts.OnPausedAsync(pause, ct).ConfigureAwait(true);
                // Any choice other than Continue ends planning with null. Other account errors are
                // not caught and propagate.
                if (choice.Action != PauseAction.Continue) return null;    // Parar com confirmacao (0021, 3.6)
            }
        }
    }

    /// <summary>Guarda a tarefa do turno. Pedido salvo antes do modelo nunca se repete sozinho.</summary>
    private async Task AdoptAsync(TaskPlan plan, TurnRequest request)
    {
        // Set before OnPlanned runs, so the prompts observe an agent already bound to the task.
        _agent.TaskId = plan.TaskId;     // so em planejamento bem-sucedido (0017, 3.9.2)
        LastPlan = plan;
        // Receives the requested level, which can differ from plan.Level after an escalation.
        try { _prompts.OnPlanned(plan, request.RequestedLevel); }
        catch
        {
            // Falha antes do envio ao modelo (guardar o pedido sem gravacao confiavel, 0021): a tarefa
            // recem-aberta se encerra sozinha e nenhuma resposta sai do fluxo antigo. O preparo e
            // distribuido, para nao seguir com o cabecalho de uma tarefa que nao existe.
            await TryFinishAsync(plan.TaskId).ConfigureAwait(true);
            _agent.DiscardPreparedTurn();
            // Read only by ResumeAsync's failure branch.
            _adoptFailed = true;    // a conversa pausada so se apaga no ramo de falha abaixo
            throw;
        }
    }

    /// <summary>Executa e trata a pausa na mesma tarefa: escalar no mesmo turno continua no mesmo teto.</summary>
    private async Task<TurnOutcome> ExecuteLoopAsync(TurnRequest request, TaskPlan plan, string? key,
        IAgentObserver observer, CancellationToken ct)
    {
        // The watcher writes into the same tracker as the runner, so pauses and usage reports add
        // to one total.
        var watcher = new WatchingObserver(observer, _charges);
        long? balance = null;
        // Counts task expirations across the whole loop. The first is retried and the second
        // aborts.
        int expiredRetries = 0;
        while (true)
        {
            // Captured before the call because a pause replaces plan, and the closing paths need
            // the id the call ran under.
            Guid? task = plan.TaskId;
            // Clears the per-call charge and balance, so a pause report is not mixed with an
            // earlier call's numbers.
            watcher.BeginCall();
            TurnUsage usage;
            try
            {
                usage = await _agent.ExecuteAsync(watcher, ct).ConfigureAwait(true);
            }
            catch (CreditPauseException pause)
            {
                // Records the task spend from the pause report together with what the watcher saw
                // charged during this call.
                _charges.Observe(pause.Report.TaskSpentCents, watcher.Charged);
                // Prefers the balance in the pause report, then the watcher's last usage report,
                // then the balance kept from earlier calls.
                balance = pause.Report.BalanceCents ?? watcher.Balance ?? balance;
                TaskPlan? next;
                if (pause.TaskExpired)
                {
                    // Tarefa expirada no meio do turno: adota a nova e envia uma vez mais com o numero
                    // renovado (0026, 3.3). Se a nova tambem expirou, avisa e para (inadvertida 0026).
                    if (++expiredRetries > 1)
                    {
                        // Closes the task, deletes the paused record and discards the preparation
                        // before raising the expiry error.
                        await FailAsync(task).ConfigureAwait(true);
                        throw new AccountException(
                            "A tarefa expirou de novo. Envie o pedido outra vez.", false,
                            errorType: "tarefa_expirada", httpStatus: 402);
                    }
                    try
                    {
                        // The watcher is passed as observer, so the failure notice from
                        // ContinueAsync reaches the UI. ContinueAsync adopts the renewed plan
                        // itself.
                        next = await ContinueAsync(request, task, watcher, ct).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        // Sem plano novo o numero antigo ficaria aberto no servidor para sempre: a
                        // pendencia iniciadora do backend (0026, 3.6).
                        await FailAsync(task).ConfigureAwait(true);
                        // Rethrows with the original stack trace after the old task is closed.
                        ExceptionDispatchInfo.Capture(ex).Throw();
                        throw;
                    }
                }
                else
                {
                    var decision = await DecideOnPauseAsync(request, plan, pause, watcher, ct)
                        .ConfigureAwait(true);
                    // A stop decision closes the task under which the pause happened.
                    if (decision.Stop)
                        return await StopAsync(task, plan, balance).ConfigureAwait(true);
                    next = decision.Next;
                }
                if (next is null)
                    return await StopAsync(task, plan, balance).ConfigureAwait(true);
                // Switching tasks is reported to the tracker before the next call's charges
                // arrive.
                if (next.TaskId != task) _charges.NewTask();
                plan = next;
                // Calls the agent again with the new plan. The cap of the turn comes from the plan
                // itself, not from here.
                continue;
            }
            catch (Exception ex)
            {
                // Cancelado ou com falha: encerra a tarefa e a pausa deixa de justificar a volta.
                await TryFinishAsync(task).ConfigureAwait(true);
                _paused?.Delete();
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
            // Records the final task spend and charge of a successful call.
            _charges.Observe(usage.TaskSpentCents, usage.ChargedCents);
            balance = usage.BalanceCents ?? balance;
            // The task is closed before the answer is saved, so a save failure cannot leave it
            // open.
            await TryFinishAsync(task).ConfigureAwait(true);   // sem separar respostas: encerrar logo (0017)
            _paused?.Delete();               // o pedido terminou: a Pausa nao o aceita mais
            // Saves only complete answers the request asked to keep, and never turns that showed
            // images. The texts span every call of the loop, including the ones before pauses.
            if (!usage.Incomplete && request.SaveAnswer && !watcher.ProducedImages)
                SaveAnswer(request, key, _charges.Total, watcher.Texts);
            return new TurnOutcome(TurnResult.Completed, plan, _charges.Total, balance, null);
        }
    }

    /// <summary>O que a pausa decidiu: parar, ou seguir com o plano seguinte.</summary>
    private sealed record PauseDecision(bool Stop, TaskPlan? Next);

    /// <summary>
    /// Asks what to do after a pause. Raising the cap keeps the task under the new cap; continuing
    /// plans the next task from the paused one; stopping ends the turn.
    /// </summary>
    private async Task<PauseDecision> DecideOnPauseAsync(TurnRequest request, TaskPlan plan,
        CreditPauseException pause, IAgentObserver observer, CancellationToken ct)
    {
        PauseChoice choice = await AskOnPauseAsync(request, plan, pause, observer, ct).ConfigureAwait(true);
        switch (choice.Action)
        {
            case PauseAction.RaiseCap:
                long cap = await _api.RaiseCapAsync(TaskOf(plan), choice.RaiseCents, ct).ConfigureAwait(true);
                return new PauseDecision(false, plan with { CapCents = cap });
            case PauseAction.Continue:
                return new PauseDecision(false, await ContinueAsync(request, plan.TaskId, observer, ct)
                    .ConfigureAwait(true));
            default:
                return new PauseDecision(true, null);
        }
    }

    /// <summary>Os codigos que dizem que a tarefa ja nao existe no servidor.</summary>
    private static bool IsTaskGone(AccountException ex) => ex.Code is
        "tarefa_encerrada" or "tarefa_inexistente" or "tarefa_expirada";

    /// <summary>
    /// Guarda o pedido pausado e pergunta o que fazer. O Ultra so e oferecido quando o pedido ja esta
    /// no teto do Ultra e o teto nao acabou de ser erguido.
    /// </summary>
    private async Task<PauseChoice> AskOnPauseAsync(TurnRequest request, TaskPlan plan,
        CreditPauseException pause, IAgentObserver observer, CancellationToken ct, long? raisedCap = null)
    {
        long spent = pause.Report.TaskSpentCents ?? 0;
        long estimateMore = EstimateMore(plan, spent);
        // A cap raised by the caller takes precedence over the plan's cap. Both the saved record
        // and the prompt use this value. The conversation is saved before the prompt is shown,
        // with Guid.Empty when the plan has no task, which TryFinishAsync skips. A failed save
        // only raises an error notice.
        long capAtPause = raisedCap ?? plan.CapCents;

        // Mesmo guardado de pausa em andamento (0028, 3.5): o conjunto vale na volta ou nao vale.
        if (_paused is not null && !_paused.Save(new PausedConversation
        {
            Snapshot = _agent.Export(),
            TaskId = plan.TaskId ?? Guid.Empty,
            Reason = pause.Report.ErrorType ?? string.Empty,
            Question = request.Question,
            RequestedLevel = request.RequestedLevel,
            Level = _agent.Level,
            SpentCents = spent,
            CapCents = capAtPause,
            EstimateMoreCents = estimateMore,
            At = DateTimeOffset.Now,
        }))
            observer.OnNotice("Não foi possível guardar o pedido pausado neste computador. Se fechar o "
                + "programa agora, ele não poderá ser continuado depois.", true);

        // Any pause that is not a cap hit is reported as a budget overrun.
        PauseKind kind = pause.CapReached ? PauseKind.CapReached : PauseKind.NoBalance;
        bool raised = raisedCap.HasValue;
        // The caps request is made only when the cap was not just raised, the pause is a cap hit
        // and the plan is at "ultra".
        bool ultraOffer = !raised && kind == PauseKind.CapReached && plan.Level == "ultra"
            && await AtUltraMaximumAsync(plan.CapCents, ct).ConfigureAwait(true);
        var info = new PauseInfo(kind, plan.TaskId, spent, capAtPause, estimateMore, pause.Report.BalanceCents,
            pause.Message, ultraOffer, raised);
        return await _prompts.OnPausedAsync(info, ct).ConfigureAwait(true);
    }

    /// <summary>Le o teto de Ultra no mesmo GET que as caixas usam (os tetos nascem por posse, 0018 3.1).</summary>
    private async Task<bool> AtUltraMaximumAsync(long capCents, CancellationToken ct)
    {
        try
        {
            CapSettings caps = await _api.GetCapsAsync(ct).ConfigureAwait(true);
            // True only when the server reports an Ultra maximum and the cap reaches it. With a
            // cap of 5000 and a maximum of 5000, the offer is made.
            return caps.UltraMaxCents is { } ultra && capCents >= ultra;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AgentLog.Info("tetos indisponíveis na pausa: " + ex.Message);
            // Any failure other than cancellation means no Ultra offer, and the pause prompt still
            // appears.
            return false;    // sem a leitura da posse a voz segue sendo a mais honesta (200, 5.4)
        }
    }

    /// <summary>Encerra a tarefa, apaga a pausa e os bytes ainda no turno, e devolve o saldo.</summary>
    private async Task<TurnOutcome> StopAsync(Guid? task, TaskPlan? plan, long? balance)
    {
        await TryFinishAsync(task).ConfigureAwait(true);
        _paused?.Delete();
        // The agent's prepared turn is dropped, so a stopped turn leaves nothing pending to send.
        _agent.DiscardPreparedTurn();
        // Reports the tracker total, including any spend seeded from a paused conversation.
        return new TurnOutcome(TurnResult.Stopped, plan, _charges.Total, balance, null);
    }

    /// <summary>Falha do pedido: a tarefa encerra sozinha e a pausa deixa de justificar a volta.</summary>
    private async Task FailAsync(Guid? task)
    {
        // Same cleanup as StopAsync, for paths that then throw instead of returning an outcome.
        await TryFinishAsync(task).ConfigureAwait(true);
        _paused?.Delete();
        _agent.DiscardPreparedTurn();
    }

    /// <summary>
    /// Encerra a tarefa sem tocar na UI e sem derrubar o turno em caso de falha de rede: a tarefa
    /// ociosa apenas expira sozinha. O encerramento cancelado do cliente ainda cobra o limite das 100
    /// chamadas, por isso CancellationToken.None (decisoes 10 e 14).
    /// </summary>
    private async Task TryFinishAsync(Guid? task)
    {
        // Nulo ou vazio nao encerram: num projeto sem nada gravado o backend nao abre tarefa (0027).
        if (task is not { } id || id == Guid.Empty) return;
        // CancellationToken.None is used, so closing goes through even when the turn itself was
        // cancelled.
        try
        {
            // O numero segue aberto enquanto o backend analisa a ultima leitura (0026): repetir uma vez
            // depois da recusa, sem parar o feche do SolidWorks.
            await _api.FinishTaskAsync(id, CancellationToken.None).ConfigureAwait(true);
        }
        catch (AccountException ex) when (ex.Code == "chamada_em_andamento")
        {
            AgentLog.Info($"tarefa {id} com chamada em andamento: encerra de novo em instantes");
            // The retry is fired and not awaited, so the caller moves on at once. FinishLaterAsync
            // logs its own failures.
            _ = FinishLaterAsync(id);    // nova tentativa sem conviver com o feche do Studio (0026)
        }
        catch (Exception ex)
        {
            // Every other failure is only logged, and the turn continues.
            AgentLog.Info($"falha ao encerrar a tarefa {id}: {ex.Message}");
        }
    }

    /// <summary>Nova tentativa em segundo plano: o aviso de erro nao bloqueia no clique fora da caixa.</summary>
    private async Task FinishLaterAsync(Guid id)
    {
        try
        {
            // No UI work follows, so the continuation does not need the UI thread.
            await Task.Delay(FinishRetryDelay).ConfigureAwait(false);
            await _api.FinishTaskAsync(id, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AgentLog.Info($"tarefa {id} não encerrada na nova tentativa: {ex.Message}");
        }
    }

    private string? RepeatKey(TurnRequest request)
    {
        // Questions that RequestKey rejects get no key, so they are never looked up or saved.
        if (_answers is null || !RequestKey.IsWorthChecking(request.Question))
            return null;
        // Each attachment adds its binary data, or the UTF-8 bytes of its text, so the same
        // question with other attachments yields other key input.
        return RequestKey.For(request.Question, request.RequestedLevel, request.ProjectFingerprint,
            request.Attachments.Select(a => a.Data ?? Encoding.UTF8.GetBytes(a.Text ?? string.Empty)));
    }

    private void SaveAnswer(TurnRequest request, string? key, long charged, List<string> texts)
    {
        // Without a key, a store or any assistant text, nothing is saved.
        if (key is null || _answers is null || texts.Count == 0) return;
        bool madeChanges;
        // If it cannot be known whether the model was changed, the answer is not saved.
        try { madeChanges = request.MadeChanges(); }
        catch (Exception ex)
        {
            AgentLog.Info("não deu para saber se o turno alterou o modelo: " + ex.Message);
            return;
        }
        if (madeChanges) return;    // mudou o modelo: repetir o pedido nao repete o trabalho
        // Copies the texts, so later changes to the watcher's list do not alter the saved entry.
        _answers.Add(new SavedAnswer
        {
            Key = key,
            At = DateTimeOffset.Now,
            CostCents = charged,
            Question = request.Question,
            Level = request.RequestedLevel,
            Answers = new List<string>(texts),
        });
    }

    /// <summary>Avisa a conversa que uma resposta anterior saiu para o usuario (contrato 18, pergunta 2).</summary>
    private void NoteSavedAnswer(SavedAnswer saved)
    {
        try
        {
            // Joins the question and the answers into one line for the agent's note.
            string trecho = "Pergunta: " + saved.Question + " | Resposta: " + string.Join(" ", saved.Answers);
            // Line breaks become spaces, so the note stays on one line.
            trecho = trecho.Replace("\r", " ").Replace("\n", " ").Trim();
            // Beyond SavedNoteChars the text is cut to its first 499 characters plus an ellipsis:
            // 620 characters become 499 trimmed characters and "…".
            if (trecho.Length > SavedNoteChars) trecho = trecho[..499].TrimEnd() + "…";
            // Failures here are only logged, so the saved answer is still shown.
            _agent.AddNote("O usuário reabriu uma resposta salva: " + trecho);
        }
        catch (Exception ex) { AgentLog.Info("observação da resposta salva não registrada: " + ex.Message); }
    }

    /// <summary>
    /// Used only before telling the server about an Ultra confirmation.
    /// </summary>
    private static Guid TaskOf(TaskPlan plan) => plan.TaskId
        ?? throw new AccountException("O servidor não devolveu a tarefa do pedido. Tente de novo.", false);

    /// <summary>Diz se o pendente tem algo alem das observacoes do sistema, que sozinhas nao
    /// sao um pedido ao modelo.</summary>
    private static bool HasSomethingToSend(AgentSnapshot snapshot)
    {
        // Anything other than an array counts as nothing to send.
        if (snapshot.Pending.ValueKind != JsonValueKind.Array) return false;
        foreach (JsonElement block in snapshot.Pending.EnumerateArray())
        {
            // A block without a string "type" equal to "text" counts as something to send.
            if (!block.TryGetProperty("type", out JsonElement type)
                || type.ValueKind != JsonValueKind.String || type.GetString() != "text")
                return true;    // bloco que nao e texto: ha o que enviar
            string note = block.TryGetProperty("text", out JsonElement t)
                && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
            // Text that lacks the note prefix is real content. Only an array of note blocks, or an
            // empty one, returns false.
            if (!note.StartsWith(NotePrefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Text blocks that start with this prefix are system notes that HasSomethingToSend skips.
    /// </summary>
    private const string NotePrefix = "[Observação do sistema]";    // igual a UI; 500 caracteres (doc 43)
    /// <summary>
    /// Threshold for the note length in NoteSavedAnswer.
    /// </summary>
    private const int SavedNoteChars = 500;

    /// <summary>
    /// UseExtremo means the user declined Ultra but asked for a new plan at "extremo".
    /// </summary>
    private enum Consent { Accepted, Declined, UseExtremo }
    private bool _adoptFailed;

    /// <summary>Agrega o que a conta informou no turno: o resultado de sucesso traz o total gasto da tarefa.</summary>
    private sealed class WatchingObserver : IAgentObserver
    {
        private readonly IAgentObserver _inner;
        private readonly ChargeTracker _charges;
        /// <summary>
        /// Never cleared by BeginCall, so it collects the assistant text of every call in one
        /// ExecuteLoopAsync run.
        /// </summary>
        public List<string> Texts { get; } = new();

        public WatchingObserver(IAgentObserver inner, ChargeTracker charges)
        {
            _inner = inner;
            _charges = charges;
        }

        /// <summary>
        /// Stays true once any tool returns images, for the rest of the turn.
        /// </summary>
        public bool ProducedImages { get; private set; }
        public long Charged { get; private set; }
        public long? Balance { get; private set; }

        /// <summary>
        /// Resets only the per-call charge and balance and tells the tracker a call starts. Texts
        /// and ProducedImages carry over.
        /// </summary>
        public void BeginCall()   // cada chamada informa o que cabe so a ela (doc 46, 6.5 passo 4)
        {
            Charged = 0;
            Balance = null;
            _charges.BeginExecution();
        }

        public void OnAssistantText(string text)
        {
            Texts.Add(text);
            _inner.OnAssistantText(text);
        }

        public void OnUsage(TurnUsage usage)
        {
            // Replaced, not summed, so Charged holds the last usage report of the current call.
            Charged = usage.ChargedCents;
            // A report without a balance keeps the one seen earlier in this call.
            if (usage.BalanceCents is { } b) Balance = b;
            // Usage goes to the shared tracker as it arrives, before it is passed on to the inner
            // observer.
            _charges.Observe(usage.TaskSpentCents, usage.ChargedCents);
            _inner.OnUsage(usage);
        }

        public void OnProgressNote(string text) => _inner.OnProgressNote(text);

        public void OnToolStarted(string toolUseId, string toolName, string inputJson)
            => _inner.OnToolStarted(toolUseId, toolName, inputJson);

        public void OnToolFinished(string toolUseId, string toolName, ToolOutcome outcome, double seconds)
        {
            // Marks the turn so that ExecuteLoopAsync will not save its answer.
            if (outcome.Images.Count > 0) ProducedImages = true;
            _inner.OnToolFinished(toolUseId, toolName, outcome, seconds);
        }

        public void OnNotice(string text, bool isError) => _inner.OnNotice(text, isError);

        public Task<bool> RequestApprovalAsync(ApprovalRequest request, CancellationToken cancellationToken)
            => _inner.RequestApprovalAsync(request, cancellationToken);
    }
}
