/*
 * Ties the AI calls made over HTTP to the credit engine's task. MeldatraCall.Current is an
 * AsyncLocal scope: Begin sets it for the code that follows (awaits included) and the returned
 * handle puts the previous one back. MeldatraHeadersHandler sits in the HttpClient pipeline of the
 * AI clients; it stamps the task and call ids of the current scope on each request and turns the
 * credit headers of the response into a MeldatraCallReport handed to the scope.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace BradaRa.Agent.Account;

/// <summary>
/// O que a resposta de uma chamada informou: status HTTP, gasto da tarefa, cobrado na chamada,
/// saldo e, na negativa, o código e o resumo.
/// </summary>
public sealed record MeldatraCallReport(
    int Status,
    long? TaskSpentCents,
    long? ChargedCents,
    long? BalanceCents,
    string? ErrorType,
    string? Message)
{
    /// <summary>A chamada foi recusada por crédito (402).</summary>
    public bool PaymentRequired => Status == 402;
}

/// <summary>
/// Tarefa e chamada a que os pedidos HTTP pertencem. Sem id de chamada, cada pedido ganha um
/// novo. Os relatórios vão para <c>enqueue</c> e o último fica em <see cref="Last"/>.
/// </summary>
public sealed class MeldatraCallScope
{
    private readonly Action<MeldatraCallReport>? _enqueue;

    public MeldatraCallScope(Guid? taskId, string? callId, Action<MeldatraCallReport>? enqueue)
    {
        TaskId = taskId;
        CallId = callId;
        _enqueue = enqueue;
    }

    public Guid? TaskId { get; }

    public string? CallId { get; }

    /// <summary>O relatório mais recente recebido neste escopo.</summary>
    public MeldatraCallReport? Last { get; private set; }

    internal void Record(MeldatraCallReport report)
    {
        Last = report;
        _enqueue?.Invoke(report);
    }
}

/// <summary>O escopo de cobrança em vigor no fluxo assíncrono atual.</summary>
public static class MeldatraCall
{
    private static readonly AsyncLocal<MeldatraCallScope?> CurrentScope = new();

    public static MeldatraCallScope? Current => CurrentScope.Value;

    /// <summary>Põe <paramref name="scope"/> em vigor; o Dispose devolve o anterior.</summary>
    public static IDisposable Begin(MeldatraCallScope scope)
    {
        var previous = CurrentScope.Value;
        CurrentScope.Value = scope;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly MeldatraCallScope? _previous;
        private bool _done;

        public Restore(MeldatraCallScope? previous) => _previous = previous;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            CurrentScope.Value = _previous;
        }
    }
}

/// <summary>
/// Handler HTTP dos clientes de IA: envia <see cref="MeldatraHeaders.Task"/> e
/// <see cref="MeldatraHeaders.Call"/> do escopo atual e lê os cabeçalhos de crédito da resposta.
/// </summary>
public sealed class MeldatraHeadersHandler : DelegatingHandler
{
    public MeldatraHeadersHandler()
    {
    }

    public MeldatraHeadersHandler(HttpMessageHandler inner) : base(inner)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var scope = MeldatraCall.Current;
        if (scope is not null)
        {
            request.Headers.Remove(MeldatraHeaders.Task);
            request.Headers.Remove(MeldatraHeaders.Call);
            if (scope.TaskId is { } task)
                request.Headers.TryAddWithoutValidation(MeldatraHeaders.Task, task.ToString());
            request.Headers.TryAddWithoutValidation(MeldatraHeaders.Call, scope.CallId ?? MeldatraHeaders.NewCallId());
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (scope is null) return response;

        var status = (int)response.StatusCode;
        var spent = Cents(response, MeldatraHeaders.Spent);
        var charged = Cents(response, MeldatraHeaders.Charged);
        var balance = Cents(response, MeldatraHeaders.Balance);
        var error = Header(response, MeldatraHeaders.Error);
        if (spent is null && charged is null && balance is null && error is null && status != 402)
            return response;

        // "código" ou "código; resumo". Sem o resumo no cabeçalho, ele vem do corpo da negativa.
        string? type = null, message = null;
        if (error is not null)
        {
            var cut = error.IndexOf(';');
            type = (cut < 0 ? error : error[..cut]).Trim();
            message = cut < 0 ? null : error[(cut + 1)..].Trim();
        }
        if (!response.IsSuccessStatusCode && (type is null || string.IsNullOrEmpty(message)))
        {
            // O corpo fica em memória, e quem chamou ainda consegue lê-lo.
            await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            var (bodyType, bodyMessage) = ReadError(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            type ??= bodyType;
            if (string.IsNullOrEmpty(message)) message = bodyMessage;
        }

        scope.Record(new MeldatraCallReport(status, spent, charged, balance, type, message));
        return response;
    }

    /// <summary>
    /// Código e texto de uma negativa no corpo: o formato de erro da Messages API
    /// (<c>{"error":{"type","message"}}</c>) ou o da conta (<c>{"erro","mensagem"}</c>).
    /// </summary>
    public static (string? Type, string? Message) ReadError(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, null);
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                return (CreditsReader.Str(error, "type"), CreditsReader.Str(error, "message"));
            return (CreditsReader.Str(root, "erro"), CreditsReader.Str(root, "mensagem"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    private static long? Cents(HttpResponseMessage response, string name) =>
        long.TryParse(Header(response, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
}
