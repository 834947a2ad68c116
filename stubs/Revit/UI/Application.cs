// Stand-in of the Revit API for building and testing without Revit.
// The UI session: the active document, a single "UI thread" that runs external events and posted
// commands one after the other, dockable panes, and the startup view of it (UIControlledApplication).
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public class UIApplication
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Dictionary<Guid, DockablePane> _panes = new();
    private readonly Dictionary<Document, UIDocument> _uiDocuments = new();

    /// <summary>Stand-in only: a UI session over <paramref name="application"/>. It becomes the session that
    /// ExternalEvent.Create binds to, and starts the thread that plays the host's UI thread.</summary>
    public UIApplication(ApplicationServices.Application application)
    {
        Application = application;
        Current = this;
        var thread = new Thread(Pump) { IsBackground = true, Name = "Revit API stand-in UI thread" };
        thread.Start();
    }

    public ApplicationServices.Application Application { get; }

    public UIDocument? ActiveUIDocument { get; private set; }

    /// <summary>The stand-in has no main window.</summary>
    public IntPtr MainWindowHandle => IntPtr.Zero;

    /// <summary>Stand-in only: makes <paramref name="document"/> the active one, showing <paramref name="view"/>
    /// (or its current view), and raises ViewActivated.</summary>
    public UIDocument Activate(Document document, View? view = null)
    {
        if (!_uiDocuments.TryGetValue(document, out var uiDocument))
            _uiDocuments[document] = uiDocument = new UIDocument(this, document);
        ActiveUIDocument = uiDocument;
        if (view is not null) uiDocument.ActiveView = view;
        else RaiseViewActivated(document, document.ActiveView);
        return uiDocument;
    }

    public DockablePane GetDockablePane(DockablePaneId id) =>
        _panes.TryGetValue(id.Guid, out var pane) ? pane : throw new Exceptions.ArgumentException($"No dockable pane is registered as {id.Guid}.");

    /// <summary>Commands can be posted while a document is active and no transaction is open.</summary>
    public bool CanPostCommand(RevitCommandId commandId) => ActiveUIDocument?.Document.ActiveTransaction is null && ActiveUIDocument is not null;

    /// <summary>Runs the command on the UI thread once the work in progress there is done.</summary>
    public void PostCommand(RevitCommandId commandId)
    {
        if (!CanPostCommand(commandId)) throw new Exceptions.InvalidOperationException("The command cannot be posted now.");
        Post(() =>
        {
            switch (commandId.Command)
            {
                case PostableCommand.Undo:
                    ActiveUIDocument?.Document.Undo();
                    break;
            }
        });
    }

    internal static UIApplication? Current { get; private set; }

    internal event EventHandler<ViewActivatedEventArgs>? ViewActivated;

    internal void RaiseViewActivated(Document document, View? view) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document, view));

    internal void Register(DockablePaneId id, DockablePane pane)
    {
        if (!_panes.TryAdd(id.Guid, pane)) throw new Exceptions.ArgumentException($"A dockable pane is already registered as {id.Guid}.");
    }

    /// <summary>Queues work for the UI thread.</summary>
    internal void Post(Action work) => _queue.Add(work);

    private void Pump()
    {
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                // The host swallows what an external event handler throws; so does the stand-in.
                System.Diagnostics.Trace.WriteLine("Revit API stand-in: UI thread work failed: " + ex);
            }
        }
    }
}

/// <summary>The UI session as an external application sees it at startup: ribbon, panes and events.</summary>
public class UIControlledApplication
{
    private readonly UIApplication _uiApplication;
    private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();

    /// <summary>Stand-in only: the startup view of <paramref name="uiApplication"/>.</summary>
    public UIControlledApplication(UIApplication uiApplication) => _uiApplication = uiApplication;

    public ApplicationServices.ControlledApplication ControlledApplication => new(_uiApplication.Application);

    public IntPtr MainWindowHandle => _uiApplication.MainWindowHandle;

    public event EventHandler<ViewActivatedEventArgs> ViewActivated
    {
        add => _uiApplication.ViewActivated += value;
        remove => _uiApplication.ViewActivated -= value;
    }

    /// <summary>Never raised: the stand-in's theme does not change.</summary>
    public event EventHandler<ThemeChangedEventArgs> ThemeChanged
    {
        add { }
        remove { }
    }

    public void CreateRibbonTab(string tabName)
    {
        if (string.IsNullOrWhiteSpace(tabName) || !_tabs.TryAdd(tabName, new List<RibbonPanel>()))
            throw new Exceptions.ArgumentException($"The tab '{tabName}' already exists or has no name.");
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!_tabs.TryGetValue(tabName, out var panels))
            throw new Exceptions.ArgumentException($"There is no tab '{tabName}'.");
        if (panels.Any(p => p.Name == panelName))
            throw new Exceptions.ArgumentException($"The tab '{tabName}' already has a panel '{panelName}'.");
        var panel = new RibbonPanel(panelName);
        panels.Add(panel);
        return panel;
    }

    /// <summary>Registers the pane and asks the provider to set it up right away.</summary>
    public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
    {
        var data = new DockablePaneProviderData();
        provider.SetupDockablePane(data);
        _uiApplication.Register(id, new DockablePane(title, data));
    }
}
