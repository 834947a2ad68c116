/*
 * Wraps the account server's purchase and subscription endpoints. Each call reads a login token
 * through the injected delegate and sends JSON through AccountClient, and the JSON that comes back
 * is mapped into records with the CreditsReader helpers. Missing fields fall back to empty
 * strings, zero, false or null instead of failing, so a sparse response still yields a complete
 * catalog. Any address returned for opening in a browser must pass WebLinks.IsSecureWebLink. A
 * plan change that meets a pending payment comes back as a result rather than an exception.
 */
using System.Text.Json;

namespace BradaRa.Agent.Account;

public sealed class PurchaseApi : IPurchaseApi
{
    /// <summary>
    /// Raised when the server's checkout or portal address fails the secure-link check, so that
    /// address never reaches the caller.
    /// </summary>
    private const string InsecureUrl = "O endereço de pagamento não é seguro (https) e não foi aberto.";

    private readonly AccountClient _client;
    /// <summary>
    /// Invoked on every request, so a token obtained after this object was built is still picked
    /// up.
    /// </summary>
    private readonly Func<string> _token;

    public PurchaseApi(AccountClient client, Func<string> token)
    {
        _client = client;
        _token = token;
    }

    private string Token()
    {
        var token = _token();
        // A null or empty token stops the call before anything is sent to the server.
        if (token is null || token.Length == 0)
            throw new AccountException(
                "Entre na sua conta Arqevik em Configurações > Conta.", true);
        return token;
    }

    /// <summary>
    /// Token() is evaluated before the request starts, so a missing token fails the call without
    /// contacting the server.
    /// </summary>
    private Task<JsonElement> Send(HttpMethod method, string path, object? body, CancellationToken ct) =>
        _client.SendJsonAsync(method, path, Token(), body, ct);

    public async Task<PurchaseCatalog> GetCatalogAsync(CancellationToken ct)
    {
        var body = await Send(HttpMethod.Get, "api/compras/produtos", null, ct).ConfigureAwait(false);

        // Stays null when the body has no "assinatura" object.
        CurrentSubscription? current = null;
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("assinatura", out var sub)
            && sub.ValueKind == JsonValueKind.Object)
        {
            // The scheduled-change fields stay null unless "trocaAgendada" is an object.
            string? scheduledPlan = null, scheduledName = null;
            DateTimeOffset? scheduledAt = null;
            if (sub.TryGetProperty("trocaAgendada", out var sched) && sched.ValueKind == JsonValueKind.Object)
            {
                scheduledPlan = CreditsReader.Str(sched, "plano");
                scheduledName = CreditsReader.Str(sched, "nome");
                scheduledAt = CreditsReader.Date(sched, "em");
            }
            current = new CurrentSubscription(
                CreditsReader.Str(sub, "plano") ?? "", CreditsReader.Str(sub, "nome") ?? "",
                CreditsReader.Str(sub, "status") ?? "", CreditsReader.Date(sub, "renovaEm"),
                CreditsReader.Bool(sub, "cancelarNoFim"),
                scheduledPlan, scheduledName, scheduledAt);
        }

        // Each offer falls back to the action "assinar" when "acao" is absent, and
        // primeiroMesCentavos stays null when missing.
        var subscriptions = CreditsReader.Items(body, "assinaturas").Select(p => new SubscriptionOffer(
            CreditsReader.Str(p, "id") ?? "",
            CreditsReader.Str(p, "nome") ?? "",
            CreditsReader.Long(p, "precoCentavos"),
            CreditsReader.Long(p, "saldoCentavos"),
            CreditsReader.NullableLong(p, "primeiroMesCentavos"),
            CreditsReader.Str(p, "acao") ?? "assinar")).ToList();

        var packs = CreditsReader.Items(body, "pacotes").Select(p => new PackOffer(
            CreditsReader.Str(p, "id") ?? "",
            CreditsReader.Long(p, "saldoCentavos"),
            CreditsReader.Long(p, "precoCentavos"),
            (int)CreditsReader.Long(p, "validadeMeses"))).ToList();

