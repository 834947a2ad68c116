namespace BradaRa.Agent.Account;

/// <summary>Packs comprables con su precio.</summary>
public sealed record PackOffer(string Id, long SaldoCents, long PriceCents, int ValidityMonths);

/// <summary>La "oferta Enterprise": o tiene plan propio, o se contrata a medida.</summary>
public sealed record EnterpriseOffer(bool HasOwnPlan, long? PriceCents, long? SaldoCents);

/// <summary>Todo lo que necesita el formulario de compra.</summary>
public sealed record PurchaseCatalog(
    bool CanBuy,
    bool PaymentAvailable,
    CurrentSubscription Subscription,
    IReadOnlyList<SubscriptionOffer> Subscriptions,
    IReadOnlyList<PackOffer> Packs,
    EnterpriseOffer Enterprise,
    IReadOnlyList<string> PackMethods);

/// <summary>
/// Resultado de un checkout de cambio de nivel. <c>Reused</c> indica que se devolvió el
/// mismo pago pendiente de un reintento (no se cobra de nuevo). <c>FirstMonth</c> indica
/// si el importe es el precio de entrada del primer mes.
/// </summary>
public sealed record CheckoutStart(string Url, bool Reused, bool FirstMonth);

/// <summary>
/// Resultado de un cambio de nivel que se aplica sin pagar: el ascenso de un plan en
/// prueba, que se salta el cobro para evitar el abandono. <c>Kind</c> es "activated" o
/// "scheduled".
/// </summary>
public sealed record PlanChangeResult(string Kind, DateTimeOffset? At, string? InvoiceUrl = null);

/// <summary>Formulario de contacto comercial (plan Enterprise a medida).</summary>
public sealed record SalesContact(
    string Company,
    string Name,
    string Email,
    int Users,
    string MonthlyBudget,
    string Message);

/// <summary>
/// La suscripción vigente: plan, estado, renovación y, si hay, el cambio ya agendado.
/// </summary>
public sealed record CurrentSubscription(
    string Plan,
    string Name,
    string Status,
    DateTimeOffset? RenewsAt,
    bool CancelAtPeriodEnd,
    string? ScheduledPlan,
    string? ScheduledName,
    DateTimeOffset? ScheduledAt);

/// <summary>Un plan de suscripción ofrecido, con la acción que corresponde a la cuenta.</summary>
public sealed record SubscriptionOffer(
    string Id,
    string Name,
    long PriceCents,
    long SaldoCents,
    long? FirstMonthCents,
    string Action);
