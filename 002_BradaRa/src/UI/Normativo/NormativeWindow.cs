/*
 * Builds the WPF window for the normative analysis of one project. It has eight tab pages, each a
 * StackPanel that its Render method clears and rebuilds from the current NormativeModule state.
 * The module is created in the constructor and does all reading, saving, host access and server
 * calls. The window keeps only view state: the run on display, the coverage it fetched, the
 * mapping candidates it loaded, the rule selection, and the cancellation source of an analysis in
 * progress. Nothing is drawn until Loaded runs OpenAsync, which always ends in RenderAll. After
 * that, each action redraws only the pages it affects. Every button goes through B and Guard, so a
 * failure becomes a message box and the header status line is always refreshed afterwards.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using BradaRa.Agent;
using BradaRa.Agent.Account;
using BradaRa.Agent.Normativo;
using BradaRa.Agent.FreeTools;
using BradaRa.Infrastructure;
using BradaRa.Normativo;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using StackPanel = System.Windows.Controls.StackPanel;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfDatePicker = System.Windows.Controls.DatePicker;
using WpfDock = System.Windows.Controls.Dock;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfExpander = System.Windows.Controls.Expander;
using WpfGrid = System.Windows.Controls.Grid;
using WpfHyperlink = System.Windows.Documents.Hyperlink;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfRun = System.Windows.Documents.Run;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUiElement = System.Windows.UIElement;
using WpfWindow = System.Windows.Window;
using WpfWindowSizeToContent = System.Windows.SizeToContent;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace BradaRa.UI.Normativo;

/// <summary>
/// Window do módulo Análise normativa: ativação por projeto, histórico local,
/// coleta, mapeamento, catálogo, diagnóstico, análise, resultados, correções assistidas,
/// consulta aos atos, histórico, cobertura e exportação. Toda a lógica fica no
/// NormativeModule; esta classe só monta a interface WPF.
/// </summary>
public sealed class NormativeWindow : WpfWindow
{
    /// <summary>Id do módulo no catálogo.</summary>
    public const string ModuleId = "normativo-sp";

    /// <summary>
    /// The pt-BR culture is used both to parse and to format numbers and dates, so the decimal mark
    /// is a comma: 12.5 is shown as "12,5", and typing "12,5" reads back as 12.5.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Evaluated once for the whole process. It picks the Revit-specific wording and mapping
    /// options and the host kind used in exports; any host family other than Revit is treated as
    /// AutoCAD.
    /// </summary>
    private static readonly bool IsRevit =
        string.Equals(ModuleLoader.HostFamily, HostFamilies.Revit, StringComparison.Ordinal);

    // Roles em declaração estável: as listas de papel do mapeamento não mudam
    // de ordem entre execuções (o enum não reordena sozinho).
    private static readonly ElementRole[] Roles = Enum.GetValues(typeof(ElementRole)).Cast<ElementRole>().ToArray();

    /// <summary>
    /// The single source of project state for every page. The window never writes settings or
    /// history itself; it calls the module and then redraws. The module is disposed in the Closed
    /// handler.
    /// </summary>
    private readonly NormativeModule _module;
    /// <summary>
    /// Kept alongside the module only so Locate can ask the host document to show elements.
    /// </summary>
    private readonly INormativeHost _host;
    private readonly ProjectRef _project;
    /// <summary>
    /// Optional receiver of reports for the AI explanation. When it is null, ReportButtons adds no
    /// explanation button on any page.
    /// </summary>
    private readonly Action<FreeReport>? _explain;

    /// <summary>
    /// Coverage fetched by the "Ver cobertura" button. It stays null until then, and while it is
    /// null RuleList falls back to the local catalog with every rule marked as in preparation.
    /// </summary>
    private CoverageInfo? _coverage;
    private RunInfo? _shown; // Resultado exibido (item do histórico ou análise concluída agora).
    /// <summary>
    /// Cancellation source of the analysis in progress, or null when none is running. The Cancel
    /// button and the Closed handler both cancel through it, and the analysis click clears it in
    /// its finally block.
    /// </summary>
    private CancellationTokenSource? _running;
    private MappingCandidates? _candidates; // Opções inspecionadas do projeto (não salvas).

    private readonly Palette _p = Palette.Light();
    /// <summary>
    /// The order of the tab items matters: the analysis and history pages jump to the results page
    /// by selecting index 5.
    /// </summary>
    private readonly WpfTabControl _tabs = new() { Margin = new System.Windows.Thickness(8) };
    private readonly WpfTextBlock _status = new()
    {
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Margin = new System.Windows.Thickness(12, 4, 12, 4),
    };
    /// <summary>
    /// Each page is built once and then only cleared and refilled. AddTab wraps it in a
    /// ScrollViewer, so long pages scroll vertically.
    /// </summary>
    private readonly StackPanel _start = Page();
    private readonly StackPanel _site = Page();
    private readonly StackPanel _mapping = Page();
    private readonly StackPanel _checks = Page();
    private readonly StackPanel _analysis = Page();
    private readonly StackPanel _results = Page();
    private readonly StackPanel _consult = Page();
    private readonly StackPanel _history = Page();
    /// <summary>
    /// Rule ids chosen on the checks page. An empty set means no explicit choice, and every catalog
    /// rule then counts as selected. The set is seeded from saved settings when RenderChecks finds
    /// it empty, and it is written back on each checkbox click.
    /// </summary>
    private readonly HashSet<string> _selectedRules = new(StringComparer.Ordinal);

    public string ProjectKey => _project.Key;

    /// <summary>
    /// Creates the module with a project store under the plugin settings folder, keyed by the
    /// project key. The api factory is passed through unchanged. The constructor only builds the
    /// layout; the module is opened later, on Loaded.
    /// </summary>
    public NormativeWindow(
        INormativeHost host,
        ProjectRef project,
        Func<INormativeApi> api,
        Action<FreeReport>? explain = null)
    {
        _explain = explain;
        _host = host;
        _project = project;
        _module = new NormativeModule(
            host,
            api,
            new NormativeProjectStore(Path.Combine(PluginSettings.Folder, "normativo")),
            project.Key);
        // Module events may be raised from any thread. BeginInvoke queues the handler on this
        // window's dispatcher, so the status line and the notice are touched only on the UI
        // thread, and whoever raised the event is not blocked.
        _module.Changed += () => Dispatcher.BeginInvoke(UpdateStatus);
        // The reanalysis notice only informs the user; it starts nothing and sends nothing.
        _module.ReanalysisAvailable += _ => Dispatcher.BeginInvoke(
            () => Notify("O projeto mudou desde a última análise: uma reanálise está disponível (nada foi enviado).", false));
        Title = "Análise normativa — " + project.Title;
        Width = 860;
        Height = 760;
        MinWidth = 640;
        MinHeight = 480;
        Background = _p.Background;
        FontSize = 13;

        var root = new WpfDockPanel();
        var header = new StackPanel { Margin = new System.Windows.Thickness(12, 10, 12, 0) };
        header.Children.Add(new WpfTextBlock
        {
            Text = "Análise normativa",
            FontSize = 20,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = _p.Text,
        });
        header.Children.Add(new WpfTextBlock
        {
            Text = $"Pacote: São Paulo — Capital · Projeto: {project.Title}",
            Foreground = _p.Muted,
        });
        header.Children.Add(_status);
        WpfDockPanel.SetDock(header, WpfDock.Top);
        root.Children.Add(header);

        // These calls fix the tab indices: Início is 0 and Resultados is 5. Inserting a tab before
        // Resultados would send the hard-coded jumps to the wrong page.
        AddTab("Início", _start);
        AddTab("Imóvel", _site);
        AddTab("Mapeamento", _mapping);
        AddTab("Verificações", _checks);
        AddTab("Análise", _analysis);
        AddTab("Resultados", _results);
        AddTab("Consulta", _consult);
        AddTab("Histórico", _history);

        root.Children.Add(_tabs);
        Content = root;
        // The async Loaded handler goes through Guard, so a failure in opening becomes a message
        // box and not an unhandled exception on the dispatcher.
        Loaded += async (_, _) => await Guard(OpenAsync);
        Closed += (_, _) =>
        {
            // A running analysis is cancelled before the module is disposed, so the awaited
            // analysis call can end through its token.
            _running?.Cancel();
            _module.Dispose();
        };
    }

    /// <summary>
    /// Disabling horizontal scrolling gives the page a fixed width, so wrapped text blocks wrap to
    /// the window instead of growing sideways.
    /// </summary>
    private void AddTab(string title, StackPanel page) => _tabs.Items.Add(new WpfTabItem
    {
        Header = title,
        Content = new WpfScrollViewer
        {
            Content = page,
            VerticalScrollBarVisibility = WpfScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = WpfScrollBarVisibility.Disabled,
        },
    });

    private static StackPanel Page() => new() { Margin = new System.Windows.Thickness(12) };

    /// <summary>
    /// Reads the stored account on every call. It returns true only when an entitlement exists and
    /// includes this module's id. It is used only to enable or disable the activation button.
    /// </summary>
    private static bool HasAccess()
    {
        var entitlement = AccountStore.Load().GetEntitlement();
        return entitlement is not null && entitlement.HasModule(ModuleId);
    }

    private async Task OpenAsync()
    {
        try
        {
            // When opening fails, the error is shown as a warning and the method still goes on to
            // RenderAll, so the pages show whatever state the module is in.
            await _module.OpenAsync();
        }
        catch (Exception ex)
        {
            // Sem identidade confiável do projeto neste host o módulo fica
            // desativado; a falha é comunicada em vez de engolida.
            Notify("Não foi possível ler a identificação do projeto: " + ex.Message, true);
        }
        RenderAll();
    }

    /// <summary>
    /// Each Render method clears its page and builds new controls from module state, so calling
    /// RenderAll discards unsaved edits, such as typed site fields or unsaved mapping rules.
    /// </summary>
    private void RenderAll()
    {
        UpdateStatus();
        RenderStart();
        RenderSite();
        RenderMapping();
        RenderChecks();
        RenderAnalysis();
        RenderResults();
        RenderConsult();
        RenderHistory();
    }

    /// <summary>
    /// The states are checked in order: not activated, then needs confirmation, then enabled with
    /// status suffixes, and otherwise disabled with history kept. For example, an enabled project
    /// with consent, monitoring off and a binding that is not local-only reads "Ativado neste
    /// projeto · envio de dados autorizado". The text turns green only when the module is enabled.
    /// </summary>
    private void UpdateStatus()
    {
        var text = _module.State == BindingState.NotActivated
            ? "Desativado neste projeto. Nada é lido, enviado ou analisado até você ativar."
            : _module.State == BindingState.NeedsConfirmation
                ? "Este arquivo parece ser uma cópia ou foi movido: confirme na aba Início antes de usar."
                : _module.Enabled
                    ? "Ativado neste projeto"
                      + (_module.HasDataConsent ? " · envio de dados autorizado" : " · envio de dados ainda não autorizado")
                      + (_module.Monitoring ? " · monitoramento de mudanças ligado" : string.Empty)
                      + (_module.Binding?.LocalOnly == true ? " · identificação guardada só neste computador" : string.Empty)
                    : "Desativado neste projeto. Resultados anteriores continuam disponíveis no Histórico.";
        _status.Text = text;
        _status.Foreground = _module.Enabled ? _p.Success : _p.Muted;
    }

    /// <summary>
    /// Modal and owned by this window. The error flag only chooses between the warning icon and the
    /// information icon.
    /// </summary>
    private void Notify(string text, bool error) =>
        System.Windows.MessageBox.Show(this, text, "Análise normativa", System.Windows.MessageBoxButton.OK,
            error ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);

    /// <summary>
    /// Returns true only when the user answers Yes; closing the box counts as No.
    /// </summary>
    private bool Confirm(string text) =>
        System.Windows.MessageBox.Show(this, text, "Análise normativa", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

    /// <summary>Trata e exibe falhas dos cliques; exceções do módulo ficam só no Log.</summary>
    private async Task Guard(Func<Task> action)
    {
        // Cancellation is swallowed without a dialog, so cancelling an analysis shows only the
        // stage text and no error.
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }

        // The status line is refreshed after every action, failed or not. A failure here is only
        // logged, because showing it could fail the same way.
        try
        {
            UpdateStatus();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Análise normativa", ex);
        }
    }

    /// <summary>
    /// Module and API exceptions carry messages meant for the user, so they are shown as they are
    /// and not logged. Any other exception is logged and shown with the prefix "Erro: ".
    /// </summary>
    private void ShowError(Exception ex)
    {
        try
        {
            if (ex is NormativeModuleException or NormativeApiException)
            {
                Notify(ex.Message, true);
            }
            else
            {
                AgentLog.Error("Análise normativa", ex);
                Notify("Erro: " + ex.Message, true);
            }
        }
        catch (Exception notifyException)
        {
            // Mostrar o erro é melhor esforço: Dispatcher caído ou janela já
            // fechada não pode virar crash em cascata.
            AgentLog.Error("Análise normativa", notifyException);
        }
    }

    /// <summary>
    /// Section heading with a default size of 15, semibold, and a top margin that separates it from
    /// the section above.
    /// </summary>
    private WpfTextBlock H(string text, double size = 15) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = System.Windows.FontWeights.SemiBold,
        Foreground = _p.Text,
        Margin = new System.Windows.Thickness(0, 12, 0, 4),
        TextWrapping = System.Windows.TextWrapping.Wrap,
    };

    /// <summary>
    /// Wrapped body text. The muted color marks secondary notes, and the default text color marks
    /// content.
    /// </summary>
    private WpfTextBlock T(string text, bool muted = false) => new()
    {
        Text = text,
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Foreground = muted ? _p.Muted : _p.Text,
        Margin = new System.Windows.Thickness(0, 2, 0, 2),
    };

    /// <summary>
    /// Every clickable action on the pages is built here, so each click runs inside Guard and
    /// cannot escape as an unhandled exception.
    /// </summary>
    private WpfButton B(string text, Func<Task> click, bool enabled = true, bool primary = false)
    {
        var b = new WpfButton
        {
            Content = text,
            Padding = new System.Windows.Thickness(10, 4, 10, 4),
            Margin = new System.Windows.Thickness(0, 4, 8, 4),
            IsEnabled = enabled,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = primary ? _p.Accent : _p.Surface,
            Foreground = primary ? _p.AccentText : _p.Text,
            BorderBrush = _p.Accent,
        };
        b.Click += async (_, _) =>
        {
            // The button is disabled while its action is awaited, so a double click cannot start
            // the same server or host call twice.
            b.IsEnabled = false;
            await Guard(click);
            // The button goes back to the enabled value it was created with, not to true, so a
            // button created disabled, such as activation without entitlement, stays disabled.
            b.IsEnabled = enabled;
        };
        return b;
    }

    /// <summary>
    /// A WrapPanel lets rows of buttons flow onto a second line when the window is narrow.
    /// </summary>
    private static WrapPanel Row(params WpfUiElement[] items)
    {
        var p = new WrapPanel();
        foreach (var i in items)
        {
            p.Children.Add(i);
        }
        return p;
    }

    /// <summary>Contexto neutro do projeto, só para os formatos de exportação.</summary>
    private FreeProject FreeProjectRef => new(_project.Key, _project.Title);

    /// <summary>
    /// Chooses the host kind written into exported reports from the same IsRevit flag used for the
    /// wording.
    /// </summary>
    private static FreeHostKind FreeHost =>
        IsRevit ? FreeHostKind.Revit : FreeHostKind.AutoCad;

    /// <summary>
    /// Botões de exportação de qualquer relatório (CSV + IA com comprovação de
    /// leitura). Vale para todos os resultados desta janela — análise,
    /// diagnóstico e consulta aos atos. <paramref name="report"/> monta o relatório
    /// no momento do clique.
    /// </summary>
    private WpfUiElement[] ReportButtons(Func<FreeReport> report)
    {
        // The CSV button is always present. report() is called at click time, so the export
        // reflects the data when the button is pressed, not when it was drawn.
        var items = new List<WpfUiElement>
        {
            B("Exportar planilha (CSV)", () => ExportCsvAsync(report())),
        };
        // Without an explanation receiver the row holds only the CSV button.
        if (_explain is not null)
        {
            var explain = B(
                "Explicar com IA",
                () =>
                {
                    // Hands the freshly built report to the receiver and finishes at once.
                    // Anything that follows, such as a cost prompt, happens outside this window.
                    _explain(report());
                    return Task.CompletedTask;
                });
            explain.ToolTip = "Envia este resultado ao assistente. Usa o seu saldo (R$): você vê o custo antes de confirmar.";
            items.Add(explain);
        }
        return items.ToArray();
    }

    /// <summary>Exporta o relatório como planilha simples (CSV do pacote Agent).</summary>
    private async Task ExportCsvAsync(FreeReport report)
    {
        // The suggested file name comes from ReportExport. If the dialog is cancelled, nothing is
        // written. WriteAllBytesAsync creates the chosen file or overwrites an existing one.
        var dialog = new SaveFileDialog
        {
            Title = "Exportar planilha",
            FileName = ReportExport.FileName(report, "csv"),
            Filter = "Planilha CSV|*.csv",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await File.WriteAllBytesAsync(dialog.FileName, ReportExport.CsvBytes(report));
    }

    /// <summary>
    /// A rounded, bordered surface used for each diagnostic, proposal, finding, source and history
    /// entry.
    /// </summary>
    private WpfBorder Card(WpfUiElement content) => new()
    {
        Child = content,
        BorderBrush = _p.Border,
        BorderThickness = new System.Windows.Thickness(1),
        CornerRadius = new System.Windows.CornerRadius(6),
        Padding = new System.Windows.Thickness(10),
        Margin = new System.Windows.Thickness(0, 4, 0, 4),
        Background = _p.Surface,
    };

    /// <summary>
    /// A two-column grid: the label gets a fixed 230 px and wraps inside it, and the control takes
    /// the rest of the width. This lines up all form fields on the site and mapping pages.
    /// </summary>
    private WpfUiElement Labeled(string label, WpfUiElement control)
    {
        var grid = new WpfGrid { Margin = new System.Windows.Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new System.Windows.GridLength(230) });
        grid.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        var l = new WpfTextBlock
        {
            Text = label,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = _p.Text,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        };
        grid.Children.Add(l);
        WpfGrid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// A null value shows as empty. Multiline boxes accept Enter, wrap, and start at least 54 px
    /// tall; single-line boxes do not wrap.
    /// </summary>
    private static WpfTextBox Box(string? value, bool multiline = false) => new()
    {
        Text = value ?? string.Empty,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap,
        MinHeight = multiline ? 54 : 0,
        Padding = new System.Windows.Thickness(4, 2, 4, 2),
    };

    /// <summary>
    /// Shown in place of a whole page while the module is not enabled. It asks for confirmation
    /// instead of activation when the binding is waiting for it.
    /// </summary>
    private WpfUiElement NotEnabled() => T(
        _module.State == BindingState.NeedsConfirmation
            ? "Confirme na aba Início se este arquivo é o mesmo projeto ou uma cópia."
            : "Ative a Análise normativa neste projeto na aba Início para usar esta seção.",
        true);

    /// <summary>Pede ao documento do host que mostre os elementos pelos ids salvos.</summary>
    private void Locate(IEnumerable<string> ids)
    {
        // Ids are deduplicated before the host call. The call runs through Guard without being
        // awaited, so the click returns at once. A non-null message from the host is shown as a
        // warning.
        _ = Guard(async () =>
        {
            var message = await _host.LocateAsync(_project.Key, ids.Distinct().ToList());
            if (message is not null)
            {
                Notify(message, true);
            }
        });
    }

    // ---------------------------------------------------------------- Início

    private void RenderStart()
    {
        // Draws one of three layouts: the same-project-or-copy question, the activation offer, or
        // the full settings of an enabled project. The first two return early.
        var panel = _start;
        panel.Children.Clear();
        panel.Children.Add(T("", false));
        panel.Children.Add(T("", true));

        // Both answers change the binding state, so each one calls RenderAll and not just this
        // page.
        if (_module.State == BindingState.NeedsConfirmation)
        {
            panel.Children.Add(H("Este arquivo é o mesmo projeto?", 15));
            panel.Children.Add(T("A Análise normativa foi ativada em \"" + _module.Binding?.BoundPath
                + "\". Se este arquivo é uma cópia, um novo projeto feito a partir de um modelo ou uma variante, " +
                  "os dados do imóvel precisam ser confirmados de novo."));
            panel.Children.Add(Row(
                B("É o mesmo projeto (movido ou renomeado)", async () =>
                {
                    await _module.ConfirmSameProjectAsync();
                    RenderAll();
                }),
                B("É uma cópia ou um novo projeto", async () =>
                {
                    await _module.ConfirmCopyAsync();
                    RenderAll();
                })));
            return;
        }

        if (!_module.Enabled)
        {
            // A identidade do projeto é determinada ao abrir a janela. Sem ela
            // (sem caminho nem título), o módulo não guarda nada.
            var premium = HasAccess();
            // Entitlement is checked when the page is drawn. Without it, the activation button is
            // created disabled and stays so, because B restores the disabled state.
            panel.Children.Add(H("Ativar neste projeto", 15));
            panel.Children.Add(T("", false));
            if (!premium)
            {
                panel.Children.Add(T("", true));
            }
            panel.Children.Add(B("Ativar neste projeto", async () =>
            {
                await _module.ActivateAsync();
                RenderAll();
            }, premium, true));
            if (_module.LocalHistory().Count > 0)
            {
                panel.Children.Add(T("", true));
            }
            return;
        }

        // Disabling returns a message from the module, shown as information, and every page is
        // redrawn for the new state.
        panel.Children.Add(Row(B("Desativar neste projeto", async () =>
        {
            var message = await _module.DisableAsync();
            Notify(message, false);
            RenderAll();
        }, true, false)));

        // Transparência do que sai do computador.
        panel.Children.Add(H("Dados enviados ao servidor", 15));
        // The list of data sent comes from the module, so this page always shows the same list the
        // module defines.
        foreach (var line in NormativeModule.DataSent)
        {
            panel.Children.Add(T("• " + line));
        }
        panel.Children.Add(T("", true));
        // When the saved consent no longer matches what is sent, a red notice explains the change
        // and asks for consent again.
        if (_module.DataConsentStatus == ConsentStatus.Outdated)
        {
            panel.Children.Add(new WpfTextBlock
            {
                Text = "O que é enviado mudou desde a sua autorização: agora o SQL do lote pode ser repassado ao " +
                       "mapa digital da Prefeitura (GeoSampa) quando você pedir a sugestão de zona. Leia a lista " +
                       "acima e autorize de novo para continuar usando o servidor.",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = _p.Error,
                Margin = new System.Windows.Thickness(0, 4, 0, 2),
            });
        }
        // The checkbox starts from the module's consent, not from any earlier click.
        var consent = new WpfCheckBox
        {
            Content = "Autorizo o envio desses dados para as verificações deste projeto",
            IsChecked = _module.HasDataConsent,
            Margin = new System.Windows.Thickness(0, 4, 0, 4),
            Foreground = _p.Text,
        };
        // Click is raised only by user interaction, not by setting IsChecked in code, so redrawing
        // never grants or revokes consent by itself. The Start page is then redrawn so the
        // outdated notice and the checkbox match the new state.
        consent.Click += (_, _) => _ = Guard(() =>
        {
            if (consent.IsChecked == true)
            {
                _module.GrantDataSharing();
            }
            else
            {
                _module.RevokeDataSharing();
            }
            RenderStart();
            return Task.CompletedTask;
        });
        panel.Children.Add(consent);

        // Avisos de mudanças: desligado por padrão e sempre reversível.
        panel.Children.Add(H("Monitoramento de mudanças", 15));
        // Text only. Monitoring is switched by the checkbox below, and nothing here starts or
        // stops it.
        panel.Children.Add(T("O Obmetra avisa quando o projeto muda, só compara posições e nunca envia " +
                             "requisição repetida automática: a cada aviso, a nova leitura aparece como pronta " +
                             "para uma análise que VOCÊ escolhe (ou descarta). Enquanto a janela do módulo estiver " +
                             "fechada, a leitura revisa apenas o mapeamento salvo, com cópia local temporária em " +
                             "disco e remoção imediata, sem cobrança nem abertura de janela. A base da Prefeitura " +
                             "não é consultada automaticamente. Desligar limpa o estado guardado neste computador " +
                             "e nenhum dado fica guardado neste computador em razão desta opção.", true));
        var monitor = new WpfCheckBox
        {
            Content = "Monitorar mudanças neste projeto",
            IsChecked = _module.Monitoring,
            Foreground = _p.Text,
        };
        // Switching on asks first, and the answer is passed as both arguments. The box is then
        // re-synced to the module, so declining unticks it again. Switching off needs no
        // confirmation.
        monitor.Click += (_, _) => _ = Guard(() =>
        {
            if (monitor.IsChecked == true)
            {
                var ok = Confirm("Ligar o monitoramento? O Obmetra vai reler os elementos mapeados deste projeto " +
                    "neste computador sempre que ele mudar (com alguns segundos de atraso). Nada é enviado.");
                _module.SetMonitoring(ok, ok);
                monitor.IsChecked = _module.Monitoring;
            }
            else
            {
                _module.SetMonitoring(false, false);
            }
            return Task.CompletedTask;
        });
        panel.Children.Add(monitor);

        // Cobertura e atualização da base: o alcance é mostrado inteiro,
        // com o que fica fora visível.
        panel.Children.Add(H("Cobertura e atualização da base", 15));
        // The coverage panel lives inside this page, so it is rebuilt on every RenderStart and
        // refilled below from the cached value.
        var coverage = new StackPanel();
        // Stores the fetched coverage for later redraws and redraws the checks page, because
        // RuleList switches to the server's rule list once coverage is known.
        panel.Children.Add(B("Ver cobertura", async () =>
        {
            _coverage = await _module.CoverageAsync();
            RenderCoverage(coverage);
            RenderChecks();
        }, true));
        panel.Children.Add(coverage);
        // Keeps the coverage visible after this page is redrawn, for example after a consent
        // click.
        if (_coverage is not null)
        {
            RenderCoverage(coverage);
        }

        panel.Children.Add(H("Excluir dados", 15));
        panel.Children.Add(T("", true));
        panel.Children.Add(Row(
            B("Excluir dados deste projeto no servidor", async () =>
            {
                // Deleting server data asks first. On confirmation only a notice follows; no page
                // is redrawn.
                if (!Confirm("Excluir no servidor todas as análises, consultas e observações deste projeto?"))
                {
                    return;
                }
                await _module.DeleteServerDataAsync();
                Notify("Dados do projeto excluídos do servidor.", false);
            }, true, false),
            B("Excluir dados deste computador", () =>
            {
                // Local deletion asks first, then redraws every page so none keeps showing the
                // removed settings, mapping or history.
                if (Confirm("Excluir a configuração, o mapeamento e as análises guardadas neste computador?"))
                {
                    _module.DeleteLocalData();
                    RenderAll();
                }
                return Task.CompletedTask;
            }, true, false)));
    }

    /// <summary>
    /// Draws into the panel it is given and does nothing while no coverage has been fetched.
    /// </summary>
    private void RenderCoverage(StackPanel panel)
    {
        panel.Children.Clear();
        if (_coverage is null)
        {
            return;
        }
        var c = _coverage;
        // If an unpublished pack or a missing PublishedAt value formats as empty, no date is
        // printed.
        panel.Children.Add(T(c.Pack.Published
            ? $"Pacote de regras v{c.Pack.Version}, publicado em {c.Pack.PublishedAt?.ToLocalTime():dd/MM/yyyy}."
            : "Nenhum pacote de regras publicado: as verificações aparecem como \"em preparação\" e " +
              "nenhuma conclusão é emitida (as medições continuam visíveis).", false));
        // A missing last collection prints "nunca"; times are shown in local time with the pt-BR
        // format.
        panel.Children.Add(T($"{c.ApprovedProvisions} dispositivo(s) revisado(s) na base. " +
            $"Última coleta: {c.LastCollection?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Br) ?? "nunca"}. " +
            $"Consultado em {c.CheckedAt.ToLocalTime():dd/MM/yyyy HH:mm}.", true));
        foreach (var r in c.Rules)
        {
            // Only the exact status "disponivel" is shown as available. Any other value reads as
            // in preparation.
            panel.Children.Add(T($"• {r.Title}: {(r.Status == "disponivel" ? "disponível" : "em preparação")} — {r.Description}"));
        }
        foreach (var o in c.OutOfScope)
        {
            panel.Children.Add(T($"• {o.Title}: fora da cobertura — {o.Reason}", true));
        }
        foreach (var a in c.ActiveAlerts)
        {
            panel.Children.Add(T($"⚠ Alerta ({a.Kind}) em {a.DocumentCode} {a.ProvisionPath}: {a.Description}"));
        }
        // Lists the documents whose collected changes are not yet validated, with the warning that
        // dependent conclusions stay inconclusive.
        if (c.UnvalidatedChanges.Count > 0)
        {
            panel.Children.Add(T("Mudanças coletadas e ainda não validadas em: " +
                string.Join(", ", c.UnvalidatedChanges) + ". Conclusões que dependem delas ficam inconclusivas."));
        }
        panel.Children.Add(T(c.Notice, true));
    }

    // ---------------------------------------------------------- Dados do imóvel

    private void RenderSite()
    {
        // Every control is filled from the saved context each time this page is drawn. Edits count
        // only after "Salvar dados do imóvel", and any redraw before that discards them.
        var panel = _site;
        panel.Children.Clear();
        if (!_module.Enabled)
        {
            panel.Children.Add(NotEnabled());
            return;
        }
        panel.Children.Add(T("", true));
        var ctx = _module.Settings!.Context;
        // When no project name has been saved, the field starts with the project title from the
        // host.
        var name = Box(ctx.ProjectName.Length > 0 ? ctx.ProjectName : _project.Title);
        var address = Box(ctx.Address);
        var sqls = Box(string.Join(", ", ctx.Sqls));
        var multiple = new WpfCheckBox { Content = "O imóvel tem mais de um lote", IsChecked = ctx.MultipleLots };
        // Stored numbers are shown in pt-BR with up to two decimals, so 1250.5 shows as "1250,5".
        // A missing value gives an empty box.
        var lotArea = Box(ctx.DeclaredLotAreaM2.Value?.ToString("0.##", Br));
        var lotSource = Box(ctx.DeclaredLotAreaM2.Source);
        var coords = Box(ctx.CoordinateSystem);
        var use = Box(ctx.IntendedUse);
        var useClass = Box(ctx.UseClassification);
        // Offers every value of the enum and selects the saved one.
        var intervention = new WpfComboBox { ItemsSource = Enum.GetValues(typeof(Intervention)), SelectedItem = ctx.Intervention };
        var interventionDetail = Box(ctx.InterventionDetail);
        var existing = Box(ctx.ExistingConstruction, multiline: true);
        var docs = Box(string.Join(", ", ctx.AvailableDocuments));
        var zones = ZoneCatalog.All.ToList();
        // ListState maps the saved zone to an index in the catalog list and supplies the error
        // text shown under the zone combo.
        var zoneInitial = ZoneForm.ListState(ctx.Zone, zones);
        var zone = new WpfComboBox
        {
            ItemsSource = zones.Select(z => z.Label).ToList(),
            IsEditable = false,
            SelectedIndex = zoneInitial.SelectedIndex,
        };
        var zoneError = new WpfTextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = _p.Error,
            Text = zoneInitial.Error,
        };
        // Any valid selection clears that error text. Clearing the selection does not bring the
        // error back.
        zone.SelectionChanged += (_, _) =>
        {
            if (zone.SelectedIndex >= 0)
            {
                zoneError.Text = string.Empty;
            }
        };
        var zoneHelp = new StackPanel();
        var zoneSource = Box(ctx.ZoneSource);
        var protocol = new WpfDatePicker { SelectedDate = ctx.ProtocolDate };
        var process = Box(ctx.ProcessStatus);
        var restrictions = Box(string.Join("\n", ctx.KnownRestrictions), multiline: true);
        var regimes = Box(string.Join("\n", ctx.SpecialRegimes), multiline: true);
        var regimesChecked = new WpfCheckBox
        {
            Content = "Verifiquei os regimes especiais e restrições incidentes (patrimônio, ambiente, operações urbanas...)",
            IsChecked = ctx.SpecialRegimesChecked,
        };
        // The reference elevation is shown with up to three decimals, in pt-BR format.
        var reference = Box(ctx.ReferenceElevationM.Value?.ToString("0.###", Br));
        var referenceSource = Box(ctx.ReferenceElevationM.Source);
        var professional = Box(ctx.ResponsibleProfessional);
        var confirmed = new WpfCheckBox
        {
            Content = "Confirmo os dados acima como profissional responsável",
            IsChecked = ctx.ConfirmedByProfessional,
            FontWeight = System.Windows.FontWeights.SemiBold,
        };

        panel.Children.Add(Labeled("Nome do projeto (relatórios)", name));
        panel.Children.Add(Labeled("Endereço", address));
        panel.Children.Add(Labeled("SQL (Setor.Quadra.Lote-Dígito; vários separados por vírgula)", sqls));
        panel.Children.Add(Labeled("", multiple));
        panel.Children.Add(Labeled("Área do terreno declarada (m²)", lotArea));
        panel.Children.Add(Labeled("Fonte da área (matrícula, levantamento...)", lotSource));
        panel.Children.Add(Labeled("Sistema de coordenadas / levantamento", coords));
        panel.Children.Add(Labeled("Uso pretendido", use));
        panel.Children.Add(Labeled("Classificação do uso (confirmada)", useClass));
        panel.Children.Add(Labeled("Tipo de intervenção", intervention));
        panel.Children.Add(Labeled("Detalhe da intervenção", interventionDetail));
        panel.Children.Add(Labeled("Construção existente e situação", existing));
        panel.Children.Add(Labeled("Documentos disponíveis", docs));
        panel.Children.Add(Labeled("Zona (lista da LPUOS vigente)", zone));
        panel.Children.Add(Labeled("", zoneError));
        panel.Children.Add(Labeled("Fonte do zoneamento (consulta, data, certidão)", zoneSource));
        // The suggestion uses the SQL text currently in the box, saved or not, and fills the zone
        // controls of this same form.
        panel.Children.Add(Labeled("", Row(
            B("Sugerir a zona pelo SQL", () => SuggestZoneAsync(sqls.Text, zoneHelp, zone, zones, zoneSource, confirmed)),
            B("Abrir o mapa digital da Prefeitura", () =>
            {
                OpenMap("https://geosampa.prefeitura.sp.gov.br/");
                return Task.CompletedTask;
            }))));
        panel.Children.Add(Labeled("", zoneHelp));
        panel.Children.Add(Labeled("Data de protocolo (se houver)", protocol));
        panel.Children.Add(Labeled("Situação do processo", process));
        panel.Children.Add(Labeled("Restrições conhecidas (uma por linha)", restrictions));
        panel.Children.Add(Labeled("Regimes especiais incidentes (um por linha)", regimes));
        panel.Children.Add(Labeled("", regimesChecked));
        panel.Children.Add(Labeled("Cota de referência (m, no sistema do modelo)", reference));
        panel.Children.Add(Labeled("Fonte da cota de referência", referenceSource));
        panel.Children.Add(Labeled("Profissional responsável (nome e registro)", professional));
        panel.Children.Add(Labeled("", confirmed));
        panel.Children.Add(T("", true));

        var problems = new StackPanel();
        panel.Children.Add(B("Salvar dados do imóvel", () =>
        {
            // If no intervention is selected, the enum's default value is saved.
            var intervValue = (intervention.SelectedItem is Intervention iv ? iv : default);
            // Every field is read from the controls at click time. SQLs and documents are split on
            // commas or semicolons, and restrictions and regimes on line breaks, all through
            // SplitList. Numbers go through ParseNumber, so unreadable text is saved as no value.
            var c = new SiteContext
            {
                ProjectName = name.Text.Trim(),
                Address = address.Text.Trim(),
                Sqls = SplitList(sqls.Text, ',', ';'),
                MultipleLots = multiple.IsChecked == true,
                DeclaredLotAreaM2 = new SourcedValue { Value = ParseNumber(lotArea.Text), Source = lotSource.Text.Trim() },
                CoordinateSystem = coords.Text.Trim(),
                IntendedUse = use.Text.Trim(),
                UseClassification = useClass.Text.Trim(),
                Intervention = intervValue,
                InterventionDetail = interventionDetail.Text.Trim(),
                ExistingConstruction = existing.Text.Trim(),
                AvailableDocuments = SplitList(docs.Text, ',', ';'),
                Zone = ZoneForm.SelectedSigla(zone.SelectedIndex, zones),
                ZoneSource = zoneSource.Text.Trim(),
                ProtocolDate = protocol.SelectedDate,
                ProcessStatus = process.Text.Trim(),
                KnownRestrictions = SplitList(restrictions.Text, '\n'),
                SpecialRegimes = SplitList(regimes.Text, '\n'),
                SpecialRegimesChecked = regimesChecked.IsChecked == true,
                ReferenceElevationM = new SourcedValue { Value = ParseNumber(reference.Text), Source = referenceSource.Text.Trim() },
                ResponsibleProfessional = professional.Text.Trim(),
                ConfirmedByProfessional = confirmed.IsChecked == true,
                ConfirmedAt = confirmed.IsChecked == true
                    ? (ctx.ConfirmedByProfessional && ctx.ConfirmedAt is not null ? ctx.ConfirmedAt : DateTimeOffset.UtcNow)
                    : null,
            };
            // ConfirmedAt keeps the earlier timestamp while confirmation stays ticked, takes the
            // current UTC time when confirmation is newly ticked, and becomes null when it is
            // unticked. The pending list then reflects the context just saved.
            _module.UpdateSettings(s => s.Context = c);
            ShowProblems(problems, c);
            return Task.CompletedTask;
        }, true, true));
        panel.Children.Add(problems);
        // On first draw, the pending list reflects the saved context, not the form.
        ShowProblems(problems, ctx);
    }

    /// <summary>
    /// The context's own Problems list decides what is pending. An empty list shows one muted line
    /// saying the data is complete.
    /// </summary>
    private void ShowProblems(StackPanel panel, SiteContext ctx)
    {
        panel.Children.Clear();
        var problems = ctx.Problems();
        panel.Children.Add(T(problems.Count == 0 ? "Dados do imóvel completos e confirmados." : "Pendências do imóvel:", problems.Count == 0));
        foreach (var p in problems)
        {
            panel.Children.Add(T("• " + p));
        }
    }

    /// <summary>Consulta a zona do SQL no servidor e preenche a seleção com os candidatos.</summary>
    private async Task SuggestZoneAsync(
        string sqlText,
        StackPanel panel,
        WpfComboBox zone,
        List<ZoneInfo> zones,
        WpfTextBox zoneSource,
        WpfCheckBox confirmed)
    {
        // Three checks run before any network call: a missing SQL, an SQL not in the expected
        // format, and missing consent. Each one returns with a message. Only the first SQL in the
        // text is sent.
        panel.Children.Clear();
        var sql = ZoneForm.FirstSql(sqlText);
        if (sql is null)
        {
            panel.Children.Add(T("Informe o SQL do lote antes de pedir a sugestão.", false));
            return;
        }
        // A null from NormalizeSql means the text does not match the lot format, so nothing is
        // sent.
        if (ZoneForm.NormalizeSql(sql) is null)
        {
            panel.Children.Add(new WpfTextBlock
            {
                Text = $"\"{sql}\" não está no formato SSS.QQQ.LLLL-D. A sugestão usa só o SQL; o endereço nunca é enviado.",
                Foreground = _p.Error,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            return;
        }
        if (!_module.HasDataConsent)
        {
            Notify(_module.DataConsentStatus == ConsentStatus.Outdated
                ? "O que é enviado mudou: autorize o envio de novo na aba Início. O SQL vai ao servidor do Obmetra, que consulta o mapa digital da Prefeitura."
                : "Autorize o envio dos dados na aba Início: o SQL vai ao servidor do Obmetra, que consulta o mapa digital da Prefeitura.",
                true);
            return;
        }
        // Cannot be null here, because the same normalization passed just above.
        var normalized = ZoneForm.NormalizeSql(sql)!;

        // A failure in the server call propagates to Guard, which shows it; the panel keeps only
        // what was cleared.
        ZoneSuggestionInfo suggestion = await _module.SuggestZoneAsync(sql);

        var shown = ZoneForm.View(suggestion);
        // O SQL é um dos campos gerais do imóvel: várias quadras podem chegar
        // aqui, mas a sugestão usa o primeiro lote e isso precisa ficar visível.
        var notice = ZoneForm.MultiLotNotice(sqlText, normalized);
        // Appears when the text holds more lots than the one used, so the user knows the
        // suggestion covers only the first.
        if (notice.Length > 0)
        {
            panel.Children.Add(T(notice, false));
        }
        if (shown.Notice.Length > 0)
        {
            panel.Children.Add(T(shown.Notice, true));
        }
        if (shown.Message.Length > 0)
        {
            panel.Children.Add(T(shown.Message, false));
        }
        foreach (var line in shown.Unrecognized)
        {
            panel.Children.Add(new WpfTextBlock
            {
                Text = line,
                Foreground = _p.Error,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
        }

        // Each candidate row only fills the form. Picking one selects the zone by its sigla,
        // copies the source text, and clears the professional confirmation, so the data must be
        // reconfirmed and saved before it counts.
        foreach (var item in shown.Candidates)
        {
            panel.Children.Add(Row(
                T(item.Text, false),
                B("Usar esta zona", () =>
                {
                    zone.SelectedIndex = ZoneForm.IndexOf(zones, item.Zone.Sigla);
                    zoneSource.Text = shown.SourceText;
                    confirmed.IsChecked = false;
                    Notify(
                        "Zona preenchida a partir da sugestão. Confira na certidão de zoneamento, marque a " +
                        "confirmação e salve os dados do imóvel.",
                        false);
                    return Task.CompletedTask;
                }, primary: false)
            ));
        }

        foreach (var alert in shown.Alerts)
        {
            panel.Children.Add(T(alert, false));
        }

        // The map button appears only when the suggestion carries an address, and it still goes
        // through OpenMap's check.
        if (shown.MapUrl is not null)
        {
            panel.Children.Add(B("Abrir o mapa digital da Prefeitura", () =>
            {
                OpenMap(shown.MapUrl);
                return Task.CompletedTask;
            }));
        }
    }

    /// <summary>Abre uma página de consulta no navegador padrão.</summary>
    private static void OpenMap(string url)
    {
        // An address that fails the check is ignored without any message. UseShellExecute hands an
        // accepted address to the default browser.
        if (ZoneForm.CanOpenMap(url))
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Spaces are removed, then the text is parsed in pt-BR: "1 250,75" becomes "1250,75" and reads
    /// as 1250.75. Blank or unreadable text gives null.
    /// </summary>
    private static double? ParseNumber(string text) =>
        double.TryParse(text.Replace(" ", string.Empty), System.Globalization.NumberStyles.Float, Br, out var v) ? v : null;

    /// <summary>
    /// For example, "a; b,,c " split on comma and semicolon gives a, b, c. When splitting on line
    /// breaks, Trim also removes the carriage return left by Windows line endings.
    /// </summary>
    private static List<string> SplitList(string text, params char[] separators) =>
        text.Split(separators, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    // ---------------------------------------------------------------- Mapeamento

    private void RenderMapping()
    {
        // Mapping rules are edited in a local list and reach settings only through "Salvar
        // mapeamento". The option controls below are saved by the same button.
        var panel = _mapping;
        panel.Children.Clear();
        if (!_module.Enabled)
        {
            panel.Children.Add(NotEnabled());
            return;
        }
        // The wording names the host's own kinds of elements, so users see the terms of the
        // program they are in.
        panel.Children.Add(T(
            "Indique quais " + (IsRevit ? "esquemas de áreas, tipos de região, estilos de linha, níveis ou valores de parâmetro" : "layers e blocos")
            + " representam cada papel. Nome de família, layer ou material não comprovam enquadramento: " +
            "a classificação é sua.", true));

        var m = _module.Settings!.Mapping;
        var rulesPanel = new StackPanel();
        panel.Children.Add(H("Regras de mapeamento", 15));
        panel.Children.Add(rulesPanel);

        // New MappingRule objects are made, so role and value edits on this page never change the
        // saved settings directly. Each redraw starts again from the saved rules.
        var rules = m.Rules.Select(r => new MappingRule { Kind = r.Kind, Match = r.Match, Value = r.Value, Role = r.Role }).ToList();
        // Redraws every rule row from the local list. Role and value edits write straight into the
        // rule object; Remove deletes the rule and redraws.
        void DrawRules()
        {
            rulesPanel.Children.Clear();
            if (rules.Count == 0)
            {
                rulesPanel.Children.Add(T("Sem regras ainda. Use as opções do projeto ou o assistente abaixo.", true));
            }
            // Iterates over a copy, so the list can change while rows are built without breaking
            // the loop.
            foreach (var r in rules.ToList())
            {
                var role = new WpfComboBox { ItemsSource = Roles, SelectedItem = r.Role, Width = 170, Margin = new System.Windows.Thickness(4, 0, 4, 0) };
                role.SelectionChanged += (_, _) =>
                {
                    if (role.SelectedItem is ElementRole v)
                    {
                        r.Role = v;
                    }
                };
                var value = new WpfTextBox { Text = r.Value, Width = 140, ToolTip = "Parâmetro: valor que indica o papel. Bloco: atributo com a cota (vazio = Z da inserção).", Margin = new System.Windows.Thickness(4, 0, 4, 0) };
                value.TextChanged += (_, _) => r.Value = value.Text.Trim();
                var remove = new WpfButton { Content = "Remover", Padding = new System.Windows.Thickness(6, 1, 6, 1) };
                remove.Click += (_, _) =>
                {
                    rules.Remove(r);
                    DrawRules();
                };
                rulesPanel.Children.Add(Row(
                    new WpfTextBlock
                    {
                        Text = $"{r.Kind}: {r.Match}",
                        Width = 300,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    },
                    role,
                    value,
                    remove));
            }
        }
        // Draws the saved rules once; later changes call DrawRules again.
        DrawRules();

        var candidatesPanel = new StackPanel();
        var suggestionsPanel = new StackPanel();
        // A saved unit that is not in this list leaves nothing selected, and saving then stores an
        // empty unit.
        var unit = new WpfComboBox
        {
            ItemsSource = new[] { string.Empty, "m", "cm", "mm", "ft", "in" },
            SelectedItem = m.ConfirmedUnit,
            Width = 80,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        var declared = new WpfComboBox { IsEditable = true, Text = m.DeclaredAreaParameter, Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var classification = new WpfComboBox { IsEditable = true, Text = m.ClassificationParameter, Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var phase = new WpfComboBox { IsEditable = true, Text = m.Phase, Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Outside Revit the option is shown but cannot be ticked, so the saved value cannot change
        // there.
        var links = new WpfCheckBox
        {
            Content = IsRevit ? "Ler também modelos vinculados" : "Ler referências externas (não suportado nesta versão)",
            IsChecked = m.IncludeLinks,
            IsEnabled = IsRevit,
        };
        var selection = new WpfCheckBox { Content = "Analisar só os elementos selecionados", IsChecked = m.SelectionOnly };

        // Loads the project's options and keeps them in the field, so Suggest can use them and
        // they survive page redraws. Each "Mapear" adds a rule with the declared-area role, which
        // the user can change in the rule row.
        async Task Candidates()
        {
            _candidates = await _module.CandidatesAsync();
            candidatesPanel.Children.Clear();
            candidatesPanel.Children.Add(T("Unidade do arquivo: " + _candidates.FileUnit));
            foreach (var note in _candidates.Notes)
            {
                candidatesPanel.Children.Add(T(note, true));
            }
            // Options are grouped by kind, and each option is shown with its count in the project.
            foreach (var (kind, options) in _candidates.Options)
            {
                candidatesPanel.Children.Add(H(kind, 13));
                foreach (var (option, count) in options)
                {
                    var add = new WpfButton { Content = "Mapear", Padding = new System.Windows.Thickness(6, 1, 6, 1), Margin = new System.Windows.Thickness(8, 1, 0, 1) };
                    add.Click += (_, _) =>
                    {
                        rules.Add(new MappingRule { Kind = kind, Match = option, Role = ElementRole.AreaDeclarada });
                        DrawRules();
                    };
                    candidatesPanel.Children.Add(Row(
                        new WpfTextBlock { Text = $"{option} ({count})", Width = 360, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center },
                        add));
                }
            }
            // The editable parameter and phase combos get the project's names as suggestions;
            // typed text is still accepted.
            declared.ItemsSource = _candidates.Parameters;
            classification.ItemsSource = _candidates.Parameters;
            phase.ItemsSource = _candidates.Phases;
            if (_candidates.Parameters.Count > 0 && IsRevit)
            {
                candidatesPanel.Children.Add(T("Dúvida sobre fase, escopo ou parâmetro correto: procure o revisor VDC.", true));
            }
        }

        // Builds mapping suggestions from the loaded candidates. The suggestions change nothing
        // until each one is accepted and the mapping is saved.
        async Task Suggest(bool useAi)
        {
            // Suggestions are built from the loaded candidates, so nothing runs before they have
            // been loaded.
            if (_candidates is null)
            {
                Notify("Clique antes em \"Carregar opções do projeto\".", false);
                return;
            }
            // Only the AI path needs consent, a cost estimate and a confirmation. Name-based
            // suggestions skip all three.
            if (useAi)
            {
                // Nomes e quantidades saem do computador: só com permissão.
                if (!_module.HasDataConsent)
                {
                    Notify("Autorize o envio dos dados na aba Início antes de pedir ao Obmetra.", true);
                    return;
                }
                // Preço atual do consumo (tabela da conta); o pedido ainda pode barrar.
                var estimate = await _module.EstimateAsync("mapeamento");
                // When AI is not available, the denial text from the estimate is shown if it has
                // one, and nothing is requested.
                if (!estimate.AiAvailable)
                {
                    Notify(estimate.AiDenial ?? "A sugestão do Obmetra não está disponível neste plano.", true);
                    return;
                }
                // The price line appears only when the maximum cost is above zero; the level note
                // is always included.
                var text = "A sugestão do Obmetra envia só os nomes e as quantidades de layers, blocos, "
                    + "esquemas e níveis (nenhuma geometria). "
                    + (estimate.MaxCents > 0
                        ? $"Pode custar até {Money.Format(estimate.MaxCents)} (saldo da conta: {Money.Format(estimate.AvailableCents)}). "
                        : string.Empty)
                    + estimate.LevelNote + "\n\nContinuar?";
                if (!Confirm(text))
                {
                    return;
                }
            }
            // The result notice is shown with the charge added only when something was charged.
            var result = await _module.SuggestMappingAsync(_candidates, useAi);
            suggestionsPanel.Children.Clear();
            suggestionsPanel.Children.Add(T(result.Notice + (result.ChargedCents > 0 ? " Cobrado do saldo: " + Money.Format(result.ChargedCents) + "." : string.Empty), true));
            if (result.Suggestions.Count == 0)
            {
                suggestionsPanel.Children.Add(T("Nenhuma sugestão confiante. Confira os nomes acima manualmente.", true));
            }
            foreach (var s in result.Suggestions)
            {
                // A suggestion counts as mapped only if kind, name and role all match; names are
                // compared without regard to case.
                var exists = rules.Any(r => r.Kind == s.Kind && string.Equals(r.Match, s.Name, StringComparison.OrdinalIgnoreCase) && r.Role == s.Role);
                var accept = new WpfButton { Content = exists ? "Já mapeado" : "Aceitar", IsEnabled = !exists, Padding = new System.Windows.Thickness(6, 1, 6, 1), Margin = new System.Windows.Thickness(8, 1, 0, 1) };
                accept.Click += (_, _) => Guard(() =>
                {
                    // Accepting first removes every rule with the same kind and name, whatever its
                    // role. For example, "A-AREA" already mapped to one role and accepted as
                    // another ends up with only the accepted role.
                    rules.RemoveAll(r => r.Kind == s.Kind && string.Equals(r.Match, s.Name, StringComparison.OrdinalIgnoreCase));
                    rules.Add(new MappingRule { Kind = s.Kind, Match = s.Name, Role = s.Role });
                    accept.IsEnabled = false;
                    accept.Content = "Aceito";
                    DrawRules();
                    return Task.CompletedTask;
                });
                // Only the source "ia" is labelled as coming from the assistant; any other source
                // is labelled as name-based.
                var origin = s.Source == "ia" ? "Obmetra" : "nome";
                suggestionsPanel.Children.Add(Row(
                    new WpfTextBlock
                    {
                        Text = $"{s.Kind}: {s.Name} → {s.Role} ({origin}, confiança {s.Confidence}; {s.Reason})",
                        Width = 520,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    },
                    accept));
            }
            suggestionsPanel.Children.Add(T("Sugestões não alteram o mapeamento: é preciso aceitar cada uma clicando em \"Aceitar\", e ainda salvar o mapeamento.", true));
        }

        panel.Children.Add(B("Carregar opções do projeto", () => Candidates()));
        var paramName = new WpfTextBox { Width = 220 };
        panel.Children.Add(Row(
            new WpfTextBlock { Text = "Regra por parâmetro (nome): ", VerticalAlignment = System.Windows.VerticalAlignment.Center },
            paramName,
            B("Adicionar", () =>
            {
                // Blank names are ignored. A new parameter rule starts with the declared-area
                // role, like rules added from the options list.
                if (paramName.Text.Trim().Length > 0)
                {
                    rules.Add(new MappingRule { Kind = "parametro", Match = paramName.Text.Trim(), Role = ElementRole.AreaDeclarada });
                    DrawRules();
                }
                return Task.CompletedTask;
            })));
        panel.Children.Add(candidatesPanel);
        panel.Children.Add(H("Assistente de mapeamento", 13));
        panel.Children.Add(Row(
            B("Sugerir pelo nome (sem IA)", () => Suggest(false)),
            B("Sugerir com IA (sem cobrança no saldo)", () => Suggest(true))));
        panel.Children.Add(suggestionsPanel);
        panel.Children.Add(H("Opções", 15));
        panel.Children.Add(Labeled("Unidade do desenho (confirmar quando o arquivo não informa)", unit));
        panel.Children.Add(Labeled(IsRevit ? "Parâmetro com a área declarada" : "Atributo de bloco com a área declarada", declared));
        if (IsRevit)
        {
            panel.Children.Add(Labeled("Parâmetro de classificação (computavel / nao-computavel)", classification));
            panel.Children.Add(Labeled("Fase considerada", phase));
        }
        panel.Children.Add(Labeled("", links));
        panel.Children.Add(Labeled("", selection));
        panel.Children.Add(B("Salvar mapeamento", () =>
        {
            // Rules with an empty match are dropped. Outside Revit the classification and phase
            // combos are not on the page but still hold the saved text, so those values are
            // written back unchanged.
            _module.UpdateSettings(s => s.Mapping = new ExtractionMapping
            {
                Rules = rules.Where(r => r.Match.Length > 0).ToList(),
                ConfirmedUnit = unit.SelectedItem as string ?? string.Empty,
                DeclaredAreaParameter = declared.Text.Trim(),
                ClassificationParameter = classification.Text.Trim(),
                Phase = phase.Text.Trim(),
                IncludeLinks = links.IsChecked == true,
                SelectionOnly = selection.IsChecked == true,
            });
            Notify("Mapeamento salvo. Use \"Preparar diagnóstico\" na aba Verificações para conferir a leitura.", false);
            return Task.CompletedTask;
        }, true, true));
    }

    // --------------------------------------------------------------- Verificações

    /// <summary>Regras que aparecem no catálogo: do estado atual (base + análises) quando há.</summary>
    private IEnumerable<(string RuleId, string Family, string Title, string Status, string Description)> RuleList()
    {
        // The server's rules, with their real status, are used once coverage is known. Before
        // that, the local candidates are listed, all in preparation, with their family description
        // or an empty one.
        if (_coverage is not null)
        {
            return _coverage.Rules.Select(r => (r.RuleId, r.Family, r.Title, r.Status, r.Description));
        }
        return Catalog.SaoPauloCandidates().Select(r =>
            (r.RuleId, r.Family, r.Title, "em-preparacao",
             RuleFamilies.Find(r.Family)?.Description ?? string.Empty));
    }

    /// <summary>
    /// Lists each rule with a checkbox, then the out-of-scope items, then a diagnosis button that
    /// reads the project through the saved mapping.
    /// </summary>
    private void RenderChecks()
    {
        var panel = _checks;
        panel.Children.Clear();
        if (!_module.Enabled)
        {
            panel.Children.Add(NotEnabled());
            return;
        }
        // Seeding happens only when the set is empty, so choices made in this session survive
        // redraws of this page.
        if (_selectedRules.Count == 0)
        {
            foreach (var id in _module.Settings!.SelectedRules)
            {
                _selectedRules.Add(id);
            }
        }
        panel.Children.Add(T("", true));
        foreach (var r in RuleList())
        {
            // A box is ticked when no choice exists yet, or when its rule id is in the set. With
            // an empty set, every rule shows as ticked.
            var box = new WpfCheckBox
            {
                Content = r.Title + " — " + (r.Status == "disponivel" ? "disponível" : "em preparação"),
                IsChecked = _selectedRules.Count == 0 || _selectedRules.Contains(r.RuleId),
                ToolTip = r.Description,
                Margin = new System.Windows.Thickness(0, 2, 0, 2),
            };
            var id = r.RuleId;
            box.Click += (_, _) => Guard(() =>
            {
                // The first click with no explicit choice fills the set with every listed rule
                // before applying the click. For example, with rules A, B and C listed and nothing
                // chosen, unticking B saves A and C.
                if (_selectedRules.Count == 0)
                {
                    // Nenhuma escolha tomada: partida do catálogo inteiro, já
                    // explícita para a persistência.
                    foreach (var x in RuleList())
                    {
                        _selectedRules.Add(x.RuleId);
                    }
                }

                if (box.IsChecked == true)
                {
                    _selectedRules.Add(id);
                }
                else
                {
                    _selectedRules.Remove(id);
                }
                // The selection is saved on every click, so there is no separate save step for
                // this page.
                _module.UpdateSettings(s => s.SelectedRules = _selectedRules.ToList());
                return Task.CompletedTask;
            });
            panel.Children.Add(box);
        }
        // Out-of-scope items always come from the local catalog, even after coverage has been
        // fetched.
        foreach (var (rule, title, reason) in Catalog.OutOfScope)
        {
            panel.Children.Add(T($"{title}: fora da cobertura — {reason}", true));
        }

        panel.Children.Add(H("Preparar diagnóstico", 15));
        panel.Children.Add(T("Lê o projeto pelo mapeamento salvo, sem consultar a Prefeitura nem o Obmetra, e confere se há o que calcular.", true));
        var results = new StackPanel();
        // Turns the selected rules into distinct families; an empty selection means every listed
        // family. The diagnosis reads only the project and the saved mapping.
        async Task Diagnose()
        {
            var selected = RuleList()
                .Where(r => _selectedRules.Count == 0 || _selectedRules.Contains(r.RuleId))
                .Select(r => r.Family)
                .Distinct()
                .ToList();
            var (snapshot, items) = await _module.DiagnoseAsync(selected);
            // Diagnostics from this page carry no run id, so any correction applied from here is
            // not tied to an analysis.
            RenderDiagnostics(results, snapshot, items, selected, null);
        }
        panel.Children.Add(B("Preparar diagnóstico", Diagnose, true, true));
        panel.Children.Add(results);
    }

    /// <summary>
    /// Summarizes the read snapshot, shows each diagnostic with a locate button, and then lists the
    /// correction proposals planned from the same snapshot and items.
    /// </summary>
    private void RenderDiagnostics(StackPanel panel, ModelSnapshot snapshot, List<DiagnosticItem> items, List<string> families, Guid? runId)
    {
        panel.Children.Clear();
        // The unit line shows the unit of the source model and m as the unit values are converted
        // to; the revision is the first 12 characters of the snapshot's content hash.
        panel.Children.Add(T($"Leitura: {snapshot.Elements.Count} elemento(s) mapeado(s), {snapshot.Gaps.Count} lacuna(s), unidade {snapshot.SourceUnit} → m. Revisão {snapshot.ContentHash[..12]}.", true));
        foreach (var g in snapshot.Elements.GroupBy(e => e.Role))
        {
            panel.Children.Add(T($"• {g.Key}: {g.Count()}"));
        }
        // Ready lists the families that can be analyzed. When its count equals the number of
        // chosen families, the message says nothing blocks the analysis.
        var ready = NormativeDiagnostics.Ready(items, families);
        panel.Children.Add(T(ready.Count == families.Count
            ? "Nenhuma pendência bloqueante para as verificações escolhidas."
            : $"Prontas para analisar: {ready.Count} de {families.Count} famílias."));

        foreach (var item in items)
        {
            var card = new StackPanel();
            card.Children.Add(T($"{item.Severity}: {item.Message}"));
            if (item.ElementIds.Count > 0)
            {
                card.Children.Add(B("Localizar no projeto", () =>
                {
                    Locate(item.ElementIds);
                    return Task.CompletedTask;
                }));
            }
            panel.Children.Add(Card(card));
        }

        panel.Children.Add(Row(ReportButtons(
            () => NormativeReports.FromDiagnostics(items, FreeProjectRef, FreeHost, DateTimeOffset.UtcNow))));

        // Proposals are planned from the snapshot and items just shown, so they match the
        // diagnosis on screen.
        RenderCorrections(panel, CorrectionPlanner.Plan(snapshot, items), runId);
    }

    /// <summary>
    /// Propostas de correção assistida com aprovação caso a caso: texto completo,
    /// alterações exatas e Desfazer. Nada altera o projeto antes da confirmação.
    /// </summary>
    private void RenderCorrections(StackPanel panel, List<CorrectionProposal> proposals, Guid? runId)
    {
        // With no proposals, the section is left out entirely, heading included.
        if (proposals.Count == 0)
        {
            return;
        }
        panel.Children.Add(H("Correções assistidas", 15));
        panel.Children.Add(T("Cada proposta altera o projeto só depois de aprovada caso a caso, mostrando o " +
                             "texto completo e as alterações exatas. Nada executa sem aprovação, o Desfazer do " +
                             "Revit e do AutoCAD reverte, e as alterações de texto levam versão nova do BIM360 e do fluxo do Autodesk Docs. As " +
                             "demais (camada, escala, cota, numeração, tipo, parâmetro) não têm histórico automático " +
                             "de versões. Depois da alteração o modelo gerado é examinado de novo e os resultados da " +
                             "análise são recalculados a partir do projeto revisado.", true));
        foreach (var proposal in proposals)
        {
            var card = new StackPanel();
            card.Children.Add(T(proposal.Title));
            card.Children.Add(T(proposal.Description, true));
            card.Children.Add(Row(
                B("Ver elementos", () =>
                {
                    Locate(proposal.ElementIds);
                    return Task.CompletedTask;
                }),
                B("Prévia e aprovação…", () => PreviewAndApplyAsync(proposal, runId))));
            panel.Children.Add(Card(card));
        }
    }

    /// <summary>
    /// Asks for an option when the proposal offers any, shows the exact change for approval, and
    /// only then asks the module to apply it.
    /// </summary>
    private async Task PreviewAndApplyAsync(CorrectionProposal proposal, Guid? runId)
    {
        string option = string.Empty;
        if (proposal.Options.Count > 0)
        {
            var dialog = new WpfWindow
            {
                Title = proposal.Title,
                Width = 460,
                SizeToContent = WpfWindowSizeToContent.Height,
                Owner = this,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            };
            var stack = new StackPanel { Margin = new System.Windows.Thickness(12) };
            stack.Children.Add(T(proposal.Description));
            var combo = new WpfComboBox
            {
                ItemsSource = proposal.Options,
                Margin = new System.Windows.Thickness(0, 8, 0, 8),
            };
            stack.Children.Add(combo);
            var ok = new WpfButton
            {
                Content = "Continuar",
                IsDefault = true,
                Padding = new System.Windows.Thickness(10, 4, 10, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            // Setting DialogResult to false also closes the dialog, so "Continuar" with nothing
            // selected ends the flow as a cancel.
            ok.Click += (_, _) => dialog.DialogResult = combo.SelectedItem is not null;
            stack.Children.Add(ok);
            dialog.Content = stack;
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // Safe to cast, because the dialog returns true only when an item is selected.
            option = (string)combo.SelectedItem;
        }

        // The placeholder in the after text is replaced by the chosen option, or removed when the
        // proposal has no options.
        var text = $"{proposal.Title}\n\nElementos afetados: {string.Join(", ", proposal.ElementIds)}\n" +
                   $"Antes: {proposal.Before}\nDepois: {proposal.After.Replace("(opção escolhida)", option)}\n\n" +
                   "Antes de alterar, o Obmetra confere se o projeto mudou desde a análise. A alteração é " +
                   "feita numa transação que o Desfazer do programa reverte. Depois, os dados afetados são " +
                   "relidos e o diagnóstico é refeito.\n\nAprovar esta alteração?";
        if (!Confirm(text))
        {
            return;
        }

        // The module returns the applied record and a fresh diagnosis. The count of blocking items
        // comes from that fresh diagnosis; the results page is not redrawn, so the user is asked
        // to reanalyze.
        var (record, refreshed) = await _module.ApplyCorrectionAsync(proposal, option, runId);
        var remaining = refreshed.Count(i => i.Severity == GapSeverity.Bloqueante);
        Notify($"Correção aplicada.\nAntes: {record.Before}\nDepois: {record.After}\n\n" +
               $"Diagnóstico refeito: {remaining} pendência(s) bloqueante(s) restante(s) nas famílias afetadas. " +
               "Reanalise para atualizar os resultados.", false);
    }

    // --------------------------------------------------------------------- Análise

    private void RenderAnalysis()
    {
        // Builds the analysis controls. The run asks for consent, an optional cost confirmation
        // and a warning about unconfirmed site data before anything is sent.
        var panel = _analysis;
        panel.Children.Clear();
        if (!_module.Enabled)
        {
            panel.Children.Add(NotEnabled());
            return;
        }
        panel.Children.Add(T("", false));
        panel.Children.Add(T("A análise calcula as condições do lote a partir dos elementos mapeados e " +
                             "das normas recuperadas, e informa atendimento, desatendimento ou " +
                             "inconclusão de cada verificação.", true));
        var explain = new WpfCheckBox { Content = "Incluir explicações do Obmetra — usa o seu saldo (R$)", Margin = new System.Windows.Thickness(0, 6, 0, 6) };
        var progress = new WpfProgressBar { Height = 14, Minimum = 0, Maximum = 100, Margin = new System.Windows.Thickness(0, 6, 0, 2) };
        var stage = T("", true);
        var cancel = new WpfButton { Content = "Cancelar análise", IsEnabled = false, Padding = new System.Windows.Thickness(10, 4, 10, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Cancel works only through the current source. The button is enabled only while an
        // analysis is running.
        cancel.Click += (_, _) => _running?.Cancel();
        panel.Children.Add(explain);
        panel.Children.Add(B("Analisar projeto", async () =>
        {
            // Nothing is sent without consent; the check comes before any estimate request.
            if (!_module.HasDataConsent)
            {
                Notify("Autorize o envio dos dados na aba Início antes de analisar.", true);
                return;
            }
            if (explain.IsChecked == true)
            {
                // Aviso com o preço do consumo antes de abrir a análise.
                var estimate = await _module.EstimateAsync("explicacao");
                // When explanations are not available, the reason is shown; declining the cost
                // prompt stops the analysis.
                if (!estimate.AiAvailable)
                {
                    Notify(estimate.AiDenial ?? "As explicações do Obmetra não estão disponíveis neste plano.", true);
                }
                else if (!Confirm($"As explicações do Obmetra podem custar até {Money.Format(estimate.MaxCents)} " +
                                  $"(saldo da conta: {Money.Format(estimate.AvailableCents)}). {estimate.LevelNote} " +
                                  $"{estimate.Note}\n\nContinuar?"))
                {
                    return;
                }
            }
            // Unconfirmed site data does not block the analysis; after a Yes, the affected checks
            // come back inconclusive.
            if (!_module.Settings!.Context.ConfirmedByProfessional &&
                !Confirm("Os dados do imóvel ainda não foram confirmados: as verificações aplicáveis ficarão " +
                         "inconclusivas. Analisar mesmo assim?"))
            {
                return;
            }
            // The selection is copied at the start, so checkbox clicks on the checks page during
            // the run do not change what is analyzed.
            var selected = _selectedRules.ToList();
            // The source is disposed when the click handler ends, after the finally block has
            // cleared the field, so nothing can cancel through a disposed source.
            using var source = new CancellationTokenSource();
            _running = source;
            cancel.IsEnabled = true;
            try
            {
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // the bar and stage text can be set directly.
                var reporter = new Progress<RunInfo>(r =>
                {
                    progress.Value = r.Progress;
                    stage.Text = r.Stage + (r.Reused ? " (resultado reaproveitado, sem novo consumo)" : string.Empty)
                                         + (r.Message.Length > 0 ? " — " + r.Message : string.Empty);
                });
                var run = await _module.AnalyzeAsync(selected, explain.IsChecked == true, reporter, source.Token);
                // "concluida" and "cancelada" get their own text; every other status is reported
                // as a failure with the run's error.
                stage.Text = run.Status switch
                {
                    "concluida" => $"Concluída. {run.Result?.Counts}"
                                   + (run.ChargedCents > 0 ? " Cobrado do saldo: " + Money.Format(run.ChargedCents) + "." : " Nada foi cobrado do saldo."),
                    "cancelada" => "Cancelada. " + run.Message,
                    _ => "Falhou: " + run.Error + " Nenhum resultado foi concluído.",
                };
                // Only a completed run becomes the shown result and updates the history list
                // before switching to the results tab.
                if (run.Status == "concluida")
                {
                    _shown = run;
                    RenderResults();
                    RenderHistory();
                    _tabs.SelectedIndex = 5; // Resultados.
                }
            }
            finally
            {
                cancel.IsEnabled = false;
                _running = null;
            }
        }, true, true));
        panel.Children.Add(progress);
        panel.Children.Add(stage);
        panel.Children.Add(cancel);
    }

    private static string Describe(Outcome o) => NormativeEngine.Describe(o);

    /// <summary>
    /// Compliant findings are green and divergent ones red; every other outcome uses the muted
    /// color.
    /// </summary>
    private Brush OutcomeBrush(Outcome o) => o switch
    {
        Outcome.Conforme => _p.Success,
        Outcome.Divergente => _p.Error,
        _ => _p.Muted,
    };

    // -------------------------------------------------------------- Resultados

    private void RenderResults()
    {
        // Shows the run chosen in this session, or else the first history entry that has a result,
        // in the order the module returns them.
        var panel = _results;
        panel.Children.Clear();
        var run = _shown ?? _module.LocalHistory().FirstOrDefault(r => r.Result is not null);
        if (run?.Result is null)
        {
            panel.Children.Add(T(
                "Nenhuma análise concluída neste projeto ainda. Prepare o diagnóstico e analise o projeto.", true));
            return;
        }
        var result = run.Result;
        panel.Children.Add(H("Análise de " + run.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), 15));
        panel.Children.Add(T(result.Counts.ToString()));
        // The hash is cut to at most 12 characters, so a shorter hash is shown whole.
        panel.Children.Add(T(
            $"Pacote {result.PackCode} v{result.PackVersion} ({(result.PackPublished ? "publicado" : "não publicado")}) · " +
            $"motor {result.EngineVersion} · revisão do projeto {result.SnapshotHash[..Math.Min(12, result.SnapshotHash.Length)]} · " +
            $"data de referência {result.ReferenceDate:dd/MM/yyyy}", true));
        foreach (var notice in result.Notices)
        {
            panel.Children.Add(T("• " + notice));
        }
        var staleText = T(string.Empty, true);
        // Builds the neutral report when a button is clicked, so the CSV and AI buttons use the
        // result as it is at that moment.
        FreeReport buildReport() => NormativeReports.FromAnalysis(result, FreeProjectRef, FreeHost, DateTimeOffset.UtcNow);
        // The staleness check needs an enabled module. Exports stay available either way, so
        // earlier results can still be exported after disabling.
        if (_module.Enabled)
        {
            panel.Children.Add(Row(
            [
                B("O projeto mudou desde esta análise?", async () =>
                {
                    // The answer is written to the text block below the buttons; the shown result
                    // itself does not change.
                    var stale = await _module.IsStaleAsync(run);
                    staleText.Text = stale
                        ? "Sim: este resultado é anterior à revisão atual do projeto (ou dos dados do imóvel). " +
                          "Reanalise para atualizar; este relatório continua preservado."
                        : "Não: o projeto e os dados do imóvel são os mesmos desta análise.";
                }),
                B("Exportar relatório (HTML)", async () => await ExportAsync(run, html: true)),
                B("Exportar dados (JSON)", async () => await ExportAsync(run, html: false)),
                .. ReportButtons(buildReport),
            ]));
        }
        else
        {
            panel.Children.Add(Row(
            [
                B("Exportar relatório (HTML)", async () => await ExportAsync(run, html: true)),
                B("Exportar dados (JSON)", async () => await ExportAsync(run, html: false)),
                .. ReportButtons(buildReport),
            ]));
        }
        panel.Children.Add(staleText);

        // Divergent findings come first, then inconclusive, technical error and compliant ones,
        // then anything else. OrderBy is stable, so findings with the same outcome keep their
        // order.
        foreach (var f in result.Findings.OrderBy(f => f.Outcome switch
        {
            Outcome.Divergente => 0,
            Outcome.Inconclusivo => 1,
            Outcome.ErroTecnico => 2,
            Outcome.Conforme => 3,
            _ => 4,
        }))
        {
            panel.Children.Add(FindingCard(run, f));
        }

        // Correction proposals from the result are offered only while the module is enabled, and
        // they carry this run's id.
        if (_module.Enabled && result.Corrections.Count > 0)
        {
            RenderCorrections(panel, result.Corrections, run.Id);
        }
    }

    /// <summary>
    /// Builds one finding card: outcome and title, summary, values, expandable math and legal
    /// basis, logic, pending items, the assistant's explanation, notes and actions.
    /// </summary>
    private WpfUiElement FindingCard(RunInfo run, Finding f)
    {
        var card = new StackPanel();
        var title = new WpfTextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
        title.Inlines.Add(new WpfRun(Describe(f.Outcome)) { FontWeight = System.Windows.FontWeights.SemiBold, Foreground = OutcomeBrush(f.Outcome) });
        title.Inlines.Add(new WpfRun("  ·  " + f.Title) { FontWeight = System.Windows.FontWeights.SemiBold, Foreground = _p.Text });
        card.Children.Add(title);
        card.Children.Add(T(f.Summary));
        card.Children.Add(T($"Severidade: {f.Severity} · Qualidade dos dados: {f.DataQuality} · {f.RuleId} v{f.RuleVersion}", true));

        // The required value is added only when present, after the comparison operator; both
        // values use up to four decimals in pt-BR format.
        if (f.ObservedValue is { } observed)
        {
            card.Children.Add(T($"Observado: {observed.ToString("0.####", Br)} {f.Unit}" + (f.RequiredValue is { } required ? $" · Exigência: {f.Comparison} {required.ToString("0.####", Br)}" : string.Empty)));
        }

        // Wraps a list of lines in a collapsed expander, one bulleted line each.
        WpfExpander Expand(string title, IEnumerable<string> lines)
        {
            var panel = new StackPanel { Margin = new System.Windows.Thickness(12, 2, 0, 4) };
            foreach (var line in lines)
            {
                panel.Children.Add(T("• " + line));
            }
            return new WpfExpander { Header = title, Content = panel, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        }

        // Measurements come first, then the calculation steps, then the measurement criterion if
        // there is one; the expander is added only when the list is not empty.
        var math = f.Measurements.Select(m => $"{m.Name}: {m.Value.ToString("0.####", Br)} {m.Unit} ({m.Origin}; {m.Method})").Concat(f.CalculationSteps).ToList();
        if (f.MeasurementCriteria.Length > 0)
        {
            math.Add("Critério de medição: " + f.MeasurementCriteria);
        }
        if (math.Count > 0)
        {
            card.Children.Add(Expand("", math));
        }

        if (f.Basis.Count > 0)
        {
            var basisPanel = new StackPanel { Margin = new System.Windows.Thickness(12, 2, 0, 4) };
            foreach (var prov in f.Basis)
            {
                var line = new WpfTextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
                // The link text is always shown. It becomes clickable only for an absolute web
                // address, and then it opens in the default browser.
                var link = new WpfHyperlink(new WpfRun(prov.DocumentTitle + " — " + prov.Path));
                // Só vira link funcional quando o endereço é web e absoluto.
                if (WebLinks.IsWebLink(prov.Url) && Uri.TryCreate(prov.Url, UriKind.Absolute, out var link_uri))
                {
                    link.NavigateUri = link_uri;
                    link.RequestNavigate += (_, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                }
                line.Inlines.Add(link);
                basisPanel.Children.Add(line);
                basisPanel.Children.Add(T(prov.Text, true));
            }
            card.Children.Add(new WpfExpander { Header = "Ver fundamento", Content = basisPanel });
        }

        // Justification lines come first, then considered conditions, considered exceptions, and
        // exceptions not evaluated, each with its own prefix.
        var logic = f.Justification.Concat(f.ConditionsConsidered.Select(c => "Condição: " + c)).Concat(f.ExceptionsConsidered.Select(e => "Exceção: " + e)).Concat(f.ExceptionsNotEvaluated.Select(e => "Não avaliado automaticamente: " + e)).ToList();
        if (logic.Count > 0)
        {
            card.Children.Add(Expand("", logic));
        }
        if (f.Pending.Count > 0)
        {
            card.Children.Add(Expand("Pendências", f.Pending));
        }
        // An alternative is shown only for divergent findings, and only when one was given.
        if (f.Outcome == Outcome.Divergente && f.SuggestedAlternative.Length > 0)
        {
            card.Children.Add(T("Alternativa sugerida (sujeita à validação): " + f.SuggestedAlternative, true));
        }

        // Explicação do Obmetra (com as citações revisadas) e observações do VDC.
        var aiText = run.Explanations.FirstOrDefault(e => e.RuleId == f.RuleId);
        // Only the first explanation with this rule id is shown; its flags follow the text in the
        // same expander.
        if (aiText is not null)
        {
            card.Children.Add(Expand("Explicação do Obmetra (com citações validadas; não altera o resultado)", [aiText.Text, .. aiText.Flags]));
        }
        // Every note for this rule is listed. The text makes clear that the calculated result is
        // kept as it was.
        foreach (var note in run.Notes.Where(n => n.RuleId == f.RuleId))
        {
            card.Children.Add(T($"Observação ({note.Kind}) de {note.Author}: {note.Justification} — o resultado calculado foi preservado.", true));
        }

        var actions = new List<WpfUiElement>();
        if (f.ElementIds.Count > 0)
        {
            actions.Add(B("Localizar no projeto", () =>
            {
                Locate(f.ElementIds);
                return Task.CompletedTask;
            }));
        }
        // Notes can be added only while the module is enabled; locating works either way.
        if (_module.Enabled)
        {
            actions.Add(B("Marcar para revisão…", () => AnnotateAsync(run, f)));
        }
        card.Children.Add(Row([.. actions]));

        return Card(card);
    }

    /// <summary>
    /// Asks for the note kind and text in a modal dialog, records the note against the run and the
    /// rule, then reloads the run so the card shows it.
    /// </summary>
    private async Task AnnotateAsync(RunInfo run, Finding f)
    {
        var dialog = new WpfWindow
        {
            Title = "Marcar para revisão",
            Width = 480,
            SizeToContent = WpfWindowSizeToContent.Height,
            Owner = this,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        };
        var stack = new StackPanel { Margin = new System.Windows.Thickness(12) };
        stack.Children.Add(T(f.Title + " — " + Describe(f.Outcome)
            + ". A observação fica registrada junto do resultado, que não é alterado."));
        var kind = new WpfComboBox
        {
            ItemsSource = Enum.GetValues(typeof(AnnotationKind)),
            SelectedItem = AnnotationKind.Pendente,
            Margin = new System.Windows.Thickness(0, 8, 0, 4),
        };
        var text = Box(string.Empty, multiline: true);
        stack.Children.Add(kind);
        stack.Children.Add(T("", true));
        stack.Children.Add(text);
        var ok = new WpfButton
        {
            Content = "Registrar",
            IsDefault = true,
            Padding = new System.Windows.Thickness(10, 4, 10, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
        };
        // "Registrar" always confirms, and the kind starts as Pendente, so a note is recorded even
        // with empty text.
        ok.Click += (_, _) => dialog.DialogResult = true;
        stack.Children.Add(ok);
        dialog.Content = stack;
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        await _module.AddNoteAsync(run.Id, f.RuleId, (AnnotationKind)kind.SelectedItem, text.Text.Trim());
        // The reloaded run replaces the shown one, so the new note appears when the results are
        // redrawn.
        _shown = await _module.RefreshRunAsync(run.Id);
        RenderResults();
    }

    /// <summary>
    /// The file name uses the run's local creation time, for example
    /// "analise-normativa-20240102-1530.html" for 15:30 on that day. Cancelling the dialog writes
    /// nothing.
    /// </summary>
    private async Task ExportAsync(RunInfo run, bool html)
    {
        var dialog = new SaveFileDialog
        {
            Title = html ? "Exportar relatório" : "Exportar dados da análise",
            FileName = "analise-normativa-" + run.CreatedAt.ToLocalTime().ToString("yyyyMMdd-HHmm") + (html ? ".html" : ".json"),
            Filter = html ? "Relatório HTML|*.html" : "JSON|*.json",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // HTML is produced by the module; JSON is the run serialized locally with the module's
        // indented options.
        string content = html
            ? await _module.ReportHtmlAsync(run)
            : JsonSerializer.Serialize(run, NormativeJson.Indented);
        await File.WriteAllTextAsync(dialog.FileName, content);
        // Only the HTML report is opened after saving, with the program Windows associates to the
        // file.
        if (html)
        {
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
    }

    // ----------------------------------------------------------------- Consulta

    private void RenderConsult()
    {
        // Sends a question about the regulations, with or without the site's framing, and shows
        // the answer with its sources, flags and charge.
        var panel = _consult;
        panel.Children.Clear();
        if (!_module.Enabled)
        {
            panel.Children.Add(NotEnabled());
            return;
        }
        panel.Children.Add(T("", true));
        var question = Box(string.Empty, multiline: true);
        question.MinHeight = 70;
        var useProject = new WpfCheckBox { Content = "Usar o enquadramento do imóvel (zona, uso, intervenção, datas) — sem endereço nem SQL", IsChecked = true, Margin = new System.Windows.Thickness(0, 4, 0, 4) };
        var answer = new StackPanel();
        panel.Children.Add(question);
        panel.Children.Add(useProject);
        panel.Children.Add(B("Consultar", async () =>
        {
            // Questions shorter than three characters after trimming are ignored without a
            // message.
            if (question.Text.Trim().Length < 3)
            {
                return;
            }
            if (!_module.HasDataConsent)
            {
                Notify("Autorize o envio dos dados na aba Início antes de consultar.", true);
                return;
            }
            // Aviso de custo com o preço atual do consumo; o pedido revalida no servidor.
            var estimate = await _module.EstimateAsync("consulta");
            // The cost prompt appears only when AI is available; otherwise the consultation goes
            // ahead without a prompt.
            if (estimate.AiAvailable
                && !Confirm($"A consulta pode custar até {Money.Format(estimate.MaxCents)} (saldo da conta: " +
                            $"{Money.Format(estimate.AvailableCents)}). {estimate.LevelNote} " +
                            "Sem trechos na base, nada é cobrado.\n\nContinuar?"))
            {
                return;
            }
            // Failures reach Guard; the previous answer stays on screen until a new one arrives.
            var result = await _module.ConsultAsync(question.Text.Trim(), useProject.IsChecked == true);
            answer.Children.Clear();
            answer.Children.Add(T(result.Answer));
            foreach (var f in result.Flags)
            {
                answer.Children.Add(T("⚠ " + f));
            }
            foreach (var s in result.Sources)
            {
                var card = new StackPanel();
                card.Children.Add(T($"[{s.Alias}] {s.DocumentTitle} — {s.Path}" + (s.IsNormative ? string.Empty : " (material de apoio, não é ato normativo)")));
                card.Children.Add(T(s.Excerpt, true));
                // Fonte oficial por link explícito: abre no navegador do usuário.
                if (WebLinks.IsWebLink(s.Url))
                {
                    // The source button is shown only for web links, and it opens in the default
                    // browser.
                    card.Children.Add(B("Abrir fonte oficial", () =>
                    {
                        Process.Start(new ProcessStartInfo(s.Url) { UseShellExecute = true });
                        return Task.CompletedTask;
                    }));
                }
                answer.Children.Add(Card(card));
            }
            // One line sums up status, adherence, charge, reuse, level with its reason when
            // present, reference date and the number of reviewed provisions.
            answer.Children.Add(T($"Situação: {result.Status} · aderência das conclusões: {result.Adherence} · cobrado do saldo: {Money.Format(result.ChargedCents)}{(result.Reused ? " (reaproveitada)" : string.Empty)}{(result.Level.Length > 0 ? " · nível: " + result.Level + (result.LevelReason.Length > 0 ? " (" + result.LevelReason + ")" : string.Empty) : string.Empty)} · vigência em {result.ReferenceDate:dd/MM/yyyy} · {result.ApprovedProvisions} dispositivos revisados na base", true));
            answer.Children.Add(T(result.Disclaimer, true));
        }, true, true));
        panel.Children.Add(answer);
    }

    // ------------------------------------------------------------------ Histórico

    private void RenderHistory()
    {
        // Lists local runs in the order the module returns them, then any corrections recorded for
        // this project.
        var panel = _history;
        panel.Children.Clear();
        var runs = _module.LocalHistory();
        panel.Children.Add(T("", true));
        if (runs.Count == 0)
        {
            panel.Children.Add(T("", true));
        }
        foreach (var run in runs)
        {
            var card = new StackPanel();
            card.Children.Add(T($"{run.CreatedAt.ToLocalTime():dd/MM/yyyy HH:mm} · {run.Status} · pacote v{run.PackVersion} · {run.HostApp}"));
            if (run.Result is not null)
            {
                card.Children.Add(T(run.Result.Counts.ToString(), true));
            }
            if (run.Result is not null)
            {
                // Opening a run makes it the shown result and jumps to tab 5; the export uses the
                // HTML report.
                card.Children.Add(Row(
                    B("Abrir resultados", () =>
                    {
                        _shown = run;
                        RenderResults();
                        _tabs.SelectedIndex = 5;
                        return Task.CompletedTask;
                    }),
                    B("Exportar relatório", () => ExportAsync(run, html: true))));
            }
            panel.Children.Add(Card(card));
        }
        // Corrections are read from a store in the same folder the module uses, keyed by the
        // module's project id. With no settings the list is empty and the section is left out.
        var corrections = _module.Settings is not null
            ? new NormativeProjectStore(Path.Combine(PluginSettings.Folder, "normativo"))
                .Corrections(_module.Settings.ModuleProjectId)
            : [];
        if (corrections.Count > 0)
        {
            panel.Children.Add(H("Correções aplicadas", 15));
            foreach (var c in corrections)
            {
                panel.Children.Add(T($"{c.AppliedAt.ToLocalTime():dd/MM/yyyy HH:mm} · {c.Kind} em {string.Join(", ", c.ElementIds)} · antes: {c.Before} · depois: {c.After}"));
            }
        }
    }

}