        // An EnterpriseOffer is always built: without an "empresa" object it has no own plan and
        // both prices are null.
        EnterpriseOffer empresa;
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("empresa", out var e)
            && e.ValueKind == JsonValueKind.Object)
            empresa = new EnterpriseOffer(
                CreditsReader.Bool(e, "planoProprio"),
                CreditsReader.NullableLong(e, "precoCentavos"),
                CreditsReader.NullableLong(e, "saldoCentavos"));
        else
            empresa = new EnterpriseOffer(false, null, null);

        // Non-string entries are dropped before GetString, so each method name in the list is a
        // string from the server.
        var methods = CreditsReader.Items(body, "formasPagamentoPacote")
            .Where(m => m.ValueKind == JsonValueKind.String)
            .Select(m => m.GetString()!).ToList();

        return new PurchaseCatalog(
            CreditsReader.Bool(body, "podeComprar"),
            CreditsReader.Bool(body, "pagamentoDisponivel"),
            current,
            subscriptions,
            packs,
            empresa,
            methods);
    }

    public async Task<CheckoutStart> StartCheckoutAsync(string product, CancellationToken ct)
    {
        var body = await Send(HttpMethod.Post, "api/compras/checkout",
            new { produto = product }, ct).ConfigureAwait(false);
        var url = CreditsReader.Str(body, "url");
        // Only an address that passes the secure-link check is returned; otherwise the call throws
        // AccountException with the InsecureUrl message.
        if (!WebLinks.IsSecureWebLink(url)) throw new AccountException(InsecureUrl);
        return new CheckoutStart(url!,
            CreditsReader.Bool(body, "reaproveitada"),
            CreditsReader.Bool(body, "primeiroMes"));
    }

    public async Task<PlanChangeResult> ChangePlanAsync(string plan, CancellationToken ct)
    {
        try
        {
            var body = await Send(HttpMethod.Post, "api/assinatura/trocar", new { plano = plan }, ct)
                .ConfigureAwait(false);
            // A missing "tipo" is treated as "agora", and "em" supplies the optional date; no
            // invoice link on success.
            return new PlanChangeResult(CreditsReader.Str(body, "tipo") ?? "agora",
                CreditsReader.Date(body, "em"), null);
        }
        catch (AccountException ex) when (ex.StatusCode == 402
            && ex.Code == "pagamento_pendente")
        {
            // Only a 402 whose code is "pagamento_pendente" becomes a "pendente" result; any other
            // AccountException propagates to the caller. The invoice link is filtered and may be
            // null.
            return new PlanChangeResult("pendente", null, SafeInvoiceUrl(ex.Url));
        }
    }

    public async Task<DateTimeOffset?> CancelSubscriptionAsync(CancellationToken ct)
    {
        // Sends an empty object as the body and returns the "ate" date, which is null when absent.
        var body = await Send(HttpMethod.Post, "api/assinatura/cancelar", new { }, ct).ConfigureAwait(false);
        return CreditsReader.Date(body, "ate");
    }

    /// <summary>
    /// The response body is discarded; only a failure from Send reaches the caller.
    /// </summary>
    public async Task ReactivateSubscriptionAsync(CancellationToken ct) =>
        await Send(HttpMethod.Post, "api/assinatura/reativar", new { }, ct).ConfigureAwait(false);

    public async Task<string> OpenPortalAsync(CancellationToken ct)
    {
        var body = await Send(HttpMethod.Post, "api/assinatura/portal", new { }, ct).ConfigureAwait(false);
        var url = CreditsReader.Str(body, "url");
        if (!WebLinks.IsSecureWebLink(url)) throw new AccountException(InsecureUrl);
        return url!;
    }

    /// <summary>
    /// Maps each SalesContact property to the Portuguese field name the endpoint reads.
    /// </summary>
    public async Task ContactSalesAsync(SalesContact contact, CancellationToken ct) =>
        await Send(HttpMethod.Post, "api/contato-vendas", new
        {
            empresa = contact.Company,
            nome = contact.Name,
            email = contact.Email,
            usuarios = contact.Users,
            consumoMensal = contact.MonthlyBudget,
            mensagem = contact.Message,
        }, ct).ConfigureAwait(false);

    /// <summary>
    /// Keeps the address only if it passes the secure-link check, parses as an absolute URI and has
    /// the host invoice.stripe.com in any letter case. For example, an https link on any other host
    /// returns null, so the pending result carries no link.
    /// </summary>
    private static string? SafeInvoiceUrl(string? url)
    {
        if (!WebLinks.IsSecureWebLink(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        return u.Host.ToLowerInvariant() == "invoice.stripe.com" ? url : null;
    }
}
