/*
 * Shows the project's saved assistant history in a window with two tabs: a session list with a
 * transcript, and a list of model changes. The constructor builds the toolbar and both tabs, then
 * calls Reload. Reload reads the store, groups the entries into sessions, keeps only sessions that
 * have requests, and puts the newest first in _data. Selecting the first list entry renders its
 * transcript through the SelectionChanged handler, and RenderChanges builds cards from the same
 * _data. Export and delete work on the store directly, and the select buttons call the injected
 * delegate and report the outcome in a status line.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Controls = System.Windows.Controls;
using Orientation = System.Windows.Controls.Orientation;
using Input = System.Windows.Input;
using BradaRa.Agent.History;
using BradaRa.Loader;
using Media = System.Windows.Media;

namespace BradaRa.UI;

/// <summary>Janela de leitura do histórico do projeto: conversas, pedidos, anexos, modificações.</summary>
public sealed class HistoryWindow : Window
{
    /// <summary>
    /// Every date is formatted with this culture, so the "/" and ":" separators in the custom
    /// patterns come from pt-BR and not from the user's system settings.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly HistoryStore _store;
    private readonly string _projectTitle;
    /// <summary>Seleciona no modelo elementos pelos ids do Revit; retorna a mensagem de erro ou null se sucesso.</summary>
    private readonly Func<IReadOnlyCollection<long>, Task<string?>> _select;
    private readonly Palette _p = Palette.Light();
    /// <summary>
    /// Only the right border is drawn, so the line separates the session list from the transcript
    /// next to it.
    /// </summary>
    private readonly ListBox _sessions = new() { BorderThickness = new Thickness(0, 0, 1, 0) };
    /// <summary>
    /// IsDocumentEnabled lets the reader interact with hyperlinks and other elements in the
    /// Markdown-rendered blocks while the box stays read-only.
    /// </summary>
    private readonly RichTextBox _transcript = new() { IsReadOnly = true, IsDocumentEnabled = true, BorderThickness = new Thickness(0), Padding = new Thickness(12) };
    private readonly StackPanel _changes = new() { Margin = new Thickness(12) };
    private readonly TextBlock _summary = new() { Margin = new Thickness(0, 4, 0, 0), Foreground = Media.Brushes.DimGray };
    /// <summary>
    /// Holds the sessions currently shown, already filtered and sorted. Reload replaces it, and
    /// RenderChanges reads it, so the two tabs always reflect the same load.
    /// </summary>
    private List<HistorySession> _data = new();

    public HistoryWindow(HistoryStore store, string projectTitle, Func<IReadOnlyCollection<long>, Task<string?>> select)
    {
        _store = store;
        _projectTitle = projectTitle;
        _select = select;

        Title = $"Arqevik - Histórico - {projectTitle}";
        Icon = Brand.MarkImage(false);
        Width = 980;
        Height = 680;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = _p.Background;

        var root = new DockPanel();
        var toolbar = new DockPanel { Margin = new Thickness(16, 12, 16, 10) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var export = new Button { Content = "Exportar relatório (HTML)", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        var delete = new Button { Content = "Apagar histórico", Padding = new Thickness(10, 4, 10, 4), Foreground = _p.Error };
        export.Click += (_, _) => Export();
        delete.Click += (_, _) => DeleteHistory();
        actions.Children.Add(export);
        actions.Children.Add(delete);
        // The actions panel is docked right before the info panel is added, because a DockPanel's
        // last child fills the remaining space, which leaves the title and summary on the left.
        DockPanel.SetDock(actions, Dock.Right);
        toolbar.Children.Add(actions);

        var info = new StackPanel();
        info.Children.Add(BrandVisuals.Logo(_p, 26, 18));
        info.Children.Add(new TextBlock { Text = $"Histórico do projeto {projectTitle}", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        info.Children.Add(_summary);
        toolbar.Children.Add(info);
        // The toolbar is docked at the top and the tabs are added last, so the tabs take all the
        // space below it.
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        var tabs = new TabControl { Margin = new Thickness(12, 0, 12, 12) };
        var transcriptGrid = new Grid();
        transcriptGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        transcriptGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_sessions, 0);
        transcriptGrid.Children.Add(_sessions);
        Grid.SetColumn(_transcript, 1);
        transcriptGrid.Children.Add(_transcript);
        // Every change of selection re-renders the transcript, including the change Reload causes
        // by setting SelectedIndex. A null selection produces an empty document.
        _sessions.SelectionChanged += (_, _) => RenderSession(_sessions.SelectedItem as SessionItem);
        tabs.Items.Add(new TabItem { Header = "Conversas", Content = transcriptGrid });

        tabs.Items.Add(new TabItem { Header = "Alterações no modelo", Content = new Controls.ScrollViewer { Content = _changes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        root.Children.Add(tabs);

        Content = root;
        // The window loads its data during construction, so it is already filled when first shown.
        Reload();
    }

    private void Reload()
    {
        // Sessions with no requests are dropped, and the rest are sorted so the newest session
        // comes first.
        _data = HistoryReport.Sessions(_store.Load())
            .Where(s => s.Requests.Count > 0)
            .OrderByDescending(s => s.Start)
            .ToList();
        var total = _data.Sum(s => s.Requests.Count);
        _summary.Text = _data.Count == 0
            ? "Nenhum registro ainda."
            : $"{_data.Count} sessão(ões), {total} pedido(s). Último em {_data[0].Requests.Last().Time.ToString("dd/MM/yyyy HH:mm", PtBr)}.";

        _sessions.Items.Clear();
        foreach (var session in _data)
            _sessions.Items.Add(new SessionItem(session));
        // Selecting index 0 shows the newest session. With no sessions, a placeholder is shown in
        // the transcript instead.
        if (_sessions.Items.Count > 0)
            _sessions.SelectedIndex = 0;
        else
            _transcript.Document = new FlowDocument(new Paragraph(new Run("Nenhuma conversa registrada.")));
        RenderChanges();
    }

    private void RenderSession(SessionItem? item)
    {
        // A new document is built on every call. Its zero page padding leaves the spacing to the
        // RichTextBox's own padding.
        var doc = new FlowDocument { FontFamily = SystemFonts.MessageFontFamily, FontSize = 13, PagePadding = new Thickness(0) };
        if (item is null)
        {
            _transcript.Document = doc;
            return;
        }
        var session = item.Session;
        doc.Blocks.Add(new Paragraph(new Bold(new Run("Sessão de " + session.Start.ToString("dd/MM/yyyy HH:mm", PtBr))))
        {
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 2)
        });
        // The subtitle appears when either the title or the model is known. The model gets a "·"
        // prefix only when it is present.
        if (session.DocumentTitle is not null || session.Model is not null)
            doc.Blocks.Add(new Paragraph(new Run($"{session.DocumentTitle} {(session.Model is null ? string.Empty : "· " + session.Model)}"))
            {
                Foreground = _p.Muted,
                Margin = new Thickness(0, 0, 0, 10)
            });

        foreach (var request in session.Requests)
        {
            // Each request becomes its own Section, and the top border marks where one turn ends
            // and the next begins.
            var turn = new Section { BorderBrush = _p.Border, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 8, 0, 6) };
            turn.Blocks.Add(new Paragraph(new Run(request.Time.ToString("HH:mm:ss", PtBr))) { Foreground = _p.Muted, FontSize = 11, Margin = new Thickness(0) });
            turn.Blocks.Add(new Paragraph(new Run(request.UserText))
            {
                FontWeight = FontWeights.SemiBold,
                Background = _p.UserBubble,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 2, 0, 6)
            });
            if (request.Attachments.Count > 0)
                turn.Blocks.Add(new Paragraph(new Run("Anexos: " + string.Join(", ", request.Attachments)))
                {
                    Foreground = _p.Muted,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 4)
                });

            // A list is built only when the request has actions or approvals. Only rejected
            // approvals are added to it.
            if (request.Actions.Count > 0 || request.Approvals.Count > 0)
            {
                var list = new List { MarkerStyle = TextMarkerStyle.None, Padding = new Thickness(4, 0, 0, 0), Margin = new Thickness(0, 0, 0, 4), FontSize = 12 };
                // Decisões rejeitadas pelo usuário aparecem junto das ações que geraram.
                foreach (var approval in request.Approvals.Where(a => a.Decision == "rejeitado"))
                    list.ListItems.Add(new ListItem(new Paragraph(new Run("✗ Rejeitado por você: " + approval.Title))
                    {
                        Foreground = _p.Error,
                        Margin = new Thickness(0)
                    }));
                // Ok is compared with true, so both false and an unknown result are shown as a red
                // ✗. When an action has no Title, its Tool name is shown.
                foreach (var action in request.Actions)
                    list.ListItems.Add(new ListItem(new Paragraph(new Run((action.Ok == true ? "✓" : "✗") + " " + (action.Title ?? action.Tool)))
                    {
                        Foreground = action.Ok == true ? _p.Success : _p.Error,
                        Margin = new Thickness(0)
                    }));
                turn.Blocks.Add(list);
            }

            foreach (var text in request.AssistantTexts)
            {
                var md = Markdown.ToDocument(text, _p, 13);
                foreach (var block in md.Blocks.ToList())
                {
                    md.Blocks.Remove(block);
                    turn.Blocks.Add(block);
                }
            }
            // Only requests that changed the model get this summary line. Undone requests also get
            // the "desfeito" suffix.
            if (request.Changes is not null)
                turn.Blocks.Add(new Paragraph(new Run("Alterações no modelo: " + HistoryReport.ChangesSummary(request.Changes) + (request.Undone ? " · desfeito" : string.Empty)))
                {
                    Background = _p.CodeBackground,
                    Padding = new Thickness(8, 4, 8, 4),
                    FontSize = 12,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            doc.Blocks.Add(turn);
        }
        _transcript.Document = doc;
    }

    private void RenderChanges()
    {
        _changes.Children.Clear();
        // Requests from all sessions are merged and ordered by their own time, newest first, so
        // the cards do not follow session boundaries.
        var requests = _data.SelectMany(s => s.Requests)
            .Where(r => r.Changes is not null)
            .OrderByDescending(r => r.Time)
            .ToList();
        if (requests.Count == 0)
        {
            _changes.Children.Add(new TextBlock { Text = "O assistente ainda não alterou este projeto.", Foreground = _p.Muted });
            return;
        }
        foreach (var request in requests)
        {
            var card = new StackPanel();
            card.Children.Add(new TextBlock
            {
                Text = request.Time.ToString("dd/MM/yyyy HH:mm", PtBr) + (request.Undone ? "  ·  DESFEITO" : string.Empty),
                Foreground = request.Undone ? _p.Error : _p.Muted,
                FontSize = 11
            });
            card.Children.Add(new TextBlock { Text = request.UserText, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
            card.Children.Add(new TextBlock { Text = HistoryReport.ChangesSummary(request.Changes), TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var status = new TextBlock { FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            // Undone requests get no select buttons, and their card keeps only the empty status
            // line.
            if (!request.Undone)
            {
                // Changes is non-null here because the query above kept only requests with
                // changes.
                AddSelectButton(buttons, status, "Selecionar criados", request.Changes!.AddedIds);
                AddSelectButton(buttons, status, "Selecionar alterados", request.Changes!.ModifiedIds);
            }
            buttons.Children.Add(status);
            card.Children.Add(buttons);
            _changes.Children.Add(new Border
            {
                Child = card,
                BorderBrush = _p.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8),
                Background = _p.Surface
            });
        }
    }

    private void AddSelectButton(Panel panel, TextBlock status, string label, List<long>? ids)
    {
        // An id list that is null or empty adds no button, so a card can end up with zero, one or
        // two buttons.
        if (ids is null || ids.Count == 0) return;
        var btn = new Button { Content = $"{label} ({ids.Count})", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
        // Both buttons on a card write to the same status TextBlock, so the latest result replaces
        // the earlier one. A null result from the delegate counts as success.
        btn.Click += async (_, _) =>
        {
            var error = await _select(ids);
            status.Text = error ?? "Selecionados no Revit (os que ainda existem).";
            status.Foreground = error is null ? _p.Success : _p.Error;
        };
        panel.Children.Add(btn);
    }

    private void Export()
    {
        // The suggested file name has the sanitized project title and today's date.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar histórico",
            Filter = "Página HTML|*.html",
            FileName = $"Historico - {Sanitize(_projectTitle)} - {DateTime.Now:yyyy-MM-dd}.html",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns a nullable bool, and anything other than true (cancel or close) stops
        // the export.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The report is built from a fresh read of the store, not from the filtered _data.
            // Writing a UTF-8 byte order mark helps readers detect the encoding of the Portuguese
            // text.
            File.WriteAllText(dialog.FileName, HistoryReport.ToHtml(_projectTitle, _store.Load(), "Arqevik"), new UTF8Encoding(true));
            // UseShellExecute opens the file with its default handler. If either the write or the
            // open fails, the error is shown in the message box below.
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "Não foi possível exportar: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DeleteHistory()
    {
        // Nothing happens unless the user answers Yes. The message notes that only the local
        // history is removed.
        if (System.Windows.MessageBox.Show(this, $"Apagar todo o histórico do projeto \"{_projectTitle}\" neste computador? Isso não altera o modelo.", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Reload runs only after Delete succeeds, which empties both tabs. If Delete throws, the
        // current view stays as it is.
        try { _store.Delete(); Reload(); }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, "Não foi possível apagar: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private static string Sanitize(string name)
    {
        // Each character that is invalid in a file name is replaced with "_". For example, "Casa
        // A/B" becomes "Casa A_B".
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>
    /// Wraps a session for the ListBox, which has no item template and so shows each item's
    /// ToString text.
    /// </summary>
    private sealed class SessionItem
    {
        public SessionItem(HistorySession session) { Session = session; }
        public HistorySession Session { get; }
        /// <summary>
        /// The first line shows the start time and request count. The document title, when present,
        /// goes on a second line after the newline.
        /// </summary>
        public override string ToString() => $"{Session.Start.ToString("dd/MM/yyyy HH:mm", PtBr)} · {Session.Requests.Count} pedido(s)" + (Session.DocumentTitle is null ? string.Empty : "\n" + Session.DocumentTitle);
    }
}
