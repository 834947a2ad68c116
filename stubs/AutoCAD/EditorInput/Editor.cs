// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Editor: the command line, the implied (pickfirst) selection, the current view and commands. The only
// command the stand-in runs is UNDO with Mark or Back, over the drawing's undo history.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput;

public sealed class Editor
{
    private readonly Document _document;
    private ObjectId[] _implied = Array.Empty<ObjectId>();

    internal Editor(Document document) => _document = document;

    /// <summary>True when no command is running.</summary>
    public bool IsQuiescent => _document.CommandInProgress.Length == 0;

    public ObjectId ActiveViewportId => _document.Database.ActiveViewportId;

    /// <summary>Writes to the command line (the stand-in writes to the console).</summary>
    public void WriteMessage(string message, params object[] parameter) =>
        Console.Write(parameter.Length == 0 ? message : string.Format(System.Globalization.CultureInfo.CurrentCulture, message, parameter));

    /// <summary>Sets the pickfirst selection (entities of the drawing).</summary>
    public void SetImpliedSelection(ObjectId[] selectedObjects) =>
        _implied = selectedObjects.Where(id => !id.IsNull && ReferenceEquals(id.Db, _document.Database)).Distinct().ToArray();

    /// <summary>The pickfirst selection: OK with the live selected objects, Error when there are none.</summary>
    public PromptSelectionResult SelectImplied()
    {
        var live = _implied.Where(id => !id.IsErased).ToArray();
        return live.Length == 0
            ? new PromptSelectionResult(PromptStatus.Error, null)
            : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
    }

    /// <summary>A copy of the current view; changes to it apply through <see cref="SetCurrentView"/>.</summary>
    public ViewTableRecord GetCurrentView() => new(Viewport.View);

    public void SetCurrentView(ViewTableRecord value)
    {
        if (value.View.Width <= 0 || value.View.Height <= 0)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "The view needs a positive width and height.");
        }

        Viewport.SetView(value.View);
    }

    /// <summary>Redraws the viewports from their database records (nothing to redraw in the stand-in).</summary>
    public void UpdateTiledViewportsFromDatabase()
    {
    }

    /// <summary>Runs UNDO with Mark (M) or Back (B); needs the command context.</summary>
    public Task CommandAsync(params object[] parameter)
    {
        var tokens = parameter.Select(p => Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture)!.TrimStart('_', '.', '-', '\'').ToUpperInvariant()).ToArray();
        if (tokens.Length == 2 && tokens[0] == "UNDO" && tokens[1] is "MARK" or "M" or "BACK" or "B")
        {
            var back = tokens[1] is "BACK" or "B";
            return _document.RunCommand("UNDO", () =>
            {
                if (back)
                {
                    _document.Database.UndoBack();
                }
                else
                {
                    _document.Database.PlaceUndoMark();
                }
            });
        }

        throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "The stand-in runs only UNDO Mark and UNDO Back: " + string.Join(" ", tokens));
    }

    private ViewportTableRecord Viewport => (ViewportTableRecord)_document.Database.ActiveViewportId.Resolve()!;
}

public enum PromptStatus
{
    None,
    OK,
    Error,
    Cancel,
}

public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value)
    {
        Status = status;
        Value = value;
    }

    public PromptStatus Status { get; }

    public SelectionSet? Value { get; }
}

public sealed class SelectionSet
{
    private readonly ObjectId[] _ids;

    internal SelectionSet(ObjectId[] ids) => _ids = ids;

    public int Count => _ids.Length;

    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
}
