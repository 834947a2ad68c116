/*
 * INormativeApi over HTTP, JSON in and out, under {server}/api/normativo/ with the account's
 * session token as a bearer token:
 *   GET    cobertura                            coverage
 *   GET    estimativa?operacao={op}             cost estimate
 *   PUT    projetos/{id}/contexto               site context
 *   POST   projetos/{id}/analises               submit (snapshot, context, rules, explain)
 *   GET    projetos/{id}/analises               history
 *   POST   projetos/{id}/cancelar               cancel the project's analyses
 *   POST   projetos/{id}/correcoes              correction log
 *   DELETE projetos/{id}                        delete the project's server data
 *   GET    analises/{run}                       analysis state and result
 *   POST   analises/{run}/cancelar              cancel one analysis
 *   GET    analises/{run}/relatorio             HTML report
 *   POST   analises/{run}/observacoes           reviewer note
 *   POST   consultas                            question to the module
 *   POST   mapeamento/sugestoes                 mapping suggestion
 *   POST   zona/sugestao                        zone suggestion from a lot SQL
 * Calls that take an idempotency key send it in the Idempotency-Key header. Property names are
 * camelCase and enums go by name. A reply outside 2xx becomes a NormativeApiException built from
 * the server's error object ({"erro", "mensagem"}); network failures and timeouts become one too.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BradaRa.Agent.Account;
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>Cliente HTTP da API do módulo normativo (api/normativo/…).</summary>
public sealed class NormativeApiClient : INormativeApi, IDisposable
{
    private const string Root = "api/normativo/";
    private const string IdempotencyHeader = "Idempotency-Key";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    private readonly string _token;

    /// <param name="handler">Transporte opcional (testes, proxy); quem passa continua dono dele.</param>
    public NormativeApiClient(string baseUrl, string token, HttpMessageHandler? handler)
    {
        // The check runs before anything else is built, so a blank address fails at once and no
        // HttpClient is created.
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Endereço do servidor não informado.", nameof(baseUrl));
        // A null token becomes the empty string, so every request still gets a Bearer
        // Authorization header, with an empty parameter in that case.
        _token = token ?? string.Empty;
        // With disposeHandler false, disposing this client leaves a handler passed in by the
        // caller untouched; without a handler, the HttpClient owns its own default one.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // Trailing slashes are trimmed and exactly one is added back, so a base ending in "/app//"
        // becomes "/app/" and the relative paths append after "app" instead of replacing that last
        // segment.
        _http.BaseAddress = new Uri(baseUrl.Trim().TrimEnd('/') + "/");
        // This bounds each request at 120 seconds, including analysis submits and report
        // downloads.
        _http.Timeout = TimeSpan.FromSeconds(120);
    }

    public Task<CoverageInfo> CoverageAsync(CancellationToken ct)
        => Get<CoverageInfo>("cobertura", ct);

    /// <summary>
    /// A null operation is sent as an empty query value; escaping keeps spaces, '&amp;' or '='
    /// inside the value.
    /// </summary>
    public Task<EstimateInfo> EstimateAsync(string operation, CancellationToken ct)
        => Get<EstimateInfo>("estimativa?operacao=" + Uri.EscapeDataString(operation ?? string.Empty), ct);

    public Task SaveContextAsync(string moduleProjectId, SiteContext context, CancellationToken ct)
        => SendAsync(HttpMethod.Put, Project(moduleProjectId) + "/contexto", context, null, ct);

    public async Task<RunInfo> SubmitAsync(string moduleProjectId, string idempotencyKey, ModelSnapshot snapshot,
        SiteContext context, IReadOnlyCollection<string> rules, bool explain, CancellationToken ct)
    {
        // Null rules are sent as an empty array, so the server always receives a rules array.
        var body = new { snapshot, context, rules = rules ?? Array.Empty<string>(), explain };
        return Read<RunInfo>(await SendAsync(HttpMethod.Post, Project(moduleProjectId) + "/analises", body, idempotencyKey, ct)
            .ConfigureAwait(false));
    }

    public Task<RunInfo> GetRunAsync(Guid id, CancellationToken ct)
        => Get<RunInfo>(Run(id), ct);

    public async Task<string> CancelRunAsync(Guid id, CancellationToken ct)
    {
        // An empty JSON object is posted as the body. If the reply body is empty, SendJson returns
        // a default element whose kind is Undefined, and the switch then yields the empty string.
        var e = await SendJson(HttpMethod.Post, Run(id) + "/cancelar", new { }, null, ct).ConfigureAwait(false);
        // The reply may be a bare JSON string or an object carrying "message" or "mensagem";
        // "message" is tried first.
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString() ?? string.Empty,
            JsonValueKind.Object => Str(e, "message") ?? Str(e, "mensagem") ?? string.Empty,
            _ => string.Empty,
        };
    }

    public async Task<int> CancelProjectAsync(string moduleProjectId, CancellationToken ct)
    {
        var e = await SendJson(HttpMethod.Post, Project(moduleProjectId) + "/cancelar", new { }, null, ct).ConfigureAwait(false);
        // The reply may be a bare number or an object {"canceled": n}. Anything else, including an
        // empty body or a non-integer count, yields 0.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n)) return n;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty("canceled", out var c)
               && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var m) ? m : 0;
    }

    public Task<List<RunSummary>> HistoryAsync(string moduleProjectId, CancellationToken ct)
        => Get<List<RunSummary>>(Project(moduleProjectId) + "/analises", ct);

    public async Task<string> ReportHtmlAsync(Guid id, CancellationToken ct)
    {
        var data = await SendAsync(HttpMethod.Get, Run(id) + "/relatorio", null, null, ct).ConfigureAwait(false);
        // The body is decoded as UTF-8 whatever charset the response declares.
        return System.Text.Encoding.UTF8.GetString(data);
    }

    public Task AddNoteAsync(Guid runId, string ruleId, AnnotationKind kind, string? justification, CancellationToken ct)
        => SendAsync(HttpMethod.Post, Run(runId) + "/observacoes",
            new { ruleId, kind, justification = justification ?? string.Empty }, null, ct);

    public async Task<ConsultResult> ConsultAsync(string idempotencyKey, string question, string moduleProjectId,
        CancellationToken ct)
    {
        // Unlike the project routes, a blank project id is not rejected here; it is sent as null
        // so the question is asked without a project.
        var body = new { question, moduleProjectId = string.IsNullOrWhiteSpace(moduleProjectId) ? null : moduleProjectId };
        return Read<ConsultResult>(await SendAsync(HttpMethod.Post, "consultas", body, idempotencyKey, ct).ConfigureAwait(false));
    }

    public Task LogCorrectionAsync(string moduleProjectId, Guid? runId, CorrectionRecord record, CancellationToken ct)
        => SendAsync(HttpMethod.Post, Project(moduleProjectId) + "/correcoes", new { runId, record }, null, ct);

    public Task DeleteProjectDataAsync(string moduleProjectId, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, Project(moduleProjectId), null, null, ct);

    public async Task<MappingSuggestResult> SuggestMappingAsync(string idempotencyKey, string hostApp,
        IReadOnlyList<(string, string, int)> items, CancellationToken ct)
    {
        // Unnamed tuple elements would serialize as item1/item2/item3, so each one is reshaped
        // into kind, name and count.
        var body = new
        {
            hostApp,
            items = items.Select(i => new { kind = i.Item1, name = i.Item2, count = i.Item3 }).ToList(),
        };
        return Read<MappingSuggestResult>(await SendAsync(HttpMethod.Post, "mapeamento/sugestoes", body, idempotencyKey, ct)
            .ConfigureAwait(false));
    }

    public async Task<ZoneSuggestionInfo> SuggestZoneAsync(string sql, CancellationToken ct)
        => Read<ZoneSuggestionInfo>(await SendAsync(HttpMethod.Post, "zona/sugestao", new { sql }, null, ct).ConfigureAwait(false));

    public void Dispose() => _http.Dispose();

    // ----- transporte ---------------------------------------------------------------------------------------

    private static string Project(string moduleProjectId)
    {
        // A blank id throws before any request is sent, so no call can target "projetos/" with an
        // empty segment.
        if (string.IsNullOrWhiteSpace(moduleProjectId))
            throw new ArgumentException("Projeto do módulo não informado.", nameof(moduleProjectId));
        // Escaping keeps the whole id in one path segment; an id containing '/' is sent as "%2F"
        // and cannot reach another route.
        return "projetos/" + Uri.EscapeDataString(moduleProjectId);
    }

    /// <summary>
    /// Format "D" gives the 36-character hyphenated form, for example 8-4-4-4-12 hex digits.
    /// </summary>
    private static string Run(Guid id) => "analises/" + id.ToString("D");

    private async Task<T> Get<T>(string path, CancellationToken ct)
        => Read<T>(await SendAsync(HttpMethod.Get, path, null, null, ct).ConfigureAwait(false));

    private async Task<JsonElement> SendJson(HttpMethod method, string path, object? body, string? key, CancellationToken ct)
    {
        var data = await SendAsync(method, path, body, key, ct).ConfigureAwait(false);
        // An empty body is not treated as invalid JSON; it yields the default element, and callers
        // read that as "no data".
        if (data.Length == 0) return default;
        try
        {
            using var doc = JsonDocument.Parse(data);
            // Clone copies the root out of the document, because the using block disposes the
            // document and its pooled memory before the element is returned.
            return doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw Invalid(ex);
        }
    }

    private static T Read<T>(byte[] data)
    {
        try
        {
            // For the reference types read here, an empty body or a literal JSON null becomes the
            // invalid-response exception. Malformed JSON is wrapped the same way by the catch
            // below.
            return (data.Length == 0 ? default : JsonSerializer.Deserialize<T>(data, Json)) ?? throw Invalid(null);
        }
        catch (JsonException ex)
        {
            throw Invalid(ex);
        }
    }

    private static NormativeApiException Invalid(Exception? inner)
        => new("O servidor da Análise normativa devolveu uma resposta inválida.", inner: inner);

    /// <summary>Envia o pedido e devolve o corpo da resposta como veio.</summary>
    private async Task<byte[]> SendAsync(HttpMethod method, string path, object? body, string? idempotencyKey,
        CancellationToken ct)
    {
        // The using disposes the request and its JSON content once the response bytes have been
        // read. The relative path resolves against BaseAddress, for example "cobertura" becomes
        // {server}/api/normativo/cobertura.
        using var request = new HttpRequestMessage(method, Root + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // The header is added only when a key is given, so calls passing null never send
        // Idempotency-Key.
        if (!string.IsNullOrEmpty(idempotencyKey)) request.Headers.TryAddWithoutValidation(IdempotencyHeader, idempotencyKey);
        // Serializing with the runtime type, not object, writes the members of the anonymous
        // bodies; the shared options camelCase them and write enums such as AnnotationKind by
        // name.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);

        // The first factory builds the exception when no reply arrived, so StatusCode stays null.
        // The second receives the HTTP status and the parsed error element and takes Code from its
        // "erro" string.
        return await ServerHttp.SendAsync(_http, request, "da Análise normativa",
            (message, ex) => new NormativeApiException(message, inner: ex),
            (status, e, message) => new NormativeApiException(message, status, Str(e, "erro")),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// This returns null unless the element is an object and the property exists as a JSON string;
    /// numbers and nulls also give null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
