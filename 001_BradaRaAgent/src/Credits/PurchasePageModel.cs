/*
 * Turns a purchase catalog into the text and flags the purchase screen shows, and holds fixed
 * screen messages plus helpers that phrase confirmations and notices. From is the only way to get
 * an instance. It builds a row per subscription offer and per credit pack, plus one contact row
 * unless the account has its own enterprise plan. It then sets the subscription line and the
 * button visibility from the current subscription. Every date goes through Day, which formats at a
 * fixed UTC−3 offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BradaRa.Agent.Account;

namespace BradaRa.Agent.Credits;

/// <summary>Uma linha da página: assinatura, pacote ou o fechamento Empresa.</summary>
/// <param name="Id">Identificador da oferta.</param>
/// <param name="Title">Nome do card.</param>
/// <param name="Price">Valor já formatado.</param>
/// <param name="Detail">O que o preço garante: saldo da assinatura ou validade do pacote.</param>
/// <param name="Button">Rótulo do botão.</param>
/// <param name="Kind">O que o botão faz — ver <see cref="PurchaseButtonKind"/>.</param>
/// <param name="Enabled">Falso bloqueia o clique.</param>
/// <param name="OldPrice">Preço de lista riscado, quando há desconto.</param>
/// <param name="Badge">Selo do card, ex.: &quot;38% de desconto&quot;.</param>
public sealed record PurchaseRow(
    string Id,
    string Title,
    string Price,
    string Detail,
    string Button,
    PurchaseButtonKind Kind,
    bool Enabled,
    string? OldPrice = null,
    string? Badge = null);

/// <summary>
/// O catálogo como a tela o mostra.
/// </summary>
public sealed class PurchasePageModel
{
    /// <summary>
    /// Instances come only from From, which sets every property.
    /// </summary>
    private PurchasePageModel() { }

    public const string PackTitle = "Pacote avulso";

    public const string PaymentUnavailable =
        "O pagamento online ainda não está disponível.";

    public const string CheckoutWaiting = "Conclua o pagamento no navegador. O saldo atualiza aqui sozinho.";
    public const string ChangeWaiting = "Troca feita. O saldo da diferença entra aqui em instantes.";
    public const string ChangePending = "O pagamento da diferença ficou pendente. Confira o cartão.";
    public const string PayInvoice = "Pagar fatura";
    public const string WatchTimeout = "Ainda não recebemos a confirmação. Boleto e Pix podem levar até 1 dia útil; o saldo entra assim que o banco confirmar.";
    public const string PlanActivated = "Plano ativado. O saldo entra em instantes; atualize a página se não aparecer.";
    public const string Reactivated = "Assinatura reativada. Ela renova normalmente.";
    public const string SalesReceived = "Recebemos seu pedido. Respondemos por e-mail em até 2 dias úteis.";
    public const string SalesLimit = "Você já enviou 3 pedidos hoje. Tente amanhã.";

    public const string CancelButton = "Cancelar assinatura";
    public const string BackButton = "Voltar";

    /// <summary>A assinatura como está: nome e renovação. Nulo = nenhuma ativa.</summary>
    public string? SubscriptionLine { get; private set; }
    /// <summary>
    /// Offers come in catalog order, with the enterprise row, when present, last.
    /// </summary>
    public IReadOnlyList<PurchaseRow> Plans { get; private set; } = [];
    public IReadOnlyList<PurchaseRow> Packs { get; private set; } = [];
    public string PackMethodsLine { get; private set; } = string.Empty;

    public bool ShowCancel { get; private set; }
    public bool ShowReactivate { get; private set; }
    public bool ShowPortal { get; private set; }

    /// <summary>Razão no card de pagamento quando o pagamento <b>não</b> está disponível; nulo caso contrário.</summary>
    public string? Unavailable { get; private set; }

    public static PurchasePageModel From(PurchaseCatalog catalog)
    {
        // Subscribing, buying and changing plans need both flags; the contact row and subscription
        // management check only CanBuy.
        var canBuy = catalog.CanBuy && catalog.PaymentAvailable;
        var current = catalog.Subscription;

        var plans = new List<PurchaseRow>();
        foreach (var o in catalog.Subscriptions) plans.Add(PlanRow(o, canBuy));
        // Accounts that already have their own enterprise plan get no contact row.
        if (!catalog.Enterprise.HasOwnPlan)
            plans.Add(new PurchaseRow("empresa", "Empresa",
                "a partir de " + Money.Format(200000L) + "/mês",
                "Plano sob medida para a sua equipe", "Fale conosco",
                PurchaseButtonKind.ContactSales, catalog.CanBuy));

        // Each pack shows its own validity, in the singular for exactly one month.
        var packs = catalog.Packs.Select(p => new PurchaseRow(
                p.Id, PackTitle,
                Money.Format(p.PriceCents),
                p.ValidityMonths == 1 ? "Vale 1 mês" : $"Vale {p.ValidityMonths} meses",
                "Comprar",
                PurchaseButtonKind.Checkout, canBuy))
            .ToList();

        // The header takes the first pack's validity, or 12 months when there are no packs, so
        // packs with other validities can disagree with it.
        var months = catalog.Packs.Count > 0 ? catalog.Packs[0].ValidityMonths : 12;

        // Cancel and reactivate are never both shown: cancel appears while the subscription still
        // renews, and reactivate once it is set to end. The portal shows for any current
        // subscription. Unavailable depends on PaymentAvailable alone.
        return new PurchasePageModel
        {
            SubscriptionLine = current is null ? null : Line(current),
            Plans = plans,
            Packs = packs,
            PackMethodsLine = "Pagamento por "
                              + JoinMethods(catalog.PackMethods)
                              + (months == 1 ? " · vale 1 mês" : $" · vale {months} meses"),
            ShowCancel = current is not null && !current.CancelAtPeriodEnd && catalog.CanBuy,
            ShowReactivate = current is not null && current.CancelAtPeriodEnd && catalog.CanBuy,
            ShowPortal = current is not null && catalog.CanBuy,
            Unavailable = catalog.PaymentAvailable ? null : PaymentUnavailable,
        };
    }

    /// <summary>Texto de aviso do pacote que acabou de ser pago. Nulo = saldo ainda desconhecido.</summary>
    public static string Paid(long? balanceCents) =>
        balanceCents is null ? "Pagamento confirmado." : $"Pagamento confirmado. Saldo {Money.Format(balanceCents.Value)}.";

    /// <summary>
    /// A missing date falls back to the next-renewal wording; Day's own fallback is never reached
    /// here.
    /// </summary>
    public static string Scheduled(DateTimeOffset? at) =>
        at is null ? "Troca agendada para a próxima renovação." : $"Troca agendada para {Day(at, string.Empty)}.";

    /// <summary>
    /// A blank or whitespace plan name gives the generic sentence.
    /// </summary>
    public static string Undone(string? planName) =>
        string.IsNullOrWhiteSpace(planName)
            ? "Troca desfeita. Você continua no plano atual."
            : $"Troca desfeita. Você continua no {planName}.";

    /// <summary>
    /// Without a date the validity reads as until the end of the cycle.
    /// </summary>
    public static string Canceled(DateTimeOffset? until) =>
        $"Assinatura cancelada. Vale {Until(until)}.";

    /// <summary>Mensagem do erro para a tela.</summary>
    public static string Explain(string code, string message) => code switch
    {
        "limite_contatos" => SalesLimit,
        "pagamento_indisponivel" => PaymentUnavailable,
        _ => message,
    };

    /// <summary>
    /// Link dos termos a mostrar, ou nulo.
    /// <para>
    /// O campo é testado contra <see cref="WebLinks.IsSecureWebLink"/> antes de virar link.
    /// </para>
    /// </summary>
    public static string? TermsLink(AccountException ex) =>
        ex.Code == "termos_pendentes" && WebLinks.IsSecureWebLink(ex.Url)
            ? ex.Url
            : null;

    /// <summary>Se a troca fica para a renovação em vez de valer na hora.</summary>
    public static bool IsScheduled(string kind) =>
        kind is "na-renovacao" or "renovacao" or "agendada";

    /// <summary>Pergunta de confirmação da troca — nomeia o plano e distingue o adiado.</summary>
    public static string ConfirmChange(PurchaseRow row, CurrentSubscription current) =>
        row.Kind == PurchaseButtonKind.ChangeAtRenewal
            ? $"Mudar para {row.Title} {When(current.RenewsAt, "na próxima renovação")}? "
              + $"Até lá você continua no {current.Name}, com o saldo atual."
            : $"Mudar para {row.Title} agora? A diferença proporcional deste mês é cobrada hoje no cartão "
              + "da assinatura e o saldo correspondente entra na hora.";

    /// <summary>
    /// A null RenewsAt yields Until's end-of-cycle wording.
    /// </summary>
    public static string ConfirmCancel(CurrentSubscription current) =>
        $"Cancelar a assinatura {current.Name}? Ela não renova; você usa o saldo do mês {Until(current.RenewsAt)}. "
        + "Os pacotes avulsos continuam valendo até o vencimento de cada um.";

    /// <summary>
    /// Desconto do card, em inteiro:
    /// <code>desconto = 1 − preço / saldo</code>
    /// <para>
    /// Arredonda o meio para longe do zero.
    /// </para>
    /// </summary>
    public static int DiscountPercent(long priceCents, long saldoCents)
        => saldoCents <= 0L || priceCents >= saldoCents
            ? 0
            : (int)Math.Round((1m - (decimal)priceCents / saldoCents) * 100m,
                MidpointRounding.AwayFromZero);

    private static PurchaseRow PlanRow(SubscriptionOffer o, bool canBuy)
    {
        var detail = "Você usa até " + Money.Format(o.SaldoCents) + " por mês";

        // The first-month price appears only on offers to subscribe that carry one.
        if (o.Action == "assinar" && o.FirstMonthCents is { } first)
            detail += " · 1º mês " + Money.Format(first);

        // The card price is the monthly price; the saldo goes in the detail and, when discounted,
        // in the struck old price.
        var monthly = Money.Format(o.PriceCents) + "/mês";

        // Example: price 6200 and saldo 10000 give (1 − 0.62) × 100 = 38, so the card gets a 38%
        // badge and the saldo struck as the old price. With price at or above saldo, or saldo at
        // most zero, both stay null. A midpoint such as 12.5 rounds to 13.
        var discount = DiscountPercent(o.PriceCents, o.SaldoCents);
        var old = discount > 0 ? "De " + Money.Format(o.SaldoCents) : null;
        var badge = discount > 0 ? discount.ToString(CultureInfo.InvariantCulture) + "% de desconto" : null;

        // The current plan's button is always disabled; any action not listed here becomes a
        // Checkout labelled Assinar.
        var (button, kind, enabled) = o.Action switch
        {
            "atual" => ("Plano atual", PurchaseButtonKind.Current, false),
            "trocar-agora" => ("Mudar para " + o.Name, PurchaseButtonKind.ChangeNow, canBuy),
            "trocar-na-renovacao" => ("Mudar para " + o.Name + " na renovação", PurchaseButtonKind.ChangeAtRenewal, canBuy),
            "agendada" => ("Manter o plano atual", PurchaseButtonKind.Undo, canBuy),
            _ => ("Assinar", PurchaseButtonKind.Checkout, canBuy),
        };

        return new PurchaseRow(o.Id, o.Name, monthly, detail, button, kind, enabled, old, badge);
    }

    /// <summary>Linha de estado da assinatura atual.</summary>
    private static string Line(CurrentSubscription s)
    {
        // Cancellation wins over a scheduled change, which wins over the renewal date; with no
        // date the plan just reads as active.
        if (s.CancelAtPeriodEnd)
            return s.Name + " · cancelada; vale " + Until(s.RenewsAt);
        // The change date falls back to RenewsAt, then to the next-renewal wording.
        if (s.ScheduledName is not null)
            return "Muda para " + s.ScheduledName + " " + When(s.ScheduledAt ?? s.RenewsAt, "na próxima renovação");
        return s.RenewsAt is { } at ? s.Name + " · renova em " + Day(at, string.Empty) : s.Name + " · ativa";
    }

    /// <summary>
    /// Example: Pix, boleto and cartão give "Pix, boleto ou cartão"; a single method stands alone,
    /// and none defaults to cartão.
    /// </summary>
    private static string JoinMethods(IReadOnlyList<string> methods) => methods.Count switch
    {
        0 => "cartão",
        1 => methods[0],
        _ => string.Join(", ", methods.Take(methods.Count - 1)) + " ou " + methods[^1],
    };

    /// <summary>
    /// Null goes to the caller's fallback text; otherwise the date is prefixed with em.
    /// </summary>
    private static string When(DateTimeOffset? at, string fallback) =>
        at is null ? fallback : "em " + Day(at, string.Empty);

    private static string Until(DateTimeOffset? at) =>
        at is null ? "até o fim do ciclo" : "até " + Day(at, string.Empty);

    /// <summary>
    /// Shifts to UTC−3 before formatting, so 02:00 UTC on the 10th prints the 9th; the invariant
    /// culture keeps the pattern fixed.
    /// </summary>
    private static string Day(DateTimeOffset? at, string fallback) =>
        at is null ? fallback : at.Value.ToOffset(Brasilia).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// A fixed offset, so no daylight-saving or time-zone rules apply.
    /// </summary>
    private static readonly TimeSpan Brasilia = TimeSpan.FromHours(-3);
}

/// <summary>O que a página precisa saber do saldo.</summary>
public sealed record AccountSnapshot(long? BalanceCents, string? PlanId);
