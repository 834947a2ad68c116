/*
 * Contract for the purchase calls that PurchaseApi implements, covering the catalog, checkout,
 * plan changes, cancellation, the portal and sales contact.
 */
namespace BradaRa.Agent.Account;

// API de compras da conta: /api/compras/produtos e /api/compras/checkout. Roda com o token
// de login. Do checkout so se usa o endereco do Stripe e as flags.
public interface IPurchaseApi
{
    /// <summary>
    /// Returns the whole purchase catalog, including the current subscription when there is one.
    /// </summary>
    Task<PurchaseCatalog> GetCatalogAsync(CancellationToken ct);
    /// <summary>
    /// Starts checkout for one product and returns a secure payment address plus flags.
    /// </summary>
    Task<CheckoutStart> StartCheckoutAsync(string product, CancellationToken ct);
    /// <summary>
    /// Troca o plano. Com pagamento pendente (402), devolve o link seguro da fatura do Stripe.
    /// </summary>
    Task<PlanChangeResult> ChangePlanAsync(string plan, CancellationToken ct);
    /// <summary>Cancela a assinatura. Devolve a data em que o uso termina.</summary>
    Task<DateTimeOffset?> CancelSubscriptionAsync(CancellationToken ct);
    /// <summary>
    /// Reactivates the subscription and returns no data.
    /// </summary>
    Task ReactivateSubscriptionAsync(CancellationToken ct);
    /// <summary>Endereco seguro do portal de pagamento.</summary>
    Task<string> OpenPortalAsync(CancellationToken ct);
    /// <summary>
    /// Sends a sales contact request and returns no data.
    /// </summary>
    Task ContactSalesAsync(SalesContact contact, CancellationToken ct);
}
