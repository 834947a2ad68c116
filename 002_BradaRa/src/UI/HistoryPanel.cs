/*
 * Builds a scrollable sidebar panel that summarizes a project's history store and lists its most
 * recent requests, newest first. The constructor lays out the fixed header, summary text and open
 * button, then calls Show(null, true) so the panel starts in its no-project state. Each Show call
 * rebuilds the list from the store: it reads all sessions, flattens them into requests and sorts
 * them by time. The two caller-supplied callbacks handle the actions. One opens the full history.
 * The other receives a card's created element ids and returns an optional message shown under that
 * card's button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.History;

namespace BradaRa.UI
{
    /// <summary>
    /// Painel "Histórico" da lateral: o que foi pedido neste projeto e o que cada
    /// pedido mudou. O detalhe completo (e a exportação) ficam na janela de
    /// histórico, aberta desta visão.
    /// </summary>
    internal sealed class HistoryPanel : UserControl
    {
        /// <summary>
        /// Cap on rendered cards; with 40 requests, 25 cards appear followed by a note reading
        /// "Mais 15 pedido(s) no histórico completo."
        /// </summary>
        private const int MaxRequests = 25;

        private readonly Palette _p;
        private readonly Action _openFull;
        /// <summary>
        /// Receives the ids a request added; the returned string is shown under the card's button,
        /// and null hides that text.
        /// </summary>
        private readonly Func<IReadOnlyCollection<long>, System.Threading.Tasks.Task<string>> _select;
        private readonly TextBlock _summary;
        private readonly Button _openButton;
        /// <summary>
        /// Emptied and refilled on every Show call, below the fixed header controls.
        /// </summary>
        private readonly StackPanel _list = new StackPanel();

        public HistoryPanel(Palette palette, Action openFull,
            Func<IReadOnlyCollection<long>, System.Threading.Tasks.Task<string>> select)
        {
            _p = palette;
            _openFull = openFull;
            _select = select;

            var panel = new StackPanel {Margin = new Thickness(12, 10, 12, 12)};
            panel.Children.Add(new TextBlock
            {
                Text = "Histórico deste projeto",
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = _p.Text
            });
            _summary = new TextBlock {Foreground = _p.Muted, Margin = new Thickness(0, 4, 0, 6), TextWrapping = TextWrapping.Wrap, FontSize = 12};
            panel.Children.Add(_summary);
            _openButton = new Button
            {
                Content = "Abrir histórico completo",
                ToolTip = "Todas as conversas e alterações, com exportação em HTML e opção de apagar o histórico.",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 4, 10, 4),
                Background = _p.Surface,
                Foreground = _p.Text,
                BorderBrush = _p.Accent
            };
            // The panel opens nothing itself; the click only runs the caller's action.
            _openButton.Click += (_, _) => _openFull();
            panel.Children.Add(_openButton);

            panel.Children.Add(new TextBlock
            {
                Text = "Pedidos recentes",
                FontWeight = FontWeights.SemiBold,
                Foreground = _p.Text,
                Margin = new Thickness(0, 14, 0, 2)
            });
            panel.Children.Add(_list);

            Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Starting with no store leaves the open button disabled and the summary asking for a
            // project.
            Show(null, true);
        }

        /// <summary>
        /// The list is cleared first so repeated calls never stack cards. The saving flag only
        /// changes the summary wording, not what is read.
        /// </summary>
        public void Show(HistoryStore store, bool saving)
        {
            _list.Children.Clear();
            // The full-history button is enabled exactly when there is a store to show.
            _openButton.IsEnabled = store != null;
            if (store == null)
            {
                _summary.Text = "Abra um projeto no Revit para ver o histórico dele.";
                return;
            }

            List<HistoryRequest> requests;
            try
            {
                // Sorting newest first makes requests[0] the latest request, and makes Take below
                // keep the most recent ones.
                requests = HistoryReport.Sessions(store.Load()).SelectMany(s => s.Requests)
                    .OrderByDescending(r => r.Time).ToList();
            }
            catch (Exception ex)
            {
                // A read failure is logged and reported in the summary instead of propagating,
                // leaving the list empty.
                AgentLog.Error("Falha ao ler o histórico", ex);
                _summary.Text = "Não foi possível ler o histórico: " + ex.Message;
                return;
            }

            if (requests.Count == 0)
            {
                // With no requests, saving picks between an explanation of what will be stored and
                // a note that history is turned off.
                _summary.Text = saving
                    ? "Nenhum pedido registrado ainda. Cada pedido e o que ele mudou no modelo ficam guardados aqui."
                    : "O histórico está desligado em Configurações > Histórico, então novos pedidos não são guardados.";
                return;
            }

            // Counts only requests that have a change record and were not undone, so an undone
            // request with changes is excluded.
            var withChanges = requests.Count(r => r.Changes != null && !r.Undone);
            _summary.Text = $"{requests.Count} pedido(s), {withChanges} com alterações no {"modelo"}. " +
                            $"Último em {requests[0].Time:dd/MM/yyyy HH:mm}." +
                            (saving ? string.Empty : " O histórico está desligado: novos pedidos não são guardados.");

            // Requests beyond the cap are left out of the list and counted in a trailing note
            // instead.
            foreach (var request in requests.Take(MaxRequests))
                _list.Children.Add(Item(request));
            if (requests.Count > MaxRequests)
                _list.Children.Add(new TextBlock
                {
                    Text = $"Mais {requests.Count - MaxRequests} pedido(s) no histórico completo.",
                    Foreground = _p.Muted,
                    FontSize = 12,
                    Margin = new Thickness(0, 6, 0, 0)
                });
        }

        /// <summary>
        /// One card holds the time and optional cost, the shortened request text and a change
        /// summary, plus a select button when created ids are known.
        /// </summary>
        private UIElement Item(HistoryRequest request)
        {
            var stack = new StackPanel();

            // Quando e quanto custou.
            var meta = request.Time.ToString("dd/MM/yyyy HH:mm");
            if (request.CostCents.HasValue)
                meta += " · " + Money.Format(request.CostCents.Value);
            stack.Children.Add(new TextBlock {Text = meta, FontSize = 11, Foreground = _p.Muted});

            // O que foi pedido.
            stack.Children.Add(new TextBlock
            {
                Text = Shorten(DisplayText(request.UserText), 220),
                Foreground = _p.Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 2)
            });

            // O que mudou.
            var summary = request.Changes == null
                ? "Sem alterações no modelo"
                : HistoryReport.ChangesSummary(request.Changes);
            // Undone requests keep their change summary but are marked and drawn in the muted
            // brush.
            if (request.Undone) summary += " · desfeito";
            stack.Children.Add(new TextBlock
            {
                Text = summary,
                FontSize = 11,
                Foreground = request.Undone ? _p.Muted : (request.Changes != null ? _p.Success : _p.Muted),
                TextWrapping = TextWrapping.Wrap
            });

            // Selecionar o que foi criado, quando o histórico guardou os ids.
            var added = request.Changes?.AddedIds ?? new List<long>();
            // No button is offered when no ids were recorded or the request was undone.
            if (added.Count > 0 && !request.Undone)
            {
                // Starts collapsed in the error brush and appears only when the callback returns a
                // message.
                var status = new TextBlock {FontSize = 11, Foreground = _p.Error, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed};
                var select = new Button
                {
                    Content = $"Selecionar criados ({added.Count})",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 4, 0, 0),
                    FontSize = 11,
                    Background = _p.Surface,
                    Foreground = _p.Text,
                    BorderBrush = _p.Border
                };
                // Each handler captures its own card's ids and status block, so every card's
                // button acts only on its own request.
                select.Click += async (_, _) =>
                {
                    var message = await _select(added);
                    status.Text = message ?? string.Empty;
                    status.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
                };
                stack.Children.Add(select);
                stack.Children.Add(status);
            }

            return new Border
            {
                BorderBrush = _p.Border,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 8),
                Child = stack
            };
        }

        /// <summary>Texto do usuário sem a instrução interna do botão de ação.</summary>
        private static string DisplayText(string text)
        {
            // A leading bracketed part replaces the whole text: "[Criar paredes] detalhes" shows
            // as "Criar paredes".
            if (text.StartsWith("[", StringComparison.Ordinal))
            {
                var end = text.IndexOf(']');
                // When ']' is missing (-1) or comes right after '[' (1), the condition fails and
                // the full text is kept.
                if (end > 1) return text.Substring(1, end - 1);
            }
            return text;
        }

        /// <summary>
        /// Longer text is cut to max characters, trailing spaces are trimmed and "…" is appended,
        /// so a 300-character request becomes at most 220 characters plus the ellipsis.
        /// </summary>
        private static string Shorten(string text, int max) =>
            text.Length <= max ? text : text.Substring(0, max).TrimEnd() + "…";
    }
}
