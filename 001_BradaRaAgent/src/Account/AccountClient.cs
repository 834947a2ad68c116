/*
 * HTTP transport to the account server. Every call carries the session token as a bearer token
 * and a JSON body when one is given. A reply outside 2xx becomes an AccountException built from
 * the server's error object ({"erro", "mensagem", "saldoCentavos", "url"}), and a network failure
 * or timeout becomes one too, so callers only catch AccountException. GetAccountAsync reads the
 * account summary (api/conta) into AccountInfo.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BradaRa.Agent.Account;

/// <summary>Falha de uma chamada ao servidor da conta, já com o texto para a tela.</summary>
public sealed class AccountException : Exception
{
    public AccountException(string message, bool needsLogin = false, string? errorType = null,
        int? httpStatus = null, long? balanceCents = null, string? url = null, Exception? inner = null)
        : base(message, inner)
    {
        NeedsLogin = needsLogin;
        Code = errorType;
        StatusCode = httpStatus;
        BalanceCents = balanceCents;
        Url = url;
    }

    /// <summary>Sem sessão (ou sessão recusada): a pessoa precisa entrar de novo.</summary>
    public bool NeedsLogin { get; }

    /// <summary>Código da negativa do servidor ("saldo_insuficiente", "pagamento_pendente"…).</summary>
    public string? Code { get; }

    /// <summary>Status HTTP da resposta; null quando nem chegou resposta.</summary>
    public int? StatusCode { get; }

    /// <summary>O servidor recusou o token (401): a sessão guardada não vale mais.</summary>
    public bool Unauthorized => StatusCode == 401;

    /// <summary>Saldo informado junto da negativa, quando veio.</summary>
    public long? BalanceCents { get; }

    /// <summary>Endereço que acompanha a negativa (fatura, termos), quando veio.</summary>
    public string? Url { get; }
}

/// <summary>O que o servidor informa da conta (api/conta).</summary>
public sealed record AccountInfo(
    string Email,
    string? Entitlement,
    string? PlanId,
    string? PlanName,
    string? AccountUrl,
    long? BalanceCents,
    long? MonthCents,
    long? PacksCents,
    long? WelcomeCents,
    string Role,
    bool UltraEnabled,
    string? AccountOwnerEmail,
    CapSettings? Caps)
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Linha curta da conta: plano e saldo.</summary>
    public string Summary()
    {
        var plan = string.IsNullOrWhiteSpace(PlanName) ? "Sem plano ativo" : PlanName;
        return BalanceCents is { } cents
            ? plan + " · saldo " + (cents / 100m).ToString("C", PtBr)
            : plan;
    }

    internal static AccountInfo From(JsonElement e) => new(
        CreditsReader.Str(e, "email") ?? string.Empty,
        CreditsReader.Str(e, "atestado"),
        CreditsReader.Str(e, "plano"),
        CreditsReader.Str(e, "planoNome"),
        CreditsReader.Str(e, "urlConta"),
        CreditsReader.NullableLong(e, "saldoCentavos"),
        CreditsReader.NullableLong(e, "doMesCentavos"),
        CreditsReader.NullableLong(e, "avulsosCentavos"),
        CreditsReader.NullableLong(e, "boasVindasCentavos"),
        CreditsReader.Str(e, "papel") ?? "dono",
        CreditsReader.Bool(e, "ultraAtivo"),
        CreditsReader.Str(e, "donoEmail"),
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("tetos", out var caps)
            && caps.ValueKind == JsonValueKind.Object ? CreditsReader.Caps(caps) : null);
}

/// <summary>Cliente HTTP do servidor da conta (api/…), com o token da sessão.</summary>
public sealed class AccountClient : IDisposable
{
    private readonly HttpClient _http;

    public AccountClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.Trim().TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
    }

    /// <summary>Resumo da conta: e-mail, atestado, plano, saldo e tetos (api/conta).</summary>
    public async Task<AccountInfo> GetAccountAsync(string token, CancellationToken ct) =>
        AccountInfo.From(await SendJsonAsync(HttpMethod.Get, "api/conta", token, null, ct).ConfigureAwait(false));

    /// <summary>Envia o pedido e devolve o JSON da resposta (Undefined quando vem vazia).</summary>
    public async Task<JsonElement> SendJsonAsync(HttpMethod method, string path, string token, object? body,
        CancellationToken ct)
    {
        var data = await SendBytesAsync(method, path, token, body, ct).ConfigureAwait(false);
        if (data.Length == 0) return default;
        try
        {
            using var doc = JsonDocument.Parse(data);
            return doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new AccountException("O servidor da conta devolveu uma resposta inválida.", inner: ex);
        }
    }

    /// <summary>Envia o pedido e devolve o corpo da resposta como veio (CSV, por exemplo).</summary>
    public async Task<byte[]> SendBytesAsync(HttpMethod method, string path, string token, object? body,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType());

        return await ServerHttp.SendAsync(_http, request, "da conta",
            (message, ex) => new AccountException(message, inner: ex),
            (status, e, message) => new AccountException(message, needsLogin: status == 401,
                errorType: CreditsReader.Str(e, "erro"), httpStatus: status,
                balanceCents: CreditsReader.NullableLong(e, "saldoCentavos"), url: CreditsReader.Str(e, "url")),
            ct).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();
}
