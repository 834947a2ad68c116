/*
 * Connects the add-in to Revit as an external application. OnStartup sets the log folder, loads
 * settings, records the Revit version and main window handle, initializes the dispatcher, attaches
 * the change trackers, then creates the single chat pane and registers it as a dockable pane that
 * follows view activation. Ribbon buttons reach ExecuteCommand, which shows the pane on a chosen
 * tab. The ICoreBridge members let the pane build tools and prompts, select elements through the
 * dispatcher on the Revit side, and read revisions. Settings is shared state that is swapped for a
 * new object rather than edited in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.Versioning;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using BradaRa.Agent;
using BradaRa.Agent.FreeTools;
using BradaRa.Agent.Normativo;
using BradaRa.Loader;
using BradaRa.Infrastructure;
using BradaRa.Normativo.Revit;
using BradaRa.Tools;
using BradaRa.UI;

namespace BradaRa;

/// <summary>
/// Ponto de entrada no Revit.
/// </summary>
public sealed class CoreApplication : IExternalApplication, ICoreBridge, IChatHost
{
    /// <summary>
    /// Fixed identifier used both to register the pane in OnStartup and to look it up again in
    /// ShowPane, so both calls must keep using this same value.
    /// </summary>
    public static readonly DockablePaneId PaneId = new(Guid.Parse("3F6D9C2B-8E41-4A7B-B5D2-1C9E8A7F6B30"));

    /// <summary>
    /// Created in OnStartup and null before that, which is why every use goes through ?. and may be
    /// skipped.
    /// </summary>
    private ChatPane _pane;
    /// <summary>
    /// Revit main window handle, set at startup and refreshed on each ribbon command; while it is
    /// nint.Zero, dialogs open with no owner.
    /// </summary>
    private nint _mainWindow;
    private INormativeHost _normativeHost;
    private IFreeToolsHost _freeTools;

    public PluginSettings Settings { get; private set; } = new();
    public RevitDispatcher Dispatcher { get; } = new();
    public ChangeTracker Tracker { get; } = new();
    /// <summary>
    /// Created lazily on first read with the RevitVersion string current at that moment; reading it
    /// before OnStartup would lock in the empty version.
    /// </summary>
    public INormativeHost NormativeHost => _normativeHost ??= new RevitNormativeHost(Dispatcher, NormativeChanges, RevitVersion);
    public RevitChangeHub NormativeChanges { get; } = new();
    /// <summary>
    /// Also created on first read and reused afterwards; it shares the same Dispatcher and Tracker
    /// as the other services.
    /// </summary>
    public IFreeToolsHost FreeTools => _freeTools ??= new RevitFreeToolsHost(Dispatcher, Tracker);
    public UndoService Undo { get; }
    public string RevitVersion { get; private set; } = string.Empty;

    public CoreApplication()
    {
        // Built in the constructor because it needs Dispatcher and Tracker, whose property
        // initializers have already run before the constructor body.
        Undo = new UndoService(Dispatcher, Tracker);
    }

    public Result OnStartup(UIControlledApplication application)
    {
        // Set before loading settings so that anything logged during the rest of startup goes to
        // the plugin's log folder.
        AgentLog.Directory = PluginSettings.LogFolder;
        Settings = PluginSettings.Load();
        // Stored before the pane and the lazy hosts are created, because the system prompt and the
        // normative host both read it.
        RevitVersion = application.ControlledApplication.VersionNumber;
        _mainWindow = application.MainWindowHandle;
        Dispatcher.Initialize();
        Tracker.Attach(application);
        NormativeChanges.Attach(application);

        // Only one pane instance exists; the provider below hands this same object to Revit as the
        // dock content.
        _pane = new ChatPane(this);
        application.RegisterDockablePane(PaneId, "Arqevik", new ChatPaneProvider(_pane));
        // Lets the pane switch to whichever project and view become active; OnShutdown removes the
        // same handler.
        application.ViewActivated += OnViewActivated;
        AgentLog.Info($"Arqevik iniciado no Revit {RevitVersion} ({application.ControlledApplication.VersionBuild}).");
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Null-conditional because startup may have failed before the pane was created.
        _pane?.Shutdown();
        NormativeChanges.Detach(application);
        application.ViewActivated -= OnViewActivated;
        return Result.Succeeded;
    }

    // ------------------------------------------------------------------
    // Comandos (a partir dos botões do ribbon)
    // ------------------------------------------------------------------

    private void OnViewActivated(object sender, ViewActivatedEventArgs e)
    {
        // The handler runs inside a Revit event, so exceptions are logged here instead of being
        // allowed to escape into Revit.
        try
        {
            Activate(e.Document, e.CurrentActiveView);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao trocar de projeto no painel", ex);
        }
    }

    /// <summary>
    /// Maps a ribbon command id to a pane tab or the settings dialog. An unknown id, or any
    /// exception, returns Failed and puts the text in message for Revit to report.
    /// </summary>
    public Result ExecuteCommand(string commandId, ExternalCommandData commandData, ref string message)
    {
        // Refreshed before any window opens so that a dialog started from this command can use it
        // as owner.
        _mainWindow = commandData.Application.MainWindowHandle;
        try
        {
            switch (commandId)
            {
                case "chat":
                    ShowPane(commandData.Application, PaneTab.Assistant);
                    return Result.Succeeded;
                case "diagnose":
                    ShowPane(commandData.Application, PaneTab.Assistant, QuickActions.Diagnose);
                    return Result.Succeeded;
                case "render":
                    ShowPane(commandData.Application, PaneTab.Render);
                    return Result.Succeeded;
                case "history":
                    ShowPane(commandData.Application, PaneTab.History);
                    return Result.Succeeded;
                case "settings":
                    // A null owner makes OpenSettings fall back to the Revit main window handle.
                    OpenSettings(null);
                    return Result.Succeeded;
                default:
                    message = "Comando desconhecido: " + commandId;
                    return Result.Failed;
            }
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha no comando " + commandId, ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Switches the pane to the active document and view first, so the tab and any quick action
    /// (for example Diagnose) run against the current project.
    /// </summary>
    private void ShowPane(UIApplication app, PaneTab tab, QuickAction action = null)
    {
        Activate(app.ActiveUIDocument?.Document, app.ActiveUIDocument?.ActiveView);
        app.GetDockablePane(PaneId).Show();
        _pane?.ShowTab(tab);
        if (action != null) _pane?.RunQuickAction(action);
    }

    /// <summary>Alterna o painel para o projeto e a vista ativos.</summary>
    private void Activate(Document doc, View view)
    {
        // Stays null when there is no view or when the check throws, so a failing check never
        // blocks switching projects.
        string problem = null;
        try
        {
            if (view != null) problem = ViewCapture.Problem(view);
        }
        catch (Exception ex)
        {
            AgentLog.Error("Falha ao conferir a vista ativa", ex);
        }
        // The view name and the capture problem travel together, which lets the pane warn about an
        // unsuitable view right away.
        _pane?.ActivateProject(ProjectRef.From(doc), view?.Name, problem);
    }

    public void OpenSettings(Window owner, SettingsPage page = SettingsPage.Assistant)
    {
        // CreditsChanged refreshes the pane while the dialog is still open; OnSettingsChanged runs
        // again after it closes, whether or not the user saved.
        var window = new SettingsWindow(Settings, page)
        {
            CreditsChanged = () => _pane?.OnSettingsChanged()
        };
        // A WPF owner is used when one is given; otherwise the interop helper sets the Revit main
        // window as the Win32 owner of the dialog.
        if (owner != null) window.Owner = owner;
        else if (_mainWindow != nint.Zero)
            new WindowInteropHelper(window) { Owner = _mainWindow };
        // Settings is replaced only when the dialog reports OK and produced a result; cancelling
        // keeps the previous object.
        if (window.ShowDialog() == true && window.Result != null)
            Settings = window.Result;
        _pane?.OnSettingsChanged();
    }

    /// <summary>Mostra uma janela tendo como dona a janela principal do Revit.</summary>
    public void ShowOwned(Window window)
    {
        if (_mainWindow != nint.Zero)
            new WindowInteropHelper(window) { Owner = _mainWindow };
        window.Show();
    }

    // ------------------------------------------------------------------
    // ICoreBridge
    // ------------------------------------------------------------------

    public IConversationTools CreateTools(ProjectRef project) =>
        new RevitToolHost(Dispatcher, () => Settings, Tracker, project);

    /// <summary>
    /// Reads the code-tool flag and extra instructions from the settings passed in, not from the
    /// Settings property.
    /// </summary>
    public string SystemPrompt(PluginSettings settings) =>
        Prompts.System(RevitVersion, settings.EnableCodeTool, settings.ExtraInstructions);

    /// <summary>
    /// Runs on the Revit side through the dispatcher and returns null on success or a message for
    /// the user. Ids no longer in the model are dropped: given ids 10 and 20 where 20 was deleted,
    /// only 10 is selected and shown, and null is returned.
    /// </summary>
    public Task<string> SelectAsync(string projectKey, string projectTitle, IReadOnlyCollection<long> ids)
    {
        return Dispatcher.InvokeAsync(app =>
        {
            var uidoc = app.ActiveUIDocument;
            // Refuses to select anything when the active document is not the conversation's
            // project.
            if (ProjectRef.KeyOf(uidoc?.Document) != projectKey)
                return "Ative o projeto \"" + projectTitle + "\" no Revit para selecionar.";
            var found = ids.Select(i => new ElementId(i)).Where(id => uidoc.Document.GetElement(id) != null).ToList();
            uidoc.Selection.SetElementIds(found);
            // Zooms only when something was found, since an empty list has nothing to show.
            if (found.Count > 0) uidoc.ShowElements(found);
            return found.Count == 0 ? "Esses elementos não existem mais no modelo." : null;
        }, CancellationToken.None);
    }

    public long DocumentRevision(string projectKey) => Tracker.Revision(projectKey);

    /// <summary>Grava as preferências e passa a valer nas próximas interações.</summary>
    public void UpdateSettings(Action<PluginSettings> change)
    {
        // Changes are applied to a clone and then swapped in, so code holding the old object never
        // sees a half-applied change.
        var next = Settings.Clone();
        change(next);
        // A failed save is only logged, so the new settings still take effect for this session
        // even though they were not written to disk.
        try { next.Save(); }
        catch (Exception ex) { AgentLog.Error("Falha ao salvar configurações", ex); }
        Settings = next;
    }

    // ------------------------------------------------------------------

    private sealed class ChatPaneProvider : IDockablePaneProvider
    {
        private readonly ChatPane _pane;
        public ChatPaneProvider(ChatPane pane) => _pane = pane;

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = _pane;
            // Docks on the right with a minimum width of 360; VisibleByDefault false keeps it
            // hidden until a command calls ShowPane.
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,
                MinimumWidth = 360
            };
            data.VisibleByDefault = false;
            data.EditorInteraction = new EditorInteraction(EditorInteractionType.KeepAlive);
        }
    }
}
