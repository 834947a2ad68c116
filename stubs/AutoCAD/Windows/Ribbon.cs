// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// The ribbon: tabs of panels of buttons, kept as plain holders. The host's ribbon does not exist until
// the stand-in-only ComponentManager.LoadRibbon creates it (raising ItemInitialized, as a host does
// once its ribbon is up).
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

public static class ComponentManager
{
    public static RibbonControl? Ribbon { get; private set; }

    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized;

    /// <summary>Stand-in only: brings up the host's ribbon (once) and raises ItemInitialized.</summary>
    public static RibbonControl LoadRibbon()
    {
        Ribbon ??= new RibbonControl();
        ItemInitialized?.Invoke(null, new RibbonItemEventArgs());
        return Ribbon;
    }
}

public sealed class RibbonItemEventArgs : EventArgs
{
}

public class RibbonControl
{
    public Collection<RibbonTab> Tabs { get; } = new();

    public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
}

public class RibbonTab
{
    public string? Title { get; set; }

    public string? Id { get; set; }

    public bool IsActive { get; set; }

    public Collection<RibbonPanel> Panels { get; } = new();
}

public class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public class RibbonPanelSource
{
    public string? Title { get; set; }

    public Collection<RibbonItem> Items { get; } = new();
}

public enum RibbonItemSize
{
    Standard,
    Large,
}

public class RibbonItem
{
    public string? Id { get; set; }

    public string? Text { get; set; }

    public bool ShowText { get; set; }

    public bool ShowImage { get; set; }

    public ImageSource? Image { get; set; }

    public ImageSource? LargeImage { get; set; }

    public RibbonItemSize Size { get; set; }

    public object? ToolTip { get; set; }
}

/// <summary>An item that runs a command: the handler receives the item itself.</summary>
public class RibbonCommandItem : RibbonItem
{
    public object? CommandParameter { get; set; }

    public ICommand? CommandHandler { get; set; }
}

public class RibbonButton : RibbonCommandItem
{
    public Orientation Orientation { get; set; }
}

public class RibbonToolTip
{
    public string? Title { get; set; }

    public object? Content { get; set; }

    public object? ExpandedContent { get; set; }
}
