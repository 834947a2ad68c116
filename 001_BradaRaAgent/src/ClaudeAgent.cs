/*
 * Drives an exchange with the Messages API in two phases: callers stage content in a pending list
 * (PrepareTurnAsync, AddNote), then ExecuteAsync sends the history plus that list as one user
 * message and repeats while the model asks for tools. Each accepted reply commits the pending
 * message and the assistant blocks to the history together, and tool results become the next
 * pending content, so user and assistant messages alternate. One atomic _running flag guards both
 * phases, and every method that changes the conversation throws while it is set. Charge and
 * balance reports collected through a queue are folded into the TurnUsage returned to the caller,
 * and a 402 becomes a CreditPauseException.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Anthropic;
using BradaRa.Agent.Account;
using AnthropicModel = Anthropic.Models.Messages.Model;
using Anthropic.Exceptions;
using Anthropic.Models.Beta.Messages;
using BetaMessageParam = Anthropic.Models.Beta.Messages.BetaMessageParam;
using MessageCreateParams = Anthropic.Models.Beta.Messages.MessageCreateParams;

namespace BradaRa.Agent;

/// <summary>
/// Conversa com o Claude na Anthropic API.
///
/// • Mantém o histórico da conversa na memória.
/// • Executa as ferramentas pedidas pelo modelo e devolve os resultados, em loop, até o modelo responder em texto puro.
/// </summary>
public sealed class ClaudeAgent
{
    /// <summary>
    /// Byte caps for sending an attachment inline as base64 after an upload through the uploader
    /// has failed: 7 × 1024 × 1024 = 7,340,032 bytes for images. They are checked only on that
    /// failure path, never when no uploader is set.
    /// </summary>
    private const int InlineImageLimit = 7 * 1024 * 1024;
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes, applied to every attachment that is not an image.
    /// </summary>
    private const int InlinePdfLimit = 20 * 1024 * 1024;

    private readonly AgentOptions _options;
    private readonly IToolHost _tools;
    private readonly MessageSender _send;
    private readonly IAttachmentUploader? _uploader;
    /// <summary>
    /// Committed messages in API order. Only RunLoopAsync appends to it, and only Reset and Import
    /// replace it.
    /// </summary>
    private readonly List<BetaMessageParam> _history = new();
    /// <summary>
    /// Blocks for the next user message: notes, attachments, context and user text, or tool results
    /// from the previous loop step. It is cleared only when its message is committed to the
    /// history.
    /// </summary>
    private readonly List<BetaContentBlockParam> _pending = new();
    /// <summary>
    /// Filled through the Enqueue delegate given to each MeldatraCallScope and drained by
    /// ApplyReports. A concurrent queue lets the two sides run on different threads.
    /// </summary>
    private readonly ConcurrentQueue<MeldatraCallReport> _reports = new();
    /// <summary>
    /// Built on first use and then reused, so later changes to _tools.Definitions do not reach
    /// requests.
    /// </summary>
    private List<BetaToolUnion>? _toolParams;
    /// <summary>
    /// 0 when idle and 1 while PrepareTurnAsync or ExecuteAsync runs. It is always swapped with
    /// Interlocked and read with Volatile.
    /// </summary>
    private int _running;
    /// <summary>
    /// Counts images sent in this conversation, from both attachments and tool results.
    /// ResultContent compares it with MaxImagesPerConversation. Reset zeroes it and Import restores
    /// it.
    /// </summary>
    private int _imagesInHistory;
    private Guid? _taskId;

    public ClaudeAgent(AgentOptions options, IToolHost tools, MessageSender send, IAttachmentUploader? uploader = null)
    {
        // Works on a clone, so SetLevel and Import write Level on this copy and not on the object
        // the caller passed in.
        _options = options.Clone();
        _tools = tools;
        _send = send;
        _uploader = uploader;
    }

    /// <summary>
    /// Monta o delegado que chama a Messages API e devolve o <see cref="BetaMessage"/> do turno.
    /// </summary>
    public static MessageSender CreateSender(AnthropicClient client) =>
        (parameters, cancellationToken) => client.Beta.Messages.Create(parameters, cancellationToken);

    /// <summary>Nível de raciocínio atual (fast | standard | enhanced).</summary>
    public string Level => ReasoningLevels.Normalize(_options.Level);

    /// <summary>Troca o nível de raciocínio. A próxima mensagem já vai no novo nível.</summary>
    public void SetLevel(string level)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("O agente está em execução.");
        }
        // Normalized on write as well, so BuildParameters and the Level getter see the same
        // canonical value.
        _options.Level = ReasoningLevels.Normalize(level);
    }

    /// <summary>Quantidade de mensagens confirmadas no histórico.</summary>
    public int MessageCount => _history.Count;

    /// <summary>
    /// Quantidade de chamadas à API que a tarefa atual já fez. Zera quando a tarefa muda.
    /// </summary>
    public int TaskSteps { get; private set; }

    public Guid? TaskId
    {
        get => _taskId;
        set
        {
            // Zeroes the step count only when the id really changes: null to a Guid, a Guid to
            // null, or one Guid to another. Assigning the same Guid again keeps the count, so a
            // task spread over several turns keeps adding to TaskSteps.
            if (_taskId.HasValue != value.HasValue || (_taskId.HasValue && _taskId.Value != value.GetValueOrDefault()))
                TaskSteps = 0;
            _taskId = value;
        }
    }

    /// <summary>True quando há conteúdo pendente aguardando envio.</summary>
    public bool HasPendingTurn => _pending.Count > 0;

    /// <summary>True enquanto <see cref="PrepareTurnAsync"/>/<see cref="ExecuteAsync"/> está ocupado (o histórico não deve ser mexido).</summary>
    public bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <summary>
    /// Apaga o histórico e o conteúdo pendente.
    /// </summary>
    public void Reset()
    {
        // Only the conversation is cleared. TaskId and TaskSteps keep their values.
        if (IsRunning)
        {
            throw new InvalidOperationException("O agente está em execução.");
        }
        _history.Clear();
        _pending.Clear();
        // Zeroed here so a new conversation can send images again after hitting the limit.
        _imagesInHistory = 0;
    }

    /// <summary>
    /// Registra uma observação do sistema (resumo de memória, anotação interna do app) para a próxima mensagem.
    /// Vai como bloco de texto do próprio usuário — a API exige alternância de papéis e um turno só do sistema seria rejeitado.
    /// </summary>
    public void AddNote(string text)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("O agente está em execução.");
        }
        // The note only goes into the pending list. It reaches the model with the next
        // ExecuteAsync, ahead of any user text prepared after it.
        _pending.Add(new BetaTextBlockParam { Text = "[Observação do sistema] " + text });
    }

    /// <summary>
    /// Envia um pedido do usuário sem anexos e devolve quando o assistente termina de responder.
    /// </summary>
    public Task<TurnUsage> RunAsync(string userText, string? contextText, IAgentObserver observer, CancellationToken cancellationToken)
        => RunAsync(userText, contextText, null, observer, cancellationToken);

    /// <summary>
    /// Envia um pedido do usuário e devolve quando o assistente termina de responder.
    /// </summary>
    public async Task<TurnUsage> RunAsync(string userText, string? contextText, IReadOnlyList<Attachment>? attachments, IAgentObserver observer, CancellationToken cancellationToken)
    {
        // Each phase takes and releases the running flag on its own.
        await PrepareTurnAsync(userText, contextText, attachments, observer, cancellationToken).ConfigureAwait(true);
        return await ExecuteAsync(observer, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Prepara o turno sem chamar o modelo: anexos, contexto e texto do usuário vão para a área pendente.
    /// </summary>
    public async Task PrepareTurnAsync(string userText, string? contextText, IReadOnlyList<Attachment>? attachments, IAgentObserver observer, CancellationToken cancellationToken)
    {
        // Exchange returns the previous value. A second caller sees 1 and throws before the try,
        // so the finally below cannot clear a flag that belongs to the caller already running.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            throw new InvalidOperationException("O agente já está processando um pedido.");
        }
        try
        {
            // Order inside the message: attachments first, then context, then the user text as the
            // last block.
            if (attachments is { Count: > 0 })
            {
                // All attachment blocks are built before any are added, so a non-cancellation
                // failure on any attachment leaves _pending as it was before this call.
                _pending.AddRange(await BuildAttachmentBlocksAsync(attachments, observer, cancellationToken).ConfigureAwait(true));
            }
            if (!string.IsNullOrWhiteSpace(contextText))
            {
                _pending.Add(new BetaTextBlockParam { Text = contextText });
            }
            _pending.Add(new BetaTextBlockParam { Text = userText });
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes every block that is not a tool result, including notes from
            // AddNote and any turn prepared earlier. Tool results stay so they can still answer
            // the tool_use blocks at the end of the history.
            DropUserTextFromPending();
            throw;
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    /// <summary>
    /// Descarta o turno preparado sem executá-lo: remove do pendente tudo o que não é resultado de ferramenta.
    /// </summary>
    public void DiscardPreparedTurn()
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("O agente está em execução.");
        }
        // Tool results are kept because the last assistant message in the history may still expect
        // them.
        DropUserTextFromPending();
    }

    /// <summary>
    /// A <b>EXECUÇÃO</b> do turno inteiro, chamando ferramentas em loop até o modelo encerrar o turno com texto.
    /// </summary>
    public async Task<TurnUsage> ExecuteAsync(IAgentObserver observer, CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            throw new InvalidOperationException("O agente já está processando um pedido.");
        }
        try
        {
            // This throw is inside the try, so the finally still releases the flag.
            if (_pending.Count == 0)
            {
                throw new InvalidOperationException("Não há pedido pendente para enviar.");
            }
            // Empties reports queued outside a turn, so the usage returned counts only calls made
            // from here on.
            while (_reports.TryDequeue(out _))
            {
            }
            // An outer scope covers the whole loop, tool runs included, and carries TaskId but no
            // call id. Each API call below opens its own scope with a fresh id.
            using var scope = MeldatraCall.Begin(new MeldatraCallScope(TaskId, null, _reports.Enqueue));
            return await RunLoopAsync(observer, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Other exceptions pass through untouched, because RunLoopAsync does its own cleanup
            // for API failures.
            DropUserTextFromPending();
            throw;
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    /// <summary>
    /// O corpo JSON da próxima requisição (histórico mais o pendente, se houver).
    /// </summary>
    public JsonObject BuildNextRequestJson()
    {
        // Reads state without taking the running flag or changing anything. Without pending
        // content it previews the request for the history alone.
        var messages = _pending.Count > 0 ? MessagesWith(PendingMessage()) : new List<BetaMessageParam>(_history);
        var json = new JsonObject();
        // Each raw body value is parsed into a new JsonNode, so the caller gets a tree it can edit
        // without touching the parameters object.
        foreach (var entry in BuildParameters(messages).RawBodyData)
        {
            json[entry.Key] = JsonNode.Parse(entry.Value.GetRawText());
        }
        return json;
    }

    /// <summary>Exporta a conversa inteira — histórico, pendente, nível e contadores — para persistir entre execuções.</summary>
    public AgentSnapshot Export() => new()
    {
        Level = Level,
        TaskId = TaskId,
        TaskSteps = TaskSteps,
        ImagesInHistory = _imagesInHistory,
        History = JsonSerializer.SerializeToElement(_history),
        Pending = JsonSerializer.SerializeToElement(_pending),
    };

    /// <summary>
    /// Restaura uma conversa exportada por <see cref="Export"/>.
    /// </summary>
    public void Import(AgentSnapshot snapshot)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("O agente está em execução.");
        }
        // Only version 1 is accepted.
        if (snapshot.Version != 1)
        {
            throw new NotSupportedException($"Versão da conversa salva não suportada: {snapshot.Version}.");
        }
        // Both lists are deserialized before any field is cleared, so a snapshot that fails to
        // parse leaves the current conversation in place.
        var history = ReadList<BetaMessageParam>(snapshot.History);
        var pending = ReadList<BetaContentBlockParam>(snapshot.Pending);
        _history.Clear();
        _history.AddRange(history);
        _pending.Clear();
        _pending.AddRange(pending);
        _imagesInHistory = snapshot.ImagesInHistory;
        _options.Level = ReasoningLevels.Normalize(snapshot.Level);
        // Sets the backing field, bypassing the TaskId setter, so TaskSteps comes from the
        // snapshot instead of being zeroed.
        _taskId = snapshot.TaskId;
        TaskSteps = snapshot.TaskSteps;
    }

    /// <summary>
    /// Any value that is not an array, such as an absent or null member, gives an empty list. A
    /// null result from deserialization also gives an empty list.
    /// </summary>
    private static List<T> ReadList<T>(JsonElement element) =>
        element.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<List<T>>(element.GetRawText()) ?? new List<T>()
            : new List<T>();

    /// <summary>
    /// Copies the pending blocks, so the Clear at commit time does not empty the message that has
    /// just been stored in the history.
    /// </summary>
    private BetaMessageParam PendingMessage() => new BetaUserMessageParam
    {
        Content = new List<BetaContentBlockParam>(_pending),
    };

    /// <summary>Histórico mais a mensagem pendente.</summary>
    private List<BetaMessageParam> MessagesWith(BetaMessageParam pendingMessage) =>
        new List<BetaMessageParam>(_history) { pendingMessage };

    /// <summary>
    /// Loop de ferramentas. Ao final, <c>_history</c> já guarda o turno completo (pergunta, raciocínio,
    /// chamadas de ferramenta e respostas), para o próximo turno conversar com memória.
    /// </summary>
    private async Task<TurnUsage> RunLoopAsync(IAgentObserver observer, CancellationToken cancellationToken)
    {
        // One TurnUsage collects every API call and report of this turn.
        var usage = new TurnUsage();
        // Counts only finished tool round trips. Example: with MaxIterations = 3, three calls that
        // each end in tool_use run, and the fourth pass stops before a fourth call.
        var iteration = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When the limit is hit, the history ends with an assistant tool_use message and
            // _pending holds its tool results. A later user text prepared with PrepareTurnAsync is
            // appended after those results in the same user message.
            if (iteration >= _options.MaxIterations)
            {
                observer.OnNotice($"Limite de {_options.MaxIterations} chamadas à API atingido neste pedido. " +
                                  "Envie \"continue\" para o Arqevik prosseguir de onde parou.", true);
                usage.Incomplete = true;
                return usage;
            }

            // Rebuilt on every pass from the current pending list: user content on the first pass,
            // tool results after that.
            var pendingMessage = PendingMessage();
            var messages = MessagesWith(pendingMessage);
            BetaMessage response;
            // Each API call gets a new call id. After a failure, PaymentRequiredOf reads this
            // scope's Last report.
            var callScope = new MeldatraCallScope(TaskId, MeldatraHeaders.NewCallId(), _reports.Enqueue);
            try
            {
                using (MeldatraCall.Begin(callScope))
                {
                    response = await _send(BuildParameters(messages), cancellationToken).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                throw; // o chamador trata o cancelamento: nada do turno foi para o histórico ainda.
            }
            catch (Exception ex)
            {
                // Drains the failed call's reports so they do not stay queued.
                ApplyReports(usage);
                // A 402 leaves _pending untouched on this path, unlike the generic failure below,
                // so the staged request is still there to send again.
                var pause = PaymentRequiredOf(callScope, ex);
                if (pause is not null)
                {
                    AgentLog.Info("pausa por crédito: " + (pause.ErrorType ?? "402"));
                    throw new CreditPauseException(pause, ex);
                }
                AgentLog.Error("Falha na chamada à API do Claude", ex);
                // Drops the user content but keeps tool results, then rethrows the original
                // exception.
                DropUserTextFromPending();
                throw;
            }

            // Counts successful calls only, and keeps counting across turns while TaskId stays the
            // same.
            TaskSteps++;
            usage.TaskStep = TaskSteps;
            ApplyReports(usage);
            // The response's own token usage is added on top of any charges already applied from
            // reports.
            usage.Add(ExtractUsage(response));
            observer.OnUsage(usage);

            var stop = StopReasonOf(response);
            // A refusal commits nothing: the pending message is not added to the history, and its
            // user content is removed.
            if (stop == "refusal")
            {
                DropUserTextFromPending();
                observer.OnNotice("O Arqevik não pode atender a este pedido. Reformule o pedido ou inicie uma nova conversa.", true);
                usage.Incomplete = true;
                return usage;
            }

            // While converting, text and thinking are also passed to the observer.
            var contentParams = ConvertForEcho(response, observer, out var toolUses);
            // An empty reply commits nothing, so the history still ends where it did before this
            // call.
            if (contentParams.Count == 0)
            {
                DropUserTextFromPending();
                observer.OnNotice("O Arqevik não devolveu resposta. Tente de novo.", true);
                usage.Incomplete = true;
                return usage;
            }
            // Confirma o turno no histórico (e zera a área do pendente).

            _history.Add(pendingMessage);
            _imagesInHistory += _pending.Count(block => block.TryPickImage(out _));
            _pending.Clear();
            // The assistant message goes right after the user message it answers. Thinking blocks
            // keep their signatures so they can be sent back on later requests.
            _history.Add(new BetaAssistantMessageParam { Content = contentParams });

            // Tool blocks run only when the stop reason is tool_use or max_tokens.
            if (toolUses.Count > 0 && (stop == "tool_use" || stop == "max_tokens"))
            {
                // Com max_tokens, o input da chamada pode ter chegado truncado.
                var truncated = stop == "max_tokens";
                // When truncated is true, every call gets an error result instead of running. Each
                // tool_use still gets a result block, so the next user message answers all of
                // them.
                var toolResults = await RunToolsAsync(toolUses, truncated, observer, cancellationToken).ConfigureAwait(true);
                // The results are the whole pending content for the next pass, which sends them as
                // the next user message.
                _pending.AddRange(toolResults);
                // Picks up reports raised while the tools ran and notifies the observer only if
                // there were any.
                if (ApplyReports(usage))
                {
                    observer.OnUsage(usage);
                }
                // Cancellation here comes after the results are staged. ExecuteAsync then drops
                // only non-tool blocks, so the results survive for the next turn.
                cancellationToken.ThrowIfCancellationRequested();
                iteration++;
                continue;
            }

            // Reached with max_tokens only when the reply had no tool blocks.
            if (stop == "max_tokens")
            {
                observer.OnNotice("A resposta atingiu o limite de tokens e foi cortada. Envie \"continue\" para prosseguir.", true);
                usage.Incomplete = true;
            }
            return usage;
        }
    }

    /// <summary>
    /// O relatório de pagamento exigido (402) da chamada, vindo do escopo ou da exceção da API; null se não houver.
    /// </summary>
    private static MeldatraCallReport? PaymentRequiredOf(MeldatraCallScope callScope, Exception ex)
    {
        // A report recorded by the call's own scope is preferred to reading the exception.
        if (callScope.Last is { PaymentRequired: true } recorded)
        {
            return recorded;
        }
        if (ex is AnthropicApiException api && api.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
        {
            // A null response body is parsed as an empty string.
            var (type, message) = MeldatraHeadersHandler.ReadError(api.ResponseBody ?? string.Empty);
            // Only the 402 status, the error type and the message are filled.
            return new MeldatraCallReport(402, null, null, null, type, message);
        }
        return null;
    }

    /// <summary>Drena os relatórios que os handlers HTTP foram depositando. Retorna se havia algum.</summary>
    private bool ApplyReports(TurnUsage usage)
    {
        var any = false;
        while (_reports.TryDequeue(out var report))
        {
            any = true;
            // Only 2xx reports add charges. Example: reports (200, 12 cents) and (402, 5 cents)
            // add 12.
            if (report.Status is >= 200 and < 300)
            {
                usage.ChargedCents += report.ChargedCents.GetValueOrDefault();
            }
            if (report.TaskSpentCents is { } tarefa)
            {
                // Keeps the largest value seen, so an older report cannot lower it. Example: 140
                // then 120 keeps 140.
                usage.TaskSpentCents = Math.Max(usage.TaskSpentCents.GetValueOrDefault(), tarefa);
            }
            if (report.BalanceCents is { } saldo)
            {
                // The last balance drained wins.
                usage.BalanceCents = saldo;
            }
        }
        return any;
    }

    private async Task<List<BetaContentBlockParam>> BuildAttachmentBlocksAsync(IReadOnlyList<Attachment> attachments, IAgentObserver observer, CancellationToken cancellationToken)
    {
        var blocks = new List<BetaContentBlockParam>();
        for (var i = 0; i < attachments.Count; i++)
        {
            var attachment = attachments[i];
            // Text attachments are always inline and never uploaded.
            if (attachment.Kind == AttachmentKind.Text)            // texto vai inline
            {
                blocks.Add(new BetaTextBlockParam
                {
                    Text = $"Anexo {i + 1}: {attachment.FileName}\n<arquivo nome=\"{attachment.FileName}\">\n{attachment.Text}\n</arquivo>",
                });
                continue;
            }

            string? fileId = null;
            // With no uploader, images and documents always go inline, whatever their size.
            if (_uploader is not null)                            // Files API → file_id nos blocos
            {
                try
                {
                    fileId = await _uploader.UploadAsync(attachment, cancellationToken).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates so PrepareTurnAsync can clean up. Any other upload
                    // error is handled below.
                    throw;
                }
                catch (Exception ex)
                {
                    var inlineLimit = attachment.Kind == AttachmentKind.Pdf ? InlinePdfLimit : InlineImageLimit;
                    AgentLog.Error($"Falha ao enviar o anexo {attachment.FileName} pela Files API", ex);
                    // Example: a failed upload of a 9 MB image is above 7,340,032 bytes and
                    // throws. A 5 MB image falls through to inline base64.
                    if (attachment.Data.Length > inlineLimit)     // em inline não cabe (~7 MB imagem, 20 MB PDF) — se o upload falhou, não há como mandar: falha clara
                    {
                        throw new InvalidOperationException($"Não foi possível enviar o anexo \"{attachment.FileName}\": {ex.Message}", ex);
                    }
                    // Senão cai no inline, que aceita o arquivo (≤ 7 MB imagem, ≤ 20 MB PDF): uma falha no upload não deveria impedir.
                }
            }

            // Each label is numbered from 1 in list order, and text attachments count toward that
            // numbering.
            blocks.Add(new BetaTextBlockParam { Text = $"Anexo {i + 1}: {attachment.FileName}" });
            // Every kind other than Image is sent as a document with a PDF source.
            if (attachment.Kind == AttachmentKind.Image)
            {
                blocks.Add(fileId is null
                    ? new BetaImageBlockParam
                    {
                        Source = new BetaBase64ImageSource
                        {
                            Data = Convert.ToBase64String(attachment.Data),
                            MediaType = attachment.MediaType,
                        },
                    }
                    : new BetaImageBlockParam { Source = new BetaFileImageSource { FileID = fileId } });
                // Attachment images are counted toward the limit that ResultContent checks only
                // when their message is committed to the history.
            }
            else
            {
                blocks.Add(fileId is null
                    ? new BetaRequestDocumentBlock
                    {
                        Source = new BetaBase64PdfSource { Data = Convert.ToBase64String(attachment.Data) },
                        Title = attachment.FileName,
                    }
                    : new BetaRequestDocumentBlock { Source = new BetaFileDocumentSource { FileID = fileId }, Title = attachment.FileName });
            }
        }
        return blocks;
    }

    private async Task<List<BetaContentBlockParam>> RunToolsAsync(List<BetaToolUseBlock> toolUses, bool truncated, IAgentObserver observer, CancellationToken cancellationToken)
    {
        // Gives one result per tool_use, in the model's order, each tied back by its ID.
        var results = new List<BetaContentBlockParam>(toolUses.Count);
        foreach (var toolUse in toolUses)
        {
            ToolOutcome outcome;
            // Serialized once. The element goes to the tool host and the raw text goes to the
            // observer and the log.
            var input = JsonSerializer.SerializeToElement(toolUse.Input);
            var inputJson = input.GetRawText();
            // Once cancellation is requested, the remaining calls get error results without
            // running, so the list stays complete.
            if (cancellationToken.IsCancellationRequested)
            {
                outcome = ToolOutcome.Error("Não executado: o usuário interrompeu a execução.");
            }
            else if (truncated)
            {
                outcome = ToolOutcome.Error("Não executado: sua resposta foi cortada pelo limite de max_tokens e esta chamada pode estar incompleta. Divida o trabalho em chamadas menores.");
            }
            else
            {
                outcome = await ExecuteToolAsync(toolUse, input, inputJson, observer, cancellationToken).ConfigureAwait(true);
            }
            results.Add(new BetaToolResultBlockParam
            {
                ToolUseID = toolUse.ID,
                Content = ResultContent(outcome),
                IsError = outcome.IsError,
            });
        }
        return results;
    }

    private async Task<ToolOutcome> ExecuteToolAsync(BetaToolUseBlock toolUse, JsonElement input, string inputJson, IAgentObserver observer, CancellationToken cancellationToken)
    {
        ApprovalRequest? approval;
        try
        {
            // A null request means the tool runs without asking the user.
            approval = await _tools.GetApprovalRequestAsync(toolUse.Name, input, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return ToolOutcome.Error("Não executado: o usuário interrompeu a execução.");
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao preparar aprovação de " + toolUse.Name, ex);
            // A failure while preparing the approval becomes an error result for the model instead
            // of ending the loop.
            return ToolOutcome.Error("Não executado: falha ao preparar a confirmação do usuário (" + ex.Message + ").");
        }

        if (approval is not null)
        {
            bool approved;
            try
            {
                approved = await observer.RequestApprovalAsync(approval, cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return ToolOutcome.Error("Não executado: o usuário interrompeu a execução.");
            }
            if (!approved)
            {
                // A rejected tool reports a duration of 0 and never gets OnToolStarted.
                observer.OnToolFinished(toolUse.ID, toolUse.Name, ToolOutcome.Error("Rejeitado pelo usuário."), 0d);
                return ToolOutcome.Error("O usuário NÃO aprovou esta ação, então ela não foi executada. Não tente de novo sem perguntar; explique o que pretendia fazer.");
            }
        }

        observer.OnToolStarted(toolUse.ID, toolUse.Name, inputJson);
        var stopwatch = Stopwatch.StartNew();
        ToolOutcome outcome;
        try
        {
            // Any exception becomes an error result naming its type and message, so one failing
            // tool does not stop the others or the loop.
            outcome = await _tools.ExecuteAsync(toolUse.Name, input, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            outcome = ToolOutcome.Error("Não executado: o usuário interrompeu a execução.");
        }
        catch (Exception ex)
        {
            AgentLog.Error("Ferramenta " + toolUse.Name + " lançou exceção", ex);
            outcome = ToolOutcome.Error(ex.GetType().Name + ": " + ex.Message);
        }
        stopwatch.Stop();
        // Input and result are each cut to 2,000 characters for the log only. The model receives
        // the full result through ResultContent.
        AgentLog.Info($"tool {toolUse.Name} ({stopwatch.Elapsed.TotalSeconds:0.00}s) error={outcome.IsError} input={Shorten(inputJson, 2000)} result={Shorten(outcome.Content, 2000)}");
        observer.OnToolFinished(toolUse.ID, toolUse.Name, outcome, stopwatch.Elapsed.TotalSeconds);
        return outcome;
    }

    /// <summary>
    /// Converte o conteúdo da resposta em blocos para o histórico, na ordem do modelo, e separa as chamadas de ferramenta.
    /// Antes do último bloco de fallback só o texto é mantido.
    /// </summary>
    internal static List<BetaContentBlockParam> ConvertForEcho(BetaMessage response, IAgentObserver observer, out List<BetaToolUseBlock> toolUses)
    {
        var contentParams = new List<BetaContentBlockParam>();
        toolUses = new List<BetaToolUseBlock>();
        var content = response.Content;

        // Index of the last fallback block, or -1 when there is none. With -1, beforeFallback is
        // false for every block.
        var lastFallback = -1;
        for (var i = 0; i < content.Count; i++)
        {
            if (content[i].TryPickFallback(out _))
            {
                lastFallback = i;
            }
        }

        for (var i = 0; i < content.Count; i++)
        {
            var block = content[i];
            // Example: [thinking, tool_use, fallback, text] gives lastFallback = 2. The thinking
            // and tool_use blocks are dropped, and the text is kept. Fallback blocks are never
            // echoed.
            var beforeFallback = i < lastFallback;
            if (block.TryPickText(out var text))
            {
                // Text is kept even before a fallback. Blank text is echoed but not shown.
                contentParams.Add(new BetaTextBlockParam { Text = text.Text });
                if (!string.IsNullOrWhiteSpace(text.Text))
                {
                    observer.OnAssistantText(text.Text);
                }
            }
            else if (block.TryPickThinking(out var thinking))
            {
                if (!beforeFallback)
                {
                    contentParams.Add(new BetaThinkingBlockParam { Thinking = thinking.Thinking, Signature = thinking.Signature });
                    if (!string.IsNullOrWhiteSpace(thinking.Thinking))
                    {
                        observer.OnProgressNote(thinking.Thinking);
                    }
                }
            }
            else if (block.TryPickRedactedThinking(out var redacted))
            {
                if (!beforeFallback)
                {
                    contentParams.Add(new BetaRedactedThinkingBlockParam { Data = redacted.Data });
                }
            }
            else if (block.TryPickToolUse(out var toolUse))
            {
                if (!beforeFallback)
                {
                    // The tool_use is echoed with the same ID that RunToolsAsync puts on its
                    // result.
                    contentParams.Add(new BetaToolUseBlockParam { ID = toolUse.ID, Name = toolUse.Name, Input = toolUse.Input });
                    toolUses.Add(toolUse);
                }
            }
            else if (block.TryPickFallback(out _))
            {
                observer.OnNotice("Ajustei o processamento para continuar.", false);
            }
        }
        return contentParams;
    }

    /// <summary>
    /// The model is resolved from Level on every request, so SetLevel applies to the next call even
    /// within the same turn. The tool list is built once and cached.
    /// </summary>
    private MessageCreateParams BuildParameters(List<BetaMessageParam> messages) => new()
    {
        Model = ReasoningLevels.ModelAlias(_options.Level),
        MaxTokens = _options.MaxTokens,
        System = _options.SystemPrompt,
        Tools = _toolParams ??= BuildToolParams(),
        Messages = messages,
        Thinking = new BetaThinkingConfigAdaptive(),
        CacheControl = new BetaCacheControlEphemeral(),
    };

    /// <summary>
    /// Only properties and required are copied from each schema, and any other schema keyword is
    /// not sent. Clone detaches each value from the source document.
    /// </summary>
    private List<BetaToolUnion> BuildToolParams()
    {
        var tools = new List<BetaToolUnion>();
        foreach (var definition in _tools.Definitions)
        {
            var properties = new Dictionary<string, JsonElement>();
            if (definition.InputSchema.TryGetProperty("properties", out var schemaProperties))
            {
                foreach (var property in schemaProperties.EnumerateObject())
                {
                    properties[property.Name] = property.Value.Clone();
                }
            }
            var required = new List<string>();
            if (definition.InputSchema.TryGetProperty("required", out var schemaRequired))
            {
                foreach (var item in schemaRequired.EnumerateArray())
                {
                    required.Add(item.GetString()!);
                }
            }
            tools.Add(new BetaTool
            {
                Name = definition.Name,
                Description = definition.Description,
                InputSchema = new InputSchema { Properties = properties, Required = required },
            });
        }
        return tools;
    }

    private static string StopReasonOf(BetaMessage response) =>
        response.StopReason?.Raw() ?? string.Empty;

    /// <summary>
    /// Example: input 1,200 + cache read 30,000 + cache write 500 + output 800 gives ContextTokens
    /// = 32,500.
    /// </summary>
    private static TurnUsage ExtractUsage(BetaMessage response)
    {
        var usage = response.Usage;
        var cacheRead = usage.CacheReadInputTokens.GetValueOrDefault();
        var cacheWrite = usage.CacheCreationInputTokens.GetValueOrDefault();
        return new TurnUsage
        {
            InputTokens = usage.InputTokens,
            OutputTokens = usage.OutputTokens,
            CacheReadTokens = cacheRead,
            CacheWriteTokens = cacheWrite,
            Requests = 1,
            ServedByModel = response.Model.Raw(),
            ContextTokens = usage.InputTokens + cacheRead + cacheWrite + usage.OutputTokens,
        };
    }

    /// <summary>Remove do pendente tudo o que não é resultado de ferramenta.</summary>
    private void DropUserTextFromPending() =>
        _pending.RemoveAll(block => !block.TryPickToolResult(out _));

    /// <summary>
    /// Without images the result is the truncated text alone. Otherwise it is a block list led by
    /// that text.
    /// </summary>
    private BetaToolResultBlockParamContent ResultContent(ToolOutcome outcome)
    {
        var text = Truncate(outcome.Content);
        if (outcome.Images.Count == 0)
        {
            return text;
        }

        var blocks = new List<Block> { new BetaTextBlockParam { Text = text } };
        foreach (var image in outcome.Images)
        {
            // Checked per image. Example: limit 20 with 19 used and 3 new images sends the first
            // image and replaces the other two with notes.
            if (_imagesInHistory >= _options.MaxImagesPerConversation)
            {
                blocks.Add(new BetaTextBlockParam
                {
                    Text = $"[Imagem \"{image.Caption ?? image.FilePath ?? "sem nome"}\" não enviada: a conversa atingiu o limite de {_options.MaxImagesPerConversation} imagens. Para voltar a ver imagens, o usuário precisa iniciar uma nova conversa.]",
                });
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(image.Caption))
                {
                    blocks.Add(new BetaTextBlockParam { Text = image.Caption });
                }
                blocks.Add(new BetaImageBlockParam
                {
                    Source = new BetaBase64ImageSource
                    {
                        Data = Convert.ToBase64String(image.Data),
                        MediaType = image.MediaType,
                    },
                });
                _imagesInHistory++;
            }
        }
        return blocks;
    }

    private string Truncate(string content) =>
        ToolResultLimiter.Limit(content, _options.MaxToolResultChars);

    /// <summary>
    /// Example: a 2,500-character text becomes its first 2,000 characters plus "...".
    /// </summary>
    private static string Shorten(string text, int max) =>
        text.Length > max ? text.Substring(0, max) + "..." : text;
}
