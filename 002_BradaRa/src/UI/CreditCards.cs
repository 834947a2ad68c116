/*
 * Shows credit questions as inline cards on a chat-like surface and turns a button click into the
 * result of a task. Every question goes through AskAsync. It builds the card on the UI thread and
 * wires up the choice buttons, optional extra actions, an optional stop hook and cancellation,
 * then returns a task that settles only once. The surface supplies colours, card placement, the
 * waiting text and the active-prompt stop callback. The credits API is used only to send top-up
 * requests.
 */
using System.Windows;
using System.Windows.Controls;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.Credits;
using BradaRa.Agent.History;

namespace BradaRa.UI;

internal sealed class CreditCards : ICreditPrompts
{
    private readonly ICreditCardSurface _surface;
    private readonly ICreditsApi _api;

    public CreditCards(ICreditCardSurface surface, ICreditsApi api)
    {
        _surface = surface;
        _api = api;
    }

    /// <summary>
    /// Label is the button text and Value is what the prompt's task resolves to. Primary buttons
    /// get the accent colours from MakeButton.
    /// </summary>
    private sealed record Choice<T>(string Label, T Value, bool Primary);

    /// <summary>An extra action (e.g. "Comprar pacote", "Pedir recarga ao dono") shown alongside
    /// the choice buttons; its outcome line is reported inline and does not answer the question.</summary>
    private sealed record Extra(string Label, Func<CancellationToken, Task<string?>> Run);

    /// <summary>
    /// Wrapping the stop value lets a null StopAnswer mean "no stop hook", even when default(T),
    /// such as false, is itself a valid answer.
    /// </summary>
    private sealed class StopAnswer<T>
    {
        public StopAnswer(T value) => Value = value;
        public T Value { get; }
    }

