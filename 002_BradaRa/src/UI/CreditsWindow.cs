/*
 * Implements a WPF window for the account's plans and credits, where the account owner and an
 * ordinary member see different controls. The constructor builds every tab up front. The Loaded
 * event then calls ReloadAsync, which fetches the statement and caps, turns them into a
 * CreditsPageModel and pushes that into the balance, caps and Ultra controls. For the owner it
 * also probes the in-app purchase panel once and loads the member list. Every server call shares
 * one CancellationTokenSource that is cancelled when the window closes, and each handler swallows
 * that cancellation. Buttons run their async work through the Func<Task> overload of MakeButton,
 * which blocks double clicks and logs any failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.Credits;
using BradaRa.Infrastructure;
using BradaRa.Loader;

namespace BradaRa.UI;

/// <summary>
/// Planos e créditos. Duas visões: o dono gerencia recargas, confirmação de preço,
/// tetos, Ultra e equipe; o membro vê quanto consumiu e pede recarga.
/// </summary>
public sealed class CreditsWindow : Window
{
    /// <summary>
    /// Credits, caps, Ultra, team and top-up calls all go through this API; each call receives
    /// _cts.Token.
    /// </summary>
    private readonly ICreditsApi _api;
    /// <summary>
    /// Null means there is no in-app purchase channel, so an owner gets the website path instead of
    /// a PurchasePanel.
    /// </summary>
    private readonly IPurchaseApi? _purchases;
    private readonly AccountState _account;
    /// <summary>
    /// Optional callback raised after a purchase, a caps save or an Ultra change, so the caller can
    /// refresh its own view.
    /// </summary>
    private readonly Action? _changed;
    private readonly Palette _p = Palette.Light();
    /// <summary>
    /// Cancelled in the Closed handler, so requests still in flight end with
    /// OperationCanceledException, which every handler here ignores.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Read once from AccountState in the constructor; it decides whether the Team tab exists and
    /// which purchase and Ultra views are built.
    /// </summary>
    private readonly bool _isOwner;

    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _balance = new() { FontSize = 28, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 6) };
    private readonly StackPanel _lots = new();
    private readonly StackPanel _statement = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The single container for the purchase area; its Child is replaced wholesale when the flow
    /// falls back to the website path, and FocusPurchase scrolls it into view.
    /// </summary>
    private readonly Border _purchaseSlot = new()
    {
        Name = "PurchaseSlot",
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12),
        Margin = new Thickness(0, 8, 0, 0),
    };
    /// <summary>
    /// One shared feedback block for top-up requests and for opening the account page; it has to be
    /// detached before being re-added to a new parent.
    /// </summary>
    private readonly TextBlock _topUpMessage = new() { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TabControl _tabs = new() { Margin = new Thickness(12) };
    /// <summary>
    /// Kept so FocusPurchase can select this tab after construction.
    /// </summary>
    private TabItem? _purchaseTab;
    /// <summary>
    /// Present only for an owner with a purchase API, and reset to null once the probe fails.
    /// </summary>
    private PurchasePanel? _purchasePanel;
    /// <summary>
    /// Makes the panel's LoadAsync probe run only once, on the first successful reload, not on
    /// every refresh.
    /// </summary>
    private bool _purchaseLoaded;

    /// <summary>
    /// Caps are typed in reais, while the model carries them as nullable cents; see CapText and
    /// CreditsPageModel.ParseCaps.
    /// </summary>
    private readonly TextBox _capLeve = CapBox(), _capAlto = CapBox(), _capExtremo = CapBox(), _capUltra = CapBox();
    private readonly TextBox _capConfirm = CapBox(), _capDaily = CapBox();
    private readonly TextBlock _capMessage = new() { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    private readonly StackPanel _ultraPanel = new();
    private readonly TextBlock _ultraMessage = new() { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

    private readonly StackPanel _members = new();
    private readonly TextBox _inviteEmail = new() { Padding = new Thickness(4), MinWidth = 260 };
    private readonly TextBlock _teamMessage = new() { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Date range for the team consumption view and the CSV export; it starts at the last 30 days,
    /// and either picker may be cleared, which yields null.
    /// </summary>
    private readonly DatePicker _from = new();
    private readonly DatePicker _to = new();
    private readonly StackPanel _consumption = new();

    /// <summary>
    /// Re-entry guard for ReloadAsync. A reload requested while another one runs is dropped, not
    /// queued.
    /// </summary>
    private bool _loading;

    public CreditsWindow(
        ICreditsApi api,
        IPurchaseApi? purchases,
        AccountState account,
        Action? changed = null,
        bool focusPurchase = false
    )
    {
        _api = api;
        _purchases = purchases;
        _account = account;
        _changed = changed;
        // Fixed for the window's lifetime, so a role change only shows after the window is
        // reopened.
        _isOwner = account.IsOwner;

        Title = "Arqevik - Planos e créditos";
        Icon = Brand.MarkImage();
        Width = 720;
        Height = 640;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _p.Background;
        Foreground = _p.Text;

        // With today as 10 March, the range starts at 8 February and ends on 10 March.
        var today = DateTime.Today;
        _to.SelectedDate = today;
        _from.SelectedDate = today.AddDays(-30);

        // The order of tabs matters: _purchaseTab must exist before FocusPurchase can select it,
        // and the Team tab is appended only for the owner.
        _tabs.Items.Add(Page("Saldo e extrato", BalancePage()));
        _purchaseTab = Page("Planos e pacotes", PurchasePage());
        _tabs.Items.Add(_purchaseTab);
        _tabs.Items.Add(Page("Tetos e confirmação", CapsPage()));
        _tabs.Items.Add(Page("Raciocínio Ultra", UltraPage()));
        if (_isOwner)
        {
            _tabs.Items.Add(Page("Equipe", TeamPage()));
        }
        Content = _tabs;

        // An async void event handler. Anything thrown here that is not caught would be re-raised
        // on the dispatcher, so the whole body is wrapped and failures become a logged status
        // line.
        Loaded += async (_, _) =>
        {
            try
            {
                // Focusing before the first await lets the purchase tab show up selected at once
                // while the data is still loading.
                if (focusPurchase)
                {
                    FocusPurchase();
                }
                await ReloadAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AgentLog.Error("Falha ao abrir Planos e créditos", ex);
                SetStatus("Não foi possível carregar os créditos: " + ex.Message, true);
            }
        };
        // Every pending call sees cancellation once the window is closed; later clicks on a closed
        // window would also get an already-cancelled token.
        Closed += (_, _) => _cts.Cancel();
    }

    /// <summary>
    /// Seleciona a aba de planos e pacotes e mostra a área de compra.
    /// </summary>
    public void FocusPurchase()
    {
        // This guard covers any call that comes before the tab exists.
        if (_purchaseTab == null)
        {
            return;
        }
        _tabs.SelectedItem = _purchaseTab;
        // Deferred at Loaded priority so that BringIntoView runs after the newly selected tab's
        // content has been laid out; called straight away, the slot may not be in the visual tree
        // yet.
        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                // Leva a área de planos e pacotes para a vista da página aberta.
                _purchaseSlot.BringIntoView();
            }),
            System.Windows.Threading.DispatcherPriority.Loaded
        );
    }

    private static TextBox CapBox() => new() { Padding = new Thickness(4), Width = 110 };

    /// <summary>
    /// Wraps each page in a vertical-only ScrollViewer, so long content wraps instead of scrolling
    /// sideways.
    /// </summary>
    private static TabItem Page(string header, UIElement content)
    {
        return new TabItem
        {
            Header = new TextBlock { Text = header, Padding = new Thickness(6, 2, 6, 2) },
            Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(12, 4, 12, 12),
            },
        };
    }

    /// <summary>
    /// Full refresh. The statement and caps load one after the other, the model is rebuilt, the
    /// purchase panel is probed once, and members load for the owner. Each failure turns into a
    /// status message rather than an exception.
    /// </summary>
    private async Task ReloadAsync()
    {
        // A concurrent call returns here at once, without waiting for the running reload to
        // finish.
        if (_loading)
        {
            return;
        }
        _loading = true;
        SetStatus("Carregando...", false);
        try
        {
            var statement = await _api.GetCreditsAsync(_cts.Token);
            var caps = await _api.GetCapsAsync(_cts.Token);
            // The Ultra flag comes from the caps response, not from AccountState. A reload
            // therefore shows the server's view even if the local account is stale.
            ShowModel(CreditsPageModel.From(statement, caps, _isOwner, caps.UltraEnabled));
            // The flag is set before awaiting the probe, so a reload that overlaps it cannot start
            // a second one.
            if (_purchasePanel != null && !_purchaseLoaded)
            {
                _purchaseLoaded = true;
                var loaded = await _purchasePanel.LoadAsync();
                // If LoadAsync reports false, the owner loses the in-app panel for this window and
                // gets the website button instead.
                if (!loaded)
                {
                    ShowWebsitePurchase();
                }
            }
            if (_isOwner)
            {
                await LoadMembersAsync();
            }
            // An empty text hides the status line (see SetStatus).
            SetStatus(string.Empty, false);
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            SetStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao carregar créditos", ex);
            SetStatus("Não foi possível carregar os créditos: " + ex.Message, true);
        }
        finally
        {
            // Reset in finally so a failed or cancelled reload does not lock out the Refresh
            // button for good.
            _loading = false;
        }
    }

    /// <summary>
    /// Muted colour for progress and red for errors. This differs from Message, which uses the
    /// success colour for text that is not an error.
    /// </summary>
    private void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? _p.Error : _p.Muted;
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the balance, the lots and the statement rows from scratch, then refreshes the cap
    /// boxes and rebuilds the Ultra section. Any unsaved edits in the cap boxes are therefore
    /// overwritten on every reload.
    /// </summary>
    private void ShowModel(CreditsPageModel m)
    {
        _balance.Text = m.BalanceLine;
        _lots.Children.Clear();
        foreach (var lot in m.Lots)
        {
            _lots.Children.Add(Row(lot.Label, lot.Amount, lot.Expires));
        }
        _statement.Children.Clear();
        // The hint is added only when there are no rows, so the foreach after it adds nothing.
        if (m.Statement.Count == 0)
        {
            _statement.Children.Add(Hint("Nenhum lançamento ainda."));
        }
        foreach (var row in m.Statement)
        {
            // Three columns: a fixed 96-pixel date, a description that fills and wraps, and the
            // amount sized to its content. Negative amounts are coloured as errors.
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var date = new TextBlock { Text = row.Date, Foreground = _p.Muted };
            var text = new TextBlock { Text = row.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) };
            var amount = new TextBlock
            {
                Text = row.Amount,
                FontWeight = FontWeights.SemiBold,
                Foreground = row.Negative ? _p.Error : _p.Text,
            };
            Grid.SetColumn(text, 1);
            Grid.SetColumn(amount, 2);
            grid.Children.Add(date);
            grid.Children.Add(text);
            grid.Children.Add(amount);
            _statement.Children.Add(grid);
        }
        ShowCaps(m.Caps);
        RenderUltra(m);
    }

    private void ShowCaps(CapSettings c)
    {
        _capLeve.Text = CapText(c.Leve);
        _capAlto.Text = CapText(c.Alto);
        _capExtremo.Text = CapText(c.Extremo);
        _capUltra.Text = CapText(c.Ultra);
        _capConfirm.Text = CapText(c.ConfirmAbove);
        _capDaily.Text = CapText(c.UltraDaily);
    }

    /// <summary>
    /// Null means "use the server default" and shows as an empty box. A value such as 12345 cents
    /// becomes 123.45m and is passed to Money.Number with 2 decimals.
    /// </summary>
    private static string CapText(long? cents) => cents is { } v ? Money.Number(v / 100m, 2) : string.Empty;

    // Saldo e extrato
    private UIElement BalancePage()
    {
        var panel = new StackPanel();
        _title.Text = _isOwner ? "Saldo e extrato da conta" : "Seu consumo e os créditos da conta";
        panel.Children.Add(_title);
        panel.Children.Add(_balance);
        panel.Children.Add(_lots);
        // Shares the _loading guard, so clicking this during the initial load does nothing;
        // MakeButton also disables the button while it runs.
        var refresh = MakeButton("Atualizar", async () => await ReloadAsync());
        refresh.Margin = new Thickness(0, 10, 0, 0);
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(refresh);
        panel.Children.Add(_status);
        panel.Children.Add(Label("Extrato (últimos 50 lançamentos)"));
        panel.Children.Add(_statement);
        return panel;
    }

    /// <summary>
    /// A generic three-column row (label, right-aligned amount, muted note), used for credit lots
    /// and for the per-person and per-project consumption lines.
    /// </summary>
    private UIElement Row(string label, string amount, string note)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        var name = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
        var value = new TextBlock { Text = amount, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right };
        var when = new TextBlock { Text = note, Foreground = _p.Muted, Margin = new Thickness(12, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(value, 1);
        Grid.SetColumn(when, 2);
        grid.Children.Add(name);
        grid.Children.Add(value);
        grid.Children.Add(when);
        return grid;
    }

    // Planos e créditos: o dono compra no próprio painel; se a sondagem falhar,
    // cai no caminho pelo site. Quem não é dono só pede recarga.
    private UIElement PurchasePage()
    {
        // Three cases: an owner with a purchase API gets the in-app panel, an owner without one
        // gets the website link, and a member gets a top-up request button.
        var panel = new StackPanel();
        _purchaseSlot.BorderBrush = _p.Border;
        _purchaseSlot.Background = _p.Surface;
        var holder = new StackPanel();
        if (_isOwner && _purchases is not null)
        {
            // ReloadAfterPurchaseAsync is handed to the panel as its completion callback, so a
            // finished purchase refreshes balances here.
            _purchasePanel = new PurchasePanel(this, _purchases, _p, _cts.Token, ReloadAfterPurchaseAsync);
            holder.Children.Add(new TextBlock
            {
                Text = "Planos e pacotes",
                FontWeight = FontWeights.SemiBold,
            });
            holder.Children.Add(_purchasePanel);
            holder.Children.Add(_topUpMessage);
        }
        else if (_isOwner)
        {
            WebsitePurchase(holder);
        }
        else
        {
            // Shows a generic description when AccountState has no owner e-mail.
            var owner = string.IsNullOrWhiteSpace(_account.AccountOwnerEmail)
                ? "dono da conta"
                : _account.AccountOwnerEmail;
            holder.Children.Add(new TextBlock
            {
                Text = "Só o dono da conta (" + owner + ") compra créditos.",
                TextWrapping = TextWrapping.Wrap,
            });
            var ask = MakeButton("Pedir recarga ao dono", async () => await RequestTopUpAsync());
            ask.Margin = new Thickness(0, 10, 0, 0);
            ask.HorizontalAlignment = HorizontalAlignment.Left;
            holder.Children.Add(ask);
            holder.Children.Add(_topUpMessage);
        }
        _purchaseSlot.Child = holder;
        panel.Children.Add(_purchaseSlot);
        return panel;
    }

    /// <summary>
    /// Adds the website heading, hint, button and the shared _topUpMessage to the given panel. The
    /// caller has to make sure _topUpMessage has no other parent first.
    /// </summary>
    private void WebsitePurchase(StackPanel slot)
    {
        slot.Children.Add(new TextBlock { Text = "Planos e pacotes", FontWeight = FontWeights.SemiBold });
        slot.Children.Add(
            Hint("Veja os planos, troque de plano ou compre pacotes de créditos avulsos na sua conta.")
        );
        var see = MakeButton("Ver planos e pacotes", () => OpenAccountPage());
        see.Margin = new Thickness(0, 10, 0, 0);
        see.HorizontalAlignment = HorizontalAlignment.Left;
        slot.Children.Add(see);
        slot.Children.Add(_topUpMessage);
    }

    /// <summary>
    /// The fallback after a failed purchase probe. It drops the panel reference and replaces the
    /// slot's content with the website path.
    /// </summary>
    private void ShowWebsitePurchase()
    {
        _purchasePanel = null;
        // A WPF element can only have one logical parent. Without this removal, adding
        // _topUpMessage to the new panel would throw InvalidOperationException.
        if (_purchaseSlot.Child is StackPanel old)
        {
            // _topUpMessage pertence ao painel e reaparece no caminho pelo site.
            old.Children.Remove(_topUpMessage);
        }
        var slot = new StackPanel();
        WebsitePurchase(slot);
        _purchaseSlot.Child = slot;
    }

    /// <summary>
    /// Marks the panel as loaded so the reload below does not probe it again. It then refreshes and
    /// notifies the caller, and a failing callback is only logged.
    /// </summary>
    private async Task ReloadAfterPurchaseAsync()
    {
        _purchaseLoaded = true;
        // If a reload is already running, this call returns at once because of the _loading guard.
        await ReloadAsync();
        try
        {
            _changed?.Invoke();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao atualizar o painel depois da compra", ex);
        }
    }

    /// <summary>
    /// Member-only action. The code "pedido_recente" is turned into a friendlier "already requested
    /// today" message, and any other AccountException text is shown as it is.
    /// </summary>
    private async Task RequestTopUpAsync()
    {
        try
        {
            await _api.RequestTopUpAsync(_cts.Token);
            Message(_topUpMessage, "Pedido enviado ao dono da conta.", error: false);
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            Message(
                _topUpMessage,
                ex.Code == "pedido_recente"
                    ? "Você já pediu uma recarga hoje. O dono da conta já foi avisado."
                    : ex.Message,
                error: true
            );
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao pedir recarga", ex);
            Message(_topUpMessage, "Não foi possível enviar o pedido: " + ex.Message, error: true);
        }
    }

    private void OpenAccountPage()
    {
        // A stored AccountUrl takes priority; otherwise the server URL plus "/conta" is used. Both
        // go through the https check below.
        var url = !string.IsNullOrWhiteSpace(_account.AccountUrl)
            ? _account.AccountUrl!
            : _account.GetServerUrl() + "/conta";
        // Defesa em profundidade: abrimos só o endereço da conta, e só se vier por
        // https. Um AccountUrl adulterado em disco não pode fazer o navegador abrir
        // um endereço qualquer.
        if (!WebLinks.IsSecureWebLink(url))
        {
            AgentLog.Info("Endereço da conta recusado (só https): " + url);
            Message(
                _topUpMessage,
                "O endereço da conta não é seguro (https) e não foi aberto. Fale com o suporte do Arqevik.",
                error: true
            );
            return;
        }
        try
        {
            // UseShellExecute hands the URL to the system's default handler, which is normally the
            // browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao abrir o navegador", ex);
            Message(_topUpMessage, "Não foi possível abrir o navegador: " + ex.Message, error: true);
        }
    }

    // Tetos e confirmação
    private UIElement CapsPage()
    {
        // The Caps tab is built for members too. The Save button is shown to everyone, and
        // whatever the server answers, including an AccountException, goes to _capMessage.
        var panel = new StackPanel();
        panel.Children.Add(Hint("Teto é o máximo que um pedido pode gastar; ao atingi-lo, o Arqevik pausa e pergunta. Valores em reais; campo vazio usa o padrão do servidor."));
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rows = new[]
        {
            ("Raciocínio Leve (R$)", (TextBox)_capLeve),
            ("Raciocínio Alto (R$)", _capAlto),
            ("Raciocínio Extremo (R$)", _capExtremo),
            ("Raciocínio Ultra (R$)", _capUltra),
            ("Pedir confirmação acima de (R$)", _capConfirm),
            ("Limite diário do Ultra (R$)", _capDaily),
        };
        // Each pair goes on its own Auto-height row: the label in column 0 and the box in column
        // 1.
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = rows[i].Item1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
            rows[i].Item2.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(label, i);
            Grid.SetRow(rows[i].Item2, i);
            Grid.SetColumn(rows[i].Item2, 1);
            grid.Children.Add(label);
            grid.Children.Add(rows[i].Item2);
        }
        panel.Children.Add(grid);
        var save = MakeButton("Salvar", async () => await SaveCapsAsync());
        // The Save button is docked left and the message fills the rest, because LastChildFill
        // applies to _capMessage, which is added last.
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = true };
        DockPanel.SetDock(save, Dock.Left);
        row.Children.Add(save);
        row.Children.Add(_capMessage);
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>
    /// Local parsing runs first: if ParseCaps returns null, nothing is sent, and its error text (or
    /// a generic one) is shown.
    /// </summary>
    private async Task SaveCapsAsync()
    {
        var caps = CreditsPageModel.ParseCaps(_capLeve.Text, _capAlto.Text, _capExtremo.Text, _capUltra.Text, _capConfirm.Text, _capDaily.Text, out var error);
        if (caps is null)
        {
            Message(_capMessage, error ?? "Valores inválidos.", error: true);
            return;
        }
        try
        {
            var saved = await _api.SaveCapsAsync(caps, _cts.Token);
            // Shows the caps as the server returned them, not as typed, so the boxes reflect
            // whatever the server stored.
            ShowCaps(saved);
            Message(_capMessage, "Tetos salvos.", error: false);
            _changed?.Invoke();
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            Message(_capMessage, ex.Message, error: true);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao salvar tetos", ex);
            Message(_capMessage, "Não foi possível salvar: " + ex.Message, error: true);
        }
    }

    // Raciocínio Ultra
    private UIElement UltraPage()
    {
        var panel = new StackPanel();
        panel.Children.Add(Hint("O Ultra é o nível de raciocínio mais caro, para tarefas muito complexas. Só o dono da conta ativa."));
        panel.Children.Add(_ultraPanel);
        panel.Children.Add(_ultraMessage);
        return panel;
    }

    /// <summary>
    /// Rebuilds the Ultra section from the model. A member sees only the state, an owner with Ultra
    /// on gets a Disable button, and an owner with it off gets the two-step activation form.
    /// </summary>
    private void RenderUltra(CreditsPageModel m)
    {
        _ultraPanel.Children.Clear();
        if (!m.IsOwner)
        {
            _ultraPanel.Children.Add(new TextBlock { Text = m.UltraEnabled ? "Estado: ativado." : "Estado: desativado.", Margin = new Thickness(0, 10, 0, 0) });
            _ultraPanel.Children.Add(Hint("Só o dono da conta ativa o Ultra."));
            return;
        }
        if (m.UltraEnabled)
        {
            _ultraPanel.Children.Add(new TextBlock { Text = "Ativado", FontWeight = FontWeights.SemiBold, Foreground = _p.Success, Margin = new Thickness(0, 10, 0, 0) });
            var off = MakeButton("Desativar", async () => await SetUltraAsync(false, string.Empty));
            off.Margin = new Thickness(0, 8, 0, 0);
            off.HorizontalAlignment = HorizontalAlignment.Left;
            _ultraPanel.Children.Add(off);
            return;
        }
        var agree = new CheckBox
        {
            Content = new TextBlock { Text = "Entendo que o Ultra é o nível mais caro, cerca de 2,5× o Extremo, para tarefas muito complexas", TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 10, 0, 0),
        };
        var typed = new TextBox { Padding = new Thickness(4), Width = 140, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        // Starts disabled. Sync enables it only when the box is ticked and IsUltraConfirmation
        // accepts the typed text; the label asks for "ULTRA".
        var activate = MakeButton("Ativar", async () => await SetUltraAsync(true, typed.Text));
        activate.IsEnabled = false;
        activate.Margin = new Thickness(0, 8, 0, 0);
        activate.HorizontalAlignment = HorizontalAlignment.Left;
        // This local function captures the controls of this render. Each RenderUltra call creates
        // new controls and handlers, and the old ones are thrown away with Children.Clear.
        void Sync()
        {
            activate.IsEnabled = agree.IsChecked == true && CreditsPageModel.IsUltraConfirmation(typed.Text);
        }
        agree.Click += (_, _) => Sync();
        typed.TextChanged += (_, _) => Sync();
        _ultraPanel.Children.Add(agree);
        _ultraPanel.Children.Add(Label("Digite ULTRA para ativar"));
        _ultraPanel.Children.Add(typed);
        _ultraPanel.Children.Add(activate);
    }

    /// <summary>
    /// Enabling sends the typed confirmation and disabling sends nothing extra. After that, local
    /// state is refreshed, the caller is notified and the page is reloaded, in that order, before
    /// the result is shown.
    /// </summary>
    private async Task SetUltraAsync(bool enable, string typed)
    {
        try
        {
            if (enable)
            {
                await _api.EnableUltraAsync(typed, _cts.Token);
            }
            else
            {
                await _api.DisableUltraAsync(_cts.Token);
            }
            // Ativar ou desativar o Ultra muda a conta no servidor: atualize o estado local para
            // a janela de créditos e a mensagem não seguirem com a visão de antes.
            try
            {
                await AccountStore.RefreshAsync(_cts.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AgentLog.Info("Conta não atualizada após o Ultra: " + ex.Message);
            }
            _changed?.Invoke();
            // The reload re-renders the Ultra section through RenderUltra, using the UltraEnabled
            // flag from the fresh caps.
            await ReloadAsync();
            Message(_ultraMessage, enable ? "Ultra ativado." : "Ultra desativado.", error: false);
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            Message(_ultraMessage, ex.Message, error: true);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao alterar o Ultra", ex);
            Message(_ultraMessage, "Não foi possível concluir: " + ex.Message, error: true);
        }
    }

    // Equipe
    private UIElement TeamPage()
    {
        // Owner-only page: the member list, an invite box, and a date-range consumption view with
        // CSV export, all reporting through _teamMessage.
        var panel = new StackPanel();
        panel.Children.Add(Label("Membros"));
        panel.Children.Add(_members);
        panel.Children.Add(Label("Convidar pessoa"));
        var invite = new StackPanel { Orientation = Orientation.Horizontal };
        invite.Children.Add(_inviteEmail);
        var send = MakeButton("Convidar", async () => await InviteAsync());
        send.Margin = new Thickness(8, 0, 0, 0);
        invite.Children.Add(send);
        panel.Children.Add(invite);
        panel.Children.Add(_teamMessage);
        panel.Children.Add(Label("Consumo por período"));
        var period = new StackPanel { Orientation = Orientation.Horizontal };
        period.Children.Add(new TextBlock { Text = "De ", VerticalAlignment = VerticalAlignment.Center });
        period.Children.Add(_from);
        period.Children.Add(new TextBlock { Text = " até ", VerticalAlignment = VerticalAlignment.Center });
        period.Children.Add(_to);
        var show = MakeButton("Ver consumo", async () => await ShowConsumptionAsync());
        show.Margin = new Thickness(8, 0, 0, 0);
        var export = MakeButton("Exportar CSV", async () => await ExportCsvAsync());
        export.Margin = new Thickness(8, 0, 0, 0);
        period.Children.Add(show);
        period.Children.Add(export);
        panel.Children.Add(period);
        panel.Children.Add(_consumption);
        return panel;
    }

    /// <summary>
    /// Rebuilds the member rows. Exceptions are not caught here, so they go to whichever caller is
    /// running: ReloadAsync or RemoveAsync.
    /// </summary>
    private async Task LoadMembersAsync()
    {
        var members = await _api.GetMembersAsync(_cts.Token);
        _members.Children.Clear();
        foreach (var member in members)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            // Role "dono" in any casing marks the owner, and the owner row gets no Remove button.
            var isOwner = string.Equals(member.Role, "dono", StringComparison.OrdinalIgnoreCase);
            if (!isOwner)
            {
                // The Remove button is added first and docked right, so the text block added after
                // it fills the remaining width.
                var remove = MakeButton("Remover", async () => await RemoveAsync(member));
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
            }
            // MinValue means no join date is known, so the "desde" part is left out. Otherwise it
            // shows the local date as dd/MM/yyyy.
            var since = member.Since == DateTimeOffset.MinValue
                ? string.Empty
                : " · desde " + member.Since.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            row.Children.Add(new TextBlock
            {
                Text = $"{member.Name} · {member.Email} · {(isOwner ? "dono" : "membro")}{since}",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            _members.Children.Add(row);
        }
    }

    private async Task RemoveAsync(TeamMember member)
    {
        // Falls back to the e-mail when the name is blank, both in the prompt and in the success
        // message.
        var name = string.IsNullOrWhiteSpace(member.Name) ? member.Email : member.Name;
        // Nothing is sent unless the user answers Yes.
        if (MessageBox.Show(this, $"Remover {name}? Ele perde o acesso na hora; o consumo dele continua no relatório.", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            await _api.RemoveMemberAsync(member.Id, _cts.Token);
            // Only the member list is reloaded, not balances or consumption.
            await LoadMembersAsync();
            Message(_teamMessage, $"{name} foi removido da equipe.", error: false);
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            Message(_teamMessage, ex.Message, error: true);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao remover membro", ex);
            Message(_teamMessage, "Não foi possível remover: " + ex.Message, error: true);
        }
    }

    private async Task InviteAsync()
    {
        // Only surrounding whitespace is removed here; checking the format is left to the server,
        // and its "email_invalido" code is mapped below.
        var email = _inviteEmail.Text.Trim();
        if (email.Length == 0)
        {
            Message(_teamMessage, "Digite o e-mail da pessoa.", error: true);
            return;
        }
        try
        {
            await _api.InviteAsync(email, _cts.Token);
            // The box is cleared only after the server accepts, so on failure the typed address
            // stays there for another try.
            _inviteEmail.Text = string.Empty;
            Message(_teamMessage, $"Convite enviado para {email}.", error: false);
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            // Known server codes get fixed Portuguese texts, and any other code shows the
            // exception's own message.
            var text = ex.Code switch
            {
                "email_invalido" => "Esse e-mail não parece válido.",
                "ja_e_membro" => "Essa pessoa já faz parte da equipe.",
                "email_indisponivel" => "O envio de e-mails está indisponível agora. Tente de novo mais tarde.",
                _ => ex.Message,
            };
            Message(_teamMessage, text, error: true);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao convidar", ex);
            Message(_teamMessage, "Não foi possível convidar: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// A cleared picker gives null, which is passed on to the API as an open end of the range.
    /// </summary>
    private (DateOnly? From, DateOnly? To) Period()
    {
        var from = _from.SelectedDate is { } f ? DateOnly.FromDateTime(f) : (DateOnly?)null;
        var to = _to.SelectedDate is { } t ? DateOnly.FromDateTime(t) : (DateOnly?)null;
        return (from, to);
    }

    private async Task ShowConsumptionAsync()
    {
        var (from, to) = Period();
        try
        {
            Message(_teamMessage, "Carregando...", error: false);
            var response = await _api.GetTeamConsumptionAsync(from, to, _cts.Token);
            // CreditsPageModel.Team returns the already formatted total plus per-person and
            // per-project rows; the old results are cleared only after the call succeeds.
            var (people, projects, total) = CreditsPageModel.Team(response);
            _consumption.Children.Clear();
            _consumption.Children.Add(new TextBlock
            {
                Text = total,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4),
            });
            _consumption.Children.Add(Label("Por pessoa"));
            foreach (var row in people)
            {
                // For people the note column shows the e-mail; for projects it shows the program.
                _consumption.Children.Add(Row(row.Person, row.Amount, row.Email));
            }
            _consumption.Children.Add(Label("Por projeto"));
            foreach (var row in projects)
            {
                _consumption.Children.Add(Row(row.Project, row.Amount, row.Program));
            }
            // Clears the "Carregando..." text, and the empty message hides the block.
            Message(_teamMessage, string.Empty, error: false);
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            Message(_teamMessage, ex.Message, error: true);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao ler o consumo", ex);
            Message(_teamMessage, "Não foi possível carregar o consumo: " + ex.Message, error: true);
        }
    }

    private async Task ExportCsvAsync()
    {
        var (from, to) = Period();
        // The default name carries today's date, e.g. consumo-arqevik-2024-03-10.csv. The server's
        // bytes are written without change.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar consumo",
            Filter = "Planilha CSV (*.csv)|*.csv",
            FileName = $"consumo-arqevik-{DateTime.Today:yyyy-MM-dd}.csv",
        };
        // If the dialog is cancelled, nothing is requested from the server.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            var bytes = await _api.GetTeamCsvAsync(from, to, _cts.Token);
            // Uses the window's token, so closing during the write can leave a partial file; the
            // cancellation is then swallowed.
            await File.WriteAllBytesAsync(dialog.FileName, bytes, _cts.Token);
            Message(_teamMessage, "Consumo exportado para " + dialog.FileName, error: false);
        }
        catch (OperationCanceledException) { }
        catch (AccountException ex)
        {
            Message(_teamMessage, ex.Message, error: true);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao exportar o consumo", ex);
            Message(_teamMessage, "Não foi possível exportar: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Shared feedback helper: the success colour for normal text, red for errors, and empty text
    /// hides the block.
    /// </summary>
    private void Message(TextBlock block, string text, bool error)
    {
        block.Text = text;
        block.Foreground = error ? _p.Error : _p.Success;
        block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The synchronous overload, used only for opening the account page, has no re-entry guard.
    /// </summary>
    private static Button MakeButton(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Botão assíncrono: impede clique duplicado e engole cancelamento/erro.</summary>
    private static Button MakeButton(string text, Func<Task> click)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4) };
        // A per-button flag captured by the handler. Together with IsEnabled = false it drops
        // clicks that arrive while the previous task is still running.
        var running = false;
        button.Click += async (_, _) =>
        {
            if (running)
            {
                return;
            }
            running = true;
            button.IsEnabled = false;
            try
            {
                await click();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The page handlers catch their own errors. This is the backstop for anything that
                // still escapes, such as a member-list failure inside RemoveAsync's success path.
                AgentLog.Error("Falha na página Planos e créditos", ex);
            }
            finally
            {
                // Restored in finally so the button is usable again after a failure or
                // cancellation.
                running = false;
                button.IsEnabled = true;
            }
        };
        return button;
    }

    /// <summary>
    /// The section heading style; Hint below is the smaller, faded explanatory text.
    /// </summary>
    private static TextBlock Label(string text)
    {
        return new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
    }

    private static TextBlock Hint(string text)
    {
        return new TextBlock { Text = text, FontSize = 11, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
    }
}
