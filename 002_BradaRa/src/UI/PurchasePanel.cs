/*
 * Shows a purchase page built from the server's catalog: subscription and one-off pack cards, plus
 * cancel, reactivate and portal actions, each able to call the purchase API. LoadAsync turns the
 * catalog into a PurchasePageModel, and Render rebuilds the cards from it. Every card or action
 * button goes through ActionButton's shared busy guard, and most API calls go through CallAsync,
 * which shows any error and may open a terms page. Checkout and plan changes first read an account
 * snapshot as a baseline, open the payment page, then start a background watch. When the watch
 * sees a change, it refreshes the account, calls the reload callback, reloads the catalog and
 * shows a confirmation. The _watch field holds the one live watch; starting another one or
 * cancelling the panel token stops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.Credits;
using BradaRa.Infrastructure;

namespace BradaRa.UI;

/// <summary>
/// Página de compra inteira dentro do painel: assinaturas e avulsos vindos do servidor,
/// a geração das faturas e a espera do pagamento.
/// </summary>
internal sealed class PurchasePanel : StackPanel
{
    private readonly Window _owner;
    private readonly IPurchaseApi _api;
    private readonly Palette _p;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Awaited after a watch reports payment, before the catalog is reloaded, so the host can
    /// refresh its own view.
    /// </summary>
    private readonly Func<Task> _reload;
    /// <summary>
    /// Reads balance and plan; defaults to ReadAccountAsync. Used both for the baseline taken
    /// before a purchase and as the poll function handed to PurchaseWatcher.
    /// </summary>
    private readonly Func<CancellationToken, Task<AccountSnapshot>> _snapshot;
    private readonly StackPanel _content = new();
    /// <summary>
    /// _wait, _invoice and _message sit outside _content, so Render clearing _content does not hide
    /// a running watch or the last message.
    /// </summary>
    private readonly TextBlock _wait = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button _invoice = new() { Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    private PurchaseCatalog _catalog;
    /// <summary>
    /// Set by every ActionButton handler, so only one action runs at a time across all buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Source of the single live watch, or null when none runs; WatchAsync compares it by reference
    /// to tell whether its result is still wanted.
    /// </summary>
    private CancellationTokenSource _watch;
    /// <summary>
    /// Set by StartWatch and cleared after a detected payment; the "Pagar fatura" button opens it.
    /// </summary>
    private string _invoiceUrl;

    public PurchasePanel(
        Window owner,
        IPurchaseApi api,
        Palette palette,
        CancellationToken ct,
        Func<Task> reload,
        Func<CancellationToken, Task<AccountSnapshot>> snapshot = null)
    {
        _owner = owner;
        _api = api;
        _p = palette;
        _ct = ct;
        _reload = reload;
        // Callers may inject a snapshot reader; without one, the saved account is read from the
        // server.
        _snapshot = snapshot ?? ReadAccountAsync;

        _invoice.Content = "Pagar fatura";
        // Clicks do nothing while no invoice URL is set; OpenUrl still checks the link before
        // launching it.
        _invoice.Click += (_, _) => { if (_invoiceUrl != null) { OpenUrl(_invoiceUrl); } };
        // Order matters for layout: cards first, then the wait line, the invoice button and the
        // status message at the bottom.
        Children.Add(_content);
        Children.Add(_wait);
        Children.Add(_invoice);
        Children.Add(_message);
        // Cancelling the panel token stops any running payment watch.
        ct.Register(StopWatch);
    }

    /// <returns>Falso se a API ainda não responde de compra; aí o painel fica como está.</returns>
    public async Task<bool> LoadAsync()
    {
        PurchaseCatalog catalog;
        try
        {
            // Fetches plans, packs and the current subscription in one call; Render uses both the
            // model and the subscription.
            catalog = await _api.GetCatalogAsync(_ct);
        }
        catch (AccountException ex) when (ex.StatusCode == 404)
        {
            return false; // servidor velho: painel antigo intacto
        }
        catch (OperationCanceledException)
        {
            return true;
        }
        catch (AccountException ex)
        {
            // Other account errors are shown in the panel, and true is returned, so the new panel
            // stays.
            Show(PurchasePageModel.Explain(ex.Code, ex.Message), true);
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao ler o catálogo de compras", ex);
            Show("Não foi possível carregar os planos: " + ex.Message, true);
            return true;
        }

        _catalog = catalog;
        // Every successful load rebuilds all cards, which is how actions show their new state
        // after they call LoadAsync.
        Render(PurchasePageModel.From(catalog), catalog.Subscription);
        return true;
    }

    private void Render(PurchasePageModel m, CurrentSubscription current)
    {
        // Full rebuild, so repeated loads never stack duplicate cards.
        _content.Children.Clear();
        // The subscription line and the unavailable notice appear only when the model provides
        // them.
        if (m.SubscriptionLine is { } line)
        {
            _content.Children.Add(new TextBlock { Text = line, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        }

        if (m.Unavailable is { } notice)
        {
            _content.Children.Add(new TextBlock
            {
                Text = notice, Foreground = _p.Error, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        _content.Children.Add(Heading("Assinaturas"));
        _content.Children.Add(Cards(m.Plans, current));
        // The pack section, with its payment-methods line, appears only when there is at least one
        // pack.
        if (m.Packs.Count > 0)
        {
            _content.Children.Add(Heading("Pacotes avulsos"));
            _content.Children.Add(Cards(m.Packs, current));
            _content.Children.Add(new TextBlock
            {
                Text = m.PackMethodsLine, FontSize = 11, Foreground = _p.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            });
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Cancel needs the current subscription to pass along, so it is left out when there is
        // none, even if the model asks for it.
        if (m.ShowCancel && current is not null)
        {
            actions.Children.Add(ActionButton("Cancelar assinatura", () => CancelAsync(current)));
        }
        if (m.ShowReactivate)
        {
            actions.Children.Add(ActionButton("Reativar", ReactivateAsync));
        }
        if (m.ShowPortal)
        {
            actions.Children.Add(ActionButton("Cartão e notas fiscais", PortalAsync));
        }
        // An empty actions row is not added, which avoids a blank gap.
        if (actions.Children.Count > 0)
        {
            _content.Children.Add(actions);
        }
    }

    private TextBlock Heading(string text) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4),
    };

    private WrapPanel Cards(IReadOnlyList<PurchaseRow> rows, CurrentSubscription current)
    {
        var wrap = new WrapPanel();
        foreach (var row in rows)
        {
            // A fixed width of 190 keeps cards in even columns inside the WrapPanel.
            var stack = new StackPanel { Width = 190 };
            stack.Children.Add(new TextBlock { Text = row.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (row.OldPrice is not null)
            {
                stack.Children.Add(OldPrice(row.OldPrice));
            }
            stack.Children.Add(new TextBlock { Text = row.Price, TextWrapping = TextWrapping.Wrap });
            if (row.Badge is not null)
            {
                stack.Children.Add(new Border
                {
                    Child = new TextBlock
                    {
                        Text = row.Badge, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = _p.Accent,
                    },
                    BorderBrush = _p.Accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(0, 2, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                });
            }
            stack.Children.Add(new TextBlock
            {
                Text = row.Detail, FontSize = 11, Foreground = _p.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            });

            var kind = row.Kind;
            // The lambda captures this row and current, so each card acts on its own product.
            var button = ActionButton(row.Button, () => OnRowAsync(row, current));
            button.IsEnabled = row.Enabled;
            button.Margin = new Thickness(0, 6, 0, 0);
            // Only purchase and immediate-change buttons are filled with the accent colour.
            if (kind is PurchaseButtonKind.Checkout or PurchaseButtonKind.ChangeNow)
            {
                button.Background = _p.Accent;
                button.Foreground = _p.AccentText;
                button.BorderBrush = _p.Accent;
            }
            stack.Children.Add(button);

            wrap.Children.Add(new Border
            {
                Child = stack,
                BorderBrush = row.Kind == PurchaseButtonKind.Current ? _p.Accent : _p.Border,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10), Margin = new Thickness(0, 0, 8, 8), Background = _p.Background,
            });
        }
        return wrap;
    }

    private TextBlock OldPrice(string text)
    {
        var block = new TextBlock { FontSize = 11, Foreground = _p.Muted, TextWrapping = TextWrapping.Wrap };
        // For "De 49,90" the result is "De " in plain text followed by a struck-through "49,90".
        // Any text without that prefix is struck through whole.
        var strike = text.StartsWith("De ", StringComparison.Ordinal);
        if (strike)
        {
            block.Inlines.Add(new Run("De "));
        }
        block.Inlines.Add(new Run(strike ? text["De ".Length..] : text) { TextDecorations = TextDecorations.Strikethrough });
        return block;
    }

    private Button ActionButton(string text, Func<Task> click)
    {
        var button = new Button
        {
            Content = text, Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        button.Click += async (_, _) =>
        {
            // While any action runs, clicks on every other action button return at once. _content
            // is also disabled, so the cards look inactive.
            if (_busy)
            {
                return;
            }
            _busy = true;
            _content.IsEnabled = false;
            try
            {
                await click();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AgentLog.Error("Falha na área de compra", ex);
                Show("Não foi possível concluir: " + ex.Message, true);
            }
            finally
            {
                // Runs even after an error, so the page never stays locked.
                _busy = false;
                _content.IsEnabled = true;
            }
        };
        return button;
    }

    /// <summary>
    /// Cada linha faz um pedido só: a assinatura atual não cria outra cobrança, e troca
    /// de plano cai na janela de confirmação antes de ir ao servidor.
    /// </summary>
    private Task OnRowAsync(PurchaseRow row, CurrentSubscription current)
    {
        switch (row.Kind)
        {
            case PurchaseButtonKind.Checkout:
                return CheckoutAsync(row.Id);
            case PurchaseButtonKind.ContactSales:
                ContactSales();
                return Task.CompletedTask;
            // Undo changes the plan back to the current one. No confirmation is asked, since
            // nothing new is bought.
            case PurchaseButtonKind.Undo when current is not null:
                return ChangeAsync(current.Plan, current);
            // The when guard applies to both kinds. Without a current subscription the row does
            // nothing, and the change is sent only when the user answers Yes.
            case PurchaseButtonKind.ChangeNow or PurchaseButtonKind.ChangeAtRenewal when current is not null:
                return Confirm(PurchasePageModel.ConfirmChange(row, current)) ? ChangeAsync(row.Id, current) : Task.CompletedTask;
            // Covers the Current kind and the cases without a subscription: no request.
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The dialog is modal to the owner window, so the click handler waits for the answer.
    /// </summary>
    private bool Confirm(string text) =>
        MessageBox.Show(_owner, text, "Obmetra", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <returns>Falso se o erro já foi mostrado e a página deve parar ali.</returns>
    private async Task<bool> CallAsync(Func<Task> call)
    {
        string termsLink = null;
        // TryCallAsync reports a terms link through this callback; it stays null unless the error
        // carries one.
        var error = await TryCallAsync(call, link => termsLink = link);
        // Mostra o aviso e depois abre a página dos termos: o cliente leu e lembrou.
        if (error is null)
        {
            return true;
        }
        // An empty string means the call was cancelled, so nothing is shown.
        if (error.Length > 0)
        {
            Show(error, true);
        }
        if (termsLink is not null)
        {
            // The terms page opens only after the message is set.
            OpenTermsPage(termsLink);
        }
        return false;
    }

    private static void OpenTermsPage(string url)
    {
        try
        {
            // A failure to open the terms page is only logged; the error message already shown
            // stays.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AgentLog.Info("Não foi possível abrir a página dos termos: " + ex.Message);
        }
    }

    /// <returns>Null se deu certo; texto de erro (vazio para cancelado) caso contrário.</returns>
    private static async Task<string> TryCallAsync(Func<Task> call, Action<string> termsLink = null)
    {
        try
        {
            await call();
            return null;
        }
        catch (OperationCanceledException)
        {
            return string.Empty;
        }
        catch (AccountException ex)
        {
            // ContactSales passes no callback, so a terms link found there is dropped.
            var link = PurchasePageModel.TermsLink(ex);
            if (link is not null)
            {
                termsLink?.Invoke(link);
            }
            return PurchasePageModel.Explain(ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha na compra", ex);
            return "Não foi possível concluir: " + ex.Message;
        }
    }

    private async Task CheckoutAsync(string product)
    {
        // Clears the previous message before a new attempt.
        Show(string.Empty, false);
        // The baseline is taken before checkout starts, so the watch can detect the change. It may
        // be null, and WatchAsync then reads its own.
        var before = await TrySnapshotAsync();
        if (_ct.IsCancellationRequested)
        {
            return;
        }
        CheckoutStart start = null;
        // Stops if the call failed (already shown) or the server returned no checkout.
        if (!await CallAsync(async () => start = await _api.StartCheckoutAsync(product, _ct)) || start is null)
        {
            return;
        }
        // If the link is rejected or the browser fails to open, no watch starts, since nothing was
        // opened to pay.
        if (!OpenUrl(start.Url))
        {
            return;
        }
        StartWatch("Conclua o pagamento no navegador. O saldo atualiza aqui sozinho.", null, before);
    }

    private async Task ChangeAsync(string plan, CurrentSubscription current)
    {
        Show(string.Empty, false);
        var before = await TrySnapshotAsync();
        if (_ct.IsCancellationRequested)
        {
            return;
        }
        PlanChangeResult result = null;
        if (!await CallAsync(async () => result = await _api.ChangePlanAsync(plan, _ct)) || result is null)
        {
            return;
        }
        // The server's result kind picks the message: undone, scheduled, pending payment, or
        // immediate change.
        if (result.Kind == "desfeita")
        {
            Show(PurchasePageModel.Undone(current.Name), false);
        }
        else if (PurchasePageModel.IsScheduled(result.Kind))
        {
            // Without a date from the server, the current renewal date is shown.
            Show(PurchasePageModel.Scheduled(result.At ?? current.RenewsAt), false);
        }
        else if (result.Kind == "pendente")
        {
            StartWatch(
                "O pagamento da diferença ficou pendente. Confira o cartão.",
                WebLinks.IsSecureWebLink(result.InvoiceUrl) ? result.InvoiceUrl : null,
                before);
        }
        else
        {
            StartWatch("Troca feita. O saldo da diferença entra aqui em instantes.", null, before);
        }
        // Reloads the cards after any handled result. The watch keeps running, since its controls
        // live outside _content.
        await LoadAsync();
    }

    private async Task CancelAsync(CurrentSubscription current)
    {
        var confirm = new CancelSubscriptionWindow(_p, PurchasePageModel.ConfirmCancel(current)) { Owner = _owner };
        // ShowDialog returns a nullable bool; closing or declining gives false or null, and
        // nothing is sent.
        if (confirm.ShowDialog() != true)
        {
            return;
        }
        DateTimeOffset? until = null;
        // The end date may come back null; Canceled receives it as is.
        if (!await CallAsync(async () => until = await _api.CancelSubscriptionAsync(_ct)))
        {
            return;
        }
        Show(PurchasePageModel.Canceled(until), false);
        await LoadAsync();
    }

    private async Task ReactivateAsync()
    {
        if (!await CallAsync(() => _api.ReactivateSubscriptionAsync(_ct)))
        {
            return;
        }
        Show("Assinatura reativada. Ela renova normalmente.", false);
        await LoadAsync();
    }

    private async Task PortalAsync()
    {
        string url = null;
        // Nothing opens when the call fails or returns no address.
        if (!await CallAsync(async () => url = await _api.OpenPortalAsync(_ct)) || url is null)
        {
            return;
        }
        OpenUrl(url);
    }

    private void ContactSales()
    {
        var window = new SalesContactWindow(_p) { Owner = _owner };
        // The window awaits this delegate. Returning false keeps it open with the error, and true
        // lets it finish after the panel shows the thanks.
        window.Send = async contact =>
        {
            // A cancelled call gives an empty, non-null error, so it also returns false.
            var error = await TryCallAsync(() => _api.ContactSalesAsync(contact, _ct));
            if (error is not null)
            {
                window.ShowError(error);
                return false;
            }
            Show("Recebemos seu pedido. Respondemos por e-mail em até 2 dias úteis.", false);
            return true;
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Never throws: cancellation or failure gives null, so a purchase can go on without a
    /// baseline.
    /// </summary>
    private async Task<AccountSnapshot> TrySnapshotAsync()
    {
        try
        {
            return await _snapshot(_ct);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            AgentLog.Info("Saldo antes da compra não lido: " + ex.Message);
            return null;
        }
    }

    private static async Task<AccountSnapshot> ReadAccountAsync(CancellationToken ct)
    {
        var state = AccountStore.Load();
        // With no saved token, an AccountException asking the user to sign in is thrown; callers
        // log it or treat it as a watch failure.
        var token = state.GetToken() ?? throw new AccountException("Entre na sua conta Obmetra em Configurações > Conta.", true);
        using var client = new AccountClient(state.GetServerUrl());
        var account = await client.GetAccountAsync(token, ct);
        // Only the balance in cents and the plan id go into the snapshot compared by the watcher.
        return new AccountSnapshot(account.BalanceCents, account.PlanId);
    }

    private void StopWatch()
    {
        var previous = _watch;
        // The field is cleared before cancelling, so the WatchAsync being stopped no longer counts
        // as current.
        _watch = null;
        if (previous is null)
        {
            return;
        }
        previous.Cancel();
        previous.Dispose();
    }

    private void StartWatch(string text, string invoiceUrl, AccountSnapshot before)
    {
        StopWatch();
        // Linked to the panel token, so cancelling the panel also ends this watch.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_ct);
        _watch = cts;
        _invoiceUrl = invoiceUrl;
        _wait.Text = text;
        _wait.Foreground = _p.Muted;
        _wait.Visibility = Visibility.Visible;
        _invoice.Visibility = invoiceUrl is null ? Visibility.Collapsed : Visibility.Visible;
        // Fire-and-forget; WatchAsync catches its own exceptions and updates the UI itself.
        _ = WatchAsync(before, cts);
    }

    /// <summary>
    /// Espera o saldo subir (Pix confirma rápido; Boleto pode levar 1 dia útil).
    /// </summary>
    private async Task WatchAsync(AccountSnapshot before, CancellationTokenSource cts)
    {
        PurchaseWatchResult result;
        try
        {
            // Without a baseline taken earlier, one is read here. If that read fails, the catch
            // below treats it like a timeout.
            var baseline = before ?? await _snapshot(cts.Token);
            result = await PurchaseWatcher.WaitAsync(_snapshot, baseline, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A stopped watch leaves the UI alone; whoever stopped it owns the wait line.
            return;
        }
        catch (Exception ex)
        {
            AgentLog.Info("Espera do pagamento interrompida: " + ex.Message);
            // Other errors fall through to the "not yet confirmed" message below instead of being
            // shown as failures.
            result = new PurchaseWatchResult(PurchaseWatchOutcome.TimedOut, null);
        }

        // Se o cliente já trocou de página (ou saiu), o resultado some quieto.
        if (!ReferenceEquals(_watch, cts))
        {
            return;
        }
        _watch = null;
        cts.Dispose();
        _wait.Visibility = Visibility.Collapsed;
        _invoice.Visibility = Visibility.Collapsed;

        // Success needs an outcome other than TimedOut and a snapshot. PlanOnly means the plan
        // changed before the balance did.
        if (result.Outcome != PurchaseWatchOutcome.TimedOut && result.Snapshot is { } after)
        {
            var doneText = result.Outcome == PurchaseWatchOutcome.PlanOnly
                ? "Plano ativado. O saldo entra em instantes; atualize a página se não aparecer."
                : PurchasePageModel.Paid(after.BalanceCents);
            _invoiceUrl = null;
            try
            {
                try
                {
                    // A failed account refresh is only logged and does not block the reload.
                    // Cancellation reaches the outer catch and ends quietly.
                    await AccountStore.RefreshAsync(_ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AgentLog.Info("Conta não atualizada após a compra: " + ex.Message);
                }
                await _reload();
                await LoadAsync();
                // Shown last, so it replaces any message set during LoadAsync.
                Show(doneText, false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AgentLog.Error("Falha ao atualizar depois da compra", ex);
                // The payment was detected, so the success text is shown even when refreshing
                // failed.
                Show(doneText, false);
            }
            return;
        }

        Show("Ainda não recebemos a confirmação. Boleto e Pix podem levar até 1 dia útil; o saldo entra assim que o banco confirmar.", false);
    }

    private void Show(string text, bool error)
    {
        _message.Text = text;
        _message.Foreground = error ? _p.Error : _p.Success;
        // An empty text hides the line; callers pass string.Empty to clear it.
        _message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private bool OpenUrl(string url)
    {
        // Links that WebLinks.IsSecureWebLink rejects are logged, shown as an error and not
        // opened; false tells CheckoutAsync not to start a watch.
        if (!WebLinks.IsSecureWebLink(url))
        {
            AgentLog.Info("Endereço de pagamento recusado (só https): " + url);
            Show("O endereço de pagamento não é seguro (https) e não foi aberto.", true);
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao abrir o navegador", ex);
            Show("Não foi possível abrir o navegador: " + ex.Message, true);
            return false;
        }
    }

}
