// Stand-in of the Revit API for building and testing without Revit.
// UI events: view activation and theme change.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events;

public class ViewActivatedEventArgs : EventArgs
{
    internal ViewActivatedEventArgs(Document document, View? currentActiveView)
    {
        Document = document;
        CurrentActiveView = currentActiveView;
    }

    public Document Document { get; }

    public View? CurrentActiveView { get; }
}

/// <summary>Declared for subscribers; the stand-in's theme never changes.</summary>
public class ThemeChangedEventArgs : EventArgs
{
    private ThemeChangedEventArgs()
    {
    }
}
