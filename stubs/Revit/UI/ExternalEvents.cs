// Stand-in of the Revit API for building and testing without Revit.
// External applications, commands and events, and posted commands.
namespace Autodesk.Revit.UI;

public enum Result
{
    Succeeded,
    Failed,
}

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);

    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, DB.ElementSet elements);
}

public interface IExternalCommandAvailability
{
    bool IsCommandAvailable(UIApplication applicationData, DB.CategorySet selectedCategories);
}

public class ExternalCommandData
{
    /// <summary>Stand-in only: what a command run in <paramref name="application"/> receives.</summary>
    public ExternalCommandData(UIApplication application) => Application = application;

    public UIApplication Application { get; }
}

public interface IExternalEventHandler
{
    void Execute(UIApplication app);

    string GetName();
}

public enum ExternalEventRequest
{
    Accepted,
    Pending,
    Denied,
}

/// <summary>Runs a handler on the UI thread of the session it was created in.</summary>
public class ExternalEvent
{
    private readonly IExternalEventHandler _handler;
    private readonly UIApplication _uiApplication;
    private int _pending;

    private ExternalEvent(IExternalEventHandler handler, UIApplication uiApplication)
    {
        _handler = handler;
        _uiApplication = uiApplication;
    }

    /// <summary>Binds to the UIApplication created last.</summary>
    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new(handler, UIApplication.Current ?? throw new Exceptions.InvalidOperationException("There is no UI session to raise events in."));

    /// <summary>Queues one run of the handler; Pending while a run is already queued.</summary>
    public ExternalEventRequest Raise()
    {
        if (Interlocked.Exchange(ref _pending, 1) == 1) return ExternalEventRequest.Pending;
        _uiApplication.Post(() =>
        {
            Interlocked.Exchange(ref _pending, 0);
            _handler.Execute(_uiApplication);
        });
        return ExternalEventRequest.Accepted;
    }
}

public enum PostableCommand
{
    Undo,
}

public class RevitCommandId
{
    private RevitCommandId(PostableCommand command) => Command = command;

    internal PostableCommand Command { get; }

    public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new(postableCommand);
}

/// <summary>Nothing is shown: the stand-in writes the dialog to the trace.</summary>
public static class TaskDialog
{
    public static void Show(string title, string mainInstruction) =>
        System.Diagnostics.Trace.WriteLine($"Revit API stand-in: task dialog '{title}': {mainInstruction}");
}

public enum UITheme
{
    Light,
    Dark,
}

public static class UIThemeManager
{
    /// <summary>The stand-in's theme is always light.</summary>
    public static UITheme CurrentTheme => UITheme.Light;
}