    private Task<T> AskAsync<T>(string title, string text, IReadOnlyList<Choice<T>> choices,
        StopAnswer<T>? stop, IReadOnlyList<Extra>? extras, CancellationToken ct)
    {
        // With asynchronous continuations, code awaiting this task does not run inline inside the
        // click handler or the Ui callback that sets the result.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A token that is already cancelled returns a cancelled task and builds no card.
        if (ct.IsCancellationRequested) { tcs.TrySetCanceled(ct); return tcs.Task; }
        _surface.Ui(() =>
        {
            Palette p = _surface.Palette;
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = title, FontSize = 11,
                Foreground = p.Accent, FontWeight = FontWeights.SemiBold,
            });
            body.Children.Add(new TextBlock
            {
                Text = text, FontSize = 13, Foreground = p.Text, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 4),
            });
            var status = new TextBlock
            {
                FontSize = 12, Foreground = p.Muted, TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0),
            };
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };

            var card = new Border
            {
                Child = body, BorderBrush = p.Accent, BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Margin = new Thickness(0, 6, 0, 6), Background = p.Surface,
            };
            // This is declared before Finish so Finish can dispose it. Until Register runs below
            // it is still default, and disposing a default registration does nothing.
            CancellationTokenRegistration registration = default;

            // The first answer wins and later clicks or stop calls return at once. It clears the
            // stop hook and drops the cancellation callback, so a later cancel cannot remove an
            // answered card. It then dims the border and switches the waiting text to
            // "Pensando...".
            void Finish(string label, T value)
            {
                if (tcs.Task.IsCompleted) return;
                _surface.SetActivePrompt(null);
                registration.Dispose();
                buttons.Children.Clear();
                // A settled card keeps one plain line with the chosen label, no buttons.
                buttons.Children.Add(new TextBlock { Text = label, Foreground = p.Muted, FontWeight = FontWeights.SemiBold });
                card.BorderBrush = p.Border;
                _surface.ShowWaiting("Pensando...");
                tcs.TrySetResult(value);
            }

            if (extras != null)
            {
                foreach (Extra extra in extras)
                {
                    var b = MakeButton(p, extra.Label, false);
                    // The button stays disabled while its action runs. A cancelled action ends the
                    // handler without enabling the button again. A null outcome shows nothing.
                    // ConfigureAwait(true) resumes on the UI thread, so the button and status line
                    // can be touched.
                    b.Click += async (_, __) =>
                    {
                        b.IsEnabled = false;
                        string? outcome;
                        try { outcome = await extra.Run(ct).ConfigureAwait(true); }
                        catch (OperationCanceledException) { return; }
                        b.IsEnabled = true;
                        if (outcome == null) return;
                        status.Text = outcome;
                        status.Visibility = Visibility.Visible;
                    };
                    buttons.Children.Add(b);
                }
            }
            // Extras are added first, so in the right-aligned WrapPanel they come before the
            // choice buttons. Each choice answers with its own label and value.
            foreach (Choice<T> choice in choices)
            {
                var b = MakeButton(p, choice.Label, choice.Primary);
                b.Click += (_, __) => Finish(choice.Label, choice.Value);
                buttons.Children.Add(b);
            }
            body.Children.Add(buttons);
            body.Children.Add(status);

            // The surface's stop action settles the card as "Parado" with the stop value,
            // marshalled to the UI thread. Without a stop value, no stop hook is set.
            if (stop != null)
                _surface.SetActivePrompt(() => _surface.Ui(() => Finish("Parado", stop.Value)));
            // On cancellation an unanswered card clears the stop hook, removes itself from its
            // parent panel and cancels the task. An answered card is left as it is.
            registration = ct.Register(() => _surface.Ui(() =>
            {
                if (tcs.Task.IsCompleted) return;
                _surface.SetActivePrompt(null);
                (card.Parent as Panel)?.Children.Remove(card);
                tcs.TrySetCanceled(ct);
            }));

            if (tcs.Task.IsCompleted) return; // already settled — leave no card behind
            _surface.AppendCard(card, true);
            _surface.ShowWaiting("Aguardando a sua resposta...");
        });
        return tcs.Task;
    }

    /// <summary>
    /// Only primary buttons are restyled, with accent background, text and border. Other buttons
    /// keep the default look.
    /// </summary>
    private static Button MakeButton(Palette p, string label, bool primary)
    {
        var b = new Button { Content = label, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 4) };
        if (primary)
        {
            b.Background = p.Accent;
            b.Foreground = p.AccentText;
            b.BorderBrush = p.Accent;
        }
        return b;
    }

    // --- ICreditPrompts ---

    public Task<bool> UseSavedAnswerAsync(SavedAnswer saved, CancellationToken ct)
        => AskAsync(
            "Pedido repetido",
            CreditTexts.RepeatLine(saved),
            new Choice<bool>[]
            {
                Option("Ver resposta salva — grátis", true, primary: true),
                Option("Perguntar de novo", false),
            },
            stop: null, extras: null, ct);

    /// <summary>
    /// The task resolves to true for Enviar. Cancelar and the stop action both resolve to false.
    /// </summary>
    public Task<bool> ConfirmCostAsync(TaskPlan plan, CancellationToken ct)
        => AskAsync(
            "Confirmar o gasto",
            CreditTexts.ConfirmLine(plan),
            new Choice<bool>[] { Option("Enviar", true, primary: true), Option("Cancelar", false) },
            // Cancelling a spending confirmation is the same as not starting the request at all.
            stop: Stop(false), extras: null, ct);

    /// <summary>
    /// The stop action resolves to UltraChoice.Cancel, the same as the Cancelar button.
    /// </summary>
    public Task<UltraChoice> ConfirmUltraAsync(TaskPlan plan, CancellationToken ct)
        => AskAsync(
            "Raciocínio Ultra",
            CreditTexts.UltraLine(plan),
            new Choice<UltraChoice>[]
            {
                Option("Usar Ultra nesta tarefa", UltraChoice.UseUltra, primary: true),
                Option("Usar Extremo", UltraChoice.UseExtremo),
                Option("Cancelar", UltraChoice.Cancel),
            },
            stop: Stop(UltraChoice.Cancel), extras: null, ct);

    /// <summary>
    /// The checks run in order. A cap reached at the Ultra maximum offers only stopping. A raised
    /// cap offers continue or stop. Any other cap reached offers a raise of 500 or 1000 cents,
    /// shown through Money.Format of those amounts. Every other pause kind falls through to the
    /// no-balance card.
    /// </summary>
    public Task<PauseChoice> OnPausedAsync(PauseInfo info, CancellationToken ct)
    {
        // This one value serves both the "Parar aqui" buttons and the stop hook, with an amount of
        // 0.
        PauseChoice stop = new(PauseAction.Stop, 0L);
        if (info.Kind == PauseKind.CapReached && info.AtUltraMaximum)
        {
            return AskAsync(
                "Teto da tarefa atingido", CreditTexts.UltraMaximumLine(),
                new Choice<PauseChoice>[] { Option("Parar aqui", stop, primary: true) },
                Stop(stop), extras: null, ct);
        }
        if (info.Kind == PauseKind.CapReached && info.CapRaised)
        {
            return AskAsync(
                "Teto aumentado", CreditTexts.CapRaisedLine(info.CapCents),
                new Choice<PauseChoice>[]
                {
                    Option("Continuar", new PauseChoice(PauseAction.Continue, 0L), primary: true),
                    Option("Parar aqui", stop),
                },
                Stop(stop), extras: null, ct);
        }
        if (info.Kind == PauseKind.CapReached)
        {
            return AskAsync(
                "Teto da tarefa atingido", CreditTexts.CapReachedLine(info.EstimateMoreCents),
                new Choice<PauseChoice>[]
                {
                    Option("+" + Money.Format(500L), new PauseChoice(PauseAction.RaiseCap, 500L), primary: true),
                    Option("+" + Money.Format(1000L), new PauseChoice(PauseAction.RaiseCap, 1000L)),
                    Option("Parar aqui", stop),
                },
                Stop(stop), extras: null, ct);
        }
        string text = CreditTexts.NoBalanceLine(info.BalanceCents);
        // The extra message is added on a new line only when it is not blank and differs from the
        // standard balance line, so the same sentence is not shown twice.
        if (!string.IsNullOrWhiteSpace(info.Message) && info.Message != text)
            text += "\n" + info.Message;
        var extras = new List<Extra>();
        // For owners, both extras open the purchase page and return null, so nothing is written on
        // the card. Non-owners get a top-up request whose result line shows in the card's status
        // text.
        if (_surface.IsOwner)
        {
            extras.Add(new Extra("Comprar pacote", _ =>
            {
                _surface.OpenPurchasePage();
                return Task.FromResult<string?>(null);
            }));
            extras.Add(new Extra("Mudar de plano", _ =>
            {
                _surface.OpenPurchasePage();
                return Task.FromResult<string?>(null);
            }));
        }
        else
        {
            extras.Add(new Extra("Pedir recarga ao dono", RequestTopUpAsync));
        }
        return AskAsync(
            "Saldo insuficiente", text,
            new Choice<PauseChoice>[]
            {
                Option("Continuar", new PauseChoice(PauseAction.Continue, 0L)),
                Option("Parar aqui", stop),
            },
            Stop(stop), extras, ct);
    }

    /// <summary>
    /// The plan summary is a plain muted line with no buttons and no task. It is appended with
    /// false, while question cards use true.
    /// </summary>
    public void OnPlanned(TaskPlan plan, string requestedLevel)
        => _surface.Ui(() =>
        {
            Palette p = _surface.Palette;
            _surface.AppendCard(new TextBlock
            {
                Text = CreditTexts.PlanLine(plan, requestedLevel), Foreground = p.Muted, FontSize = 11,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 4),
            }, false);
        });

    /// <summary>
    /// It returns the line shown under the buttons. An AccountException's message is shown as it
    /// is. Other failures are logged and replaced with a generic retry message. Cancellation is not
    /// caught here and ends the extra's click handler.
    /// </summary>
    private async Task<string?> RequestTopUpAsync(CancellationToken ct)
    {
        try
        {
            await _api.RequestTopUpAsync(ct).ConfigureAwait(true);
            return "Pedido enviado ao dono da conta.";
        }
        catch (AccountException ex) { return ex.Message; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AgentLog.Info("pedido de recarga falhou: " + ex.Message);
            return "Não foi possível enviar o pedido agora. Tente de novo em instantes.";
        }
    }

    /// <summary>
    /// These helpers let the prompt methods build choices and stop answers without spelling out the
    /// type arguments.
    /// </summary>
    private static Choice<T> Option<T>(string label, T value, bool primary = false) => new(label, value, primary);

    private static StopAnswer<T> Stop<T>(T value) => new(value);
}
