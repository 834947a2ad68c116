/*
 * Holds the AutoCAD side of the plugin. It owns the dispatcher, change tracker and undo service,
 * builds the docked palette and chat pane on first use, and keeps the pane told which drawing and
 * space are active. Initialize must run before any command: it loads settings, resolves the
 * version label and subscribes the document and system-variable events, which all end in Activate.
 * Commands go through ExecuteCommand to ShowPalette or OpenSettings. The interface members hand
 * the agent tool hosts, prompts, revisions and selection, and SelectAsync does its work on the
 * dispatcher.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using BradaRa.Agent;
using BradaRa.Agent.FreeTools;
using BradaRa.Agent.Normativo;
using BradaRa.Infrastructure;
using BradaRa.Loader;
using BradaRa.Normativo.AutoCAD;
using BradaRa.Tools;
using BradaRa.UI;
using Cad = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Window = System.Windows.Window;

namespace BradaRa;

/// <summary>Estado da aplicação do AutoCAD: janelas, eventos e histórico do host.</summary>
public sealed class CoreApplication : ICadCoreBridge, IChatHost
{
    /// <summary>
    /// Replaced as a whole by OpenSettings and UpdateSettings, never edited in place; CreateTools
    /// passes a lambda, so tools read the newest instance each time they call it.
    /// </summary>
    public PluginSettings Settings { get; private set; } = new();
    public CadDispatcher Dispatcher { get; } = new();
    /// <summary>
    /// Set in the constructor because it needs Dispatcher, whose field initializer has already run
    /// by then.
    /// </summary>
    public ChangeTracker Tracker { get; }
    public UndoService Undo { get; }
    public string AutoCadVersion { get; private set; } = string.Empty;

    private PaletteSet? _palette;
    private ChatPane? _pane;
    private INormativeHost? _normativeHost;
    private IFreeToolsHost? _freeTools;

    /// <summary>
    /// Created on first access and then cached, so it carries the version label only if first read
    /// after Initialize; a read before that keeps the empty string for this instance.
    /// </summary>
    public INormativeHost NormativeHost => _normativeHost ??= new CadNormativeHost(Dispatcher, AutoCadVersion);
    public IFreeToolsHost FreeTools => _freeTools ??= new CadFreeToolsHost(Dispatcher, Tracker);

    public CoreApplication()
    {
        // UndoService takes the tracker, so Tracker must be built first.
        Tracker = new ChangeTracker(Dispatcher);
        Undo = new UndoService(Dispatcher, Tracker);
    }

    public void Initialize()
    {
        // Set before anything else, so every later log entry goes under the autocad subfolder.
        AgentLog.Directory = Path.Combine(PluginSettings.LogFolder, "autocad");
        Settings = PluginSettings.Load();
        AutoCadVersion = YearOf(Cad.Version);
        // Dispatcher and Tracker are started before the handlers below are added, because those
        // handlers can run Activate as soon as a document changes.
        Dispatcher.Initialize();
        Tracker.Attach();

        var documents = Cad.DocumentManager;
        documents.DocumentBecameCurrent += (_, e) => Activate(e.Document);
        // Closing a drawing clears the pane's project only when no drawing is left active.
        documents.DocumentDestroyed += (_, _) =>
        {
            if (Cad.DocumentManager.MdiActiveDocument is null) Activate(null);
        };
        Cad.SystemVariableChanged += (_, e) =>
        {
            // Only a change of layout tab, active viewport or model/paper mode alters the detail
            // text, so other variables are ignored.
            if (e.Name is "CTAB" or "CVPORT" or "TILEMODE")
                Activate(Cad.DocumentManager.MdiActiveDocument);
        };
        AgentLog.Info($"Arqevik iniciado no AutoCAD {AutoCadVersion} ({Cad.Version}).");
    }

    /// <summary>
    /// If the palette was never opened there is no pane and nothing is shut down.
    /// </summary>
    public void Terminate() => _pane?.Shutdown();

    public void ExecuteCommand(string commandId)
    {
        try
        {
            switch (commandId)
            {
                case "chat":
                    ShowPalette(PaneTab.Assistant);
                    break;
                case "diagnose":
                    ShowPalette(PaneTab.Assistant, QuickActions.Diagnose);
                    break;
                case "render":
                    ShowPalette(PaneTab.Render);
                    break;
                case "history":
                    ShowPalette(PaneTab.History);
                    break;
                case "settings":
                    OpenSettings(null);
                    break;
                // Unknown ids throw; the catch logs every failure and rethrows it so the caller
                // still sees the error.
                default:
                    throw new ArgumentException("Comando desconhecido: " + commandId);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha no comando " + commandId, ex);
            throw;
        }
    }

    private void ShowPalette(PaneTab tab, QuickAction? action = null)
    {
        // The palette and pane are created together on the first call; later calls reuse them and
        // only make the palette visible again.
        var firstCreation = _palette is null;
        if (firstCreation)
        {
            _pane = new ChatPane(this);
            _palette = new PaletteSet("Arqevik", "BRADARA", PaletteId)
            {
                Style = PaletteSetStyles.ShowPropertiesMenu
                      | PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(360, 420),
                DockEnabled = DockSides.Right | DockSides.Left
            };
            _palette.AddVisual("Arqevik", _pane, true);
            _palette.KeepFocus = true;
        }

        _palette!.Visible = true;
        // Docking and size are set once, after the first Visible = true, so later calls do not
        // reset them.
        if (firstCreation)
        {
            _palette.Dock = DockSides.Right;
            _palette.Size = new System.Drawing.Size(440, 760);
        }
        // A janela recém-criada ainda não abriu o desenho ativo: confere de novo.
        Activate(Cad.DocumentManager.MdiActiveDocument);
        // The tab is selected before any quick action runs; among the commands, only diagnose
        // passes an action.
        _pane!.ShowTab(tab);
        if (action != null) _pane.RunQuickAction(action);
    }

    private void Activate(Autodesk.AutoCAD.ApplicationServices.Document? doc)
    {
        // Events can arrive before the palette is first shown; with no pane there is nothing to
        // update.
        if (_pane is null) return;

        string? detail = null;
        string? attention = null;
        try
        {
            if (doc is not null)
            {
                var database = doc.Database;
                var space = Convert.ToString(Cad.GetSystemVariable("CTAB")) ?? string.Empty;
                // TileMode true means model space. In a layout, CVPORT 1 is the paper-space
                // viewport and gets a warning. Example: layout A1 with CVPORT 1 gives the detail
                // "layout A1" plus the attention text.
                if (database.TileMode)
                {
                    detail = "Model (enquadramento atual)";
                }
                else
                {
                    detail = $"layout {space}";
                    var cvport = Convert.ToInt32(Cad.GetSystemVariable("CVPORT"));
                    if (cvport == 1) attention = $"O layout \"{space}\" está no espaço do papel.";
                }
            }
        }
        catch (Exception ex)
        {
            // A failed read is only logged; the pane is still updated with whatever detail was set
            // before the failure.
            AgentLog.Error("Falha ao conferir a vista ativa", ex);
        }
        _pane.ActivateProject(ProjectRef.From(doc), detail, attention);
    }

    public void OpenSettings(Window? owner, SettingsPage page = SettingsPage.Assistant)
    {
        var window = new SettingsWindow(Settings, page) { CreditsChanged = () => _pane?.OnSettingsChanged() };
        bool? accepted;
        // With a WPF owner the dialog is modal to that window; without one it is shown modal to
        // the AutoCAD main window through the host API.
        if (owner is not null)
        {
            window.Owner = owner;
            accepted = window.ShowDialog();
        }
        else
        {
            accepted = Cad.ShowModalWindow(Cad.MainWindow.Handle, window, false);
        }
        // Settings change only when the dialog returns true with a result; the pane is refreshed
        // either way.
        if (accepted == true && window.Result is not null) Settings = window.Result;
        _pane?.OnSettingsChanged();
    }

    /// <summary>Janela própria aberta por cima do AutoCAD (ex.: acompanhamento do render).</summary>
    public void ShowOwned(Window window) => Cad.ShowModelessWindow(Cad.MainWindow.Handle, window, false);

    public void UpdateSettings(Action<PluginSettings> change)
    {
        // The change is made on a clone. If the save fails, the failure is logged and the new
        // settings still apply in memory.
        var current = Settings.Clone();
        change(current);
        try
        {
            current.Save();
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao salvar configurações", ex);
        }
        Settings = current;
    }

    public long DocumentRevision(string projectKey) => Tracker.Revision(projectKey);

    public IConversationTools CreateTools(ProjectRef project)
        => new CadToolHost(Dispatcher, () => Settings, Tracker, project);

    public string SystemPrompt(PluginSettings settings)
        => Prompts.System(AutoCadVersion, settings.EnableCodeTool, settings.ExtraInstructions);

    /// <summary>Destaca no AutoCAD os objetos da conversa e dá zoom neles. Retorna o erro, se houver.</summary>
    public Task<string?> SelectAsync(string projectKey, string projectTitle, IReadOnlyCollection<long> ids)
        => Dispatcher.InvokeAsync<string?>(doc =>
        {
            // The callback receives the current document; the request is refused unless its
            // project key matches the conversation's drawing.
            if (doc is null || ProjectRef.KeyOf(doc) != projectKey)
                return $"Ative o desenho \"{projectTitle}\" no AutoCAD para selecionar.";

            var database = doc.Database;
            var found = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            Autodesk.AutoCAD.DatabaseServices.Extents3d? union = null;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // Each value is a handle. Unknown handles, erased objects, non-entities and
                // entities outside the current space are skipped without a message.
                foreach (var value in ids)
                {
                    if (!database.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(value), out var id)) continue;
                    if (id.IsNull || id.IsErased) continue;
                    if (transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        is not Autodesk.AutoCAD.DatabaseServices.Entity entity) continue;
                    if (entity.OwnerId != database.CurrentSpaceId) continue;
                    found.Add(id);
                    // Bounds of the kept entities are merged into one box; an entity with no
                    // bounds is still selected but does not affect the zoom.
                    if (BradaRa.Tools.Cad.Bounds(entity) is { } box)
                        union = union is { } current ? Grow(current, box) : box;
                }
                transaction.Commit();
            }
            // When nothing was kept, the selection is not touched and the message is returned
            // instead.
            if (found.Count == 0) return "Esses objetos não existem mais no desenho (ou estão em outro espaço/layout).";
            doc.Editor.SetImpliedSelection(found.ToArray());
            if (union is { } extents) BradaRa.Tools.Cad.ZoomTo(doc.Editor, extents);
            // A null result means success to the caller.
            return null;
        }, true, CancellationToken.None);

    /// <summary>
    /// Extents3d is a struct, so AddExtents changes only the copy and first is left as it was.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.Extents3d Grow(
        Autodesk.AutoCAD.DatabaseServices.Extents3d first, Autodesk.AutoCAD.DatabaseServices.Extents3d second)
    {
        var merged = first;
        merged.AddExtents(second);
        return merged;
    }

    /// <summary>
    /// Turns major.minor into the label used in the prompt and logs. Unlisted pairs fall back to
    /// the raw number; for example, 23.1 gives "R23.1".
    /// </summary>
    private static string YearOf(Version version) => (version.Major, version.Minor) switch
    {
        (24, 0) => "2021",
        (24, 1) => "2022",
        (24, 2) => "2023",
        (24, 3) => "2024",
        (25, 0) => "2025",
        (25, 1) => "2026",
        (26, 0) => "2027",
        _ => $"R{version.Major}.{version.Minor}"
    };

    /// <summary>
    /// AutoCAD keys the palette's saved state to this id, so it has to stay the same from one
    /// session to the next.
    /// </summary>
    private static readonly Guid PaletteId = new("0E6B4C2D-7A51-4F3E-9B8C-2D41A7E5C913");
}
