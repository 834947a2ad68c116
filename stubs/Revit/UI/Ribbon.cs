// Stand-in of the Revit API for building and testing without Revit.
// Ribbon panels and buttons, and dockable panes: plain holders of what the add-in gives them.
using System.Windows;
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public class RibbonPanel
{
    private readonly List<RibbonItem> _items = new();

    internal RibbonPanel(string name) => Name = name;

    internal string Name { get; }

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        if (_items.Any(i => i.Name == itemData.Name))
            throw new Exceptions.ArgumentException($"The panel already has an item '{itemData.Name}'.");
        RibbonItem item = itemData switch
        {
            PushButtonData button => new PushButton(button),
            _ => throw new Exceptions.ArgumentException("The stand-in's ribbon holds push buttons only."),
        };
        _items.Add(item);
        return item;
    }
}

public abstract class RibbonItemData
{
    private protected RibbonItemData(string name) => Name = name;

    internal string Name { get; }

    public string ToolTip { get; set; } = string.Empty;

    public string LongDescription { get; set; } = string.Empty;
}

public class PushButtonData : RibbonItemData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
    {
        Text = text;
        AssemblyName = assemblyName;
        ClassName = className;
    }

    internal string Text { get; }

    internal string AssemblyName { get; }

    internal string ClassName { get; }

    public string AvailabilityClassName { get; set; } = string.Empty;
}

public abstract class RibbonItem
{
    private protected RibbonItem(string name) => Name = name;

    internal string Name { get; }
}

public class PushButton : RibbonItem
{
    internal PushButton(PushButtonData data) : base(data.Name) => Data = data;

    internal PushButtonData Data { get; }

    public ImageSource? Image { get; set; }

    public ImageSource? LargeImage { get; set; }
}

public class DockablePaneId
{
    public DockablePaneId(Guid guid) => Guid = guid;

    internal Guid Guid { get; }
}

public interface IDockablePaneProvider
{
    void SetupDockablePane(DockablePaneProviderData data);
}

public class DockablePaneProviderData
{
    internal DockablePaneProviderData()
    {
    }

    public FrameworkElement? FrameworkElement { get; set; }

    public DockablePaneState? InitialState { get; set; }

    public bool VisibleByDefault { get; set; } = true;

    public EditorInteraction? EditorInteraction { get; set; }
}

public class DockablePaneState
{
    public DockPosition DockPosition { get; set; }

    public int MinimumWidth { get; set; }
}

public enum DockPosition
{
    /// <summary>
    /// Revit's DockPosition also has Top, Left, Bottom, Floating and Tabbed; only Right exists
    /// here.
    /// </summary>
    Right,
}

public enum EditorInteractionType
{
    KeepAlive,
}

public class EditorInteraction
{
    public EditorInteraction(EditorInteractionType type) => Type = type;

    internal EditorInteractionType Type { get; }
}

public class DockablePane
{
    internal DockablePane(string title, DockablePaneProviderData data)
    {
        Title = title;
        Data = data;
        Shown = data.VisibleByDefault;
    }

    internal string Title { get; }

    internal DockablePaneProviderData Data { get; }

    internal bool Shown { get; private set; }

    /// <summary>
    /// Only records the flag here, where Revit also displays the pane.
    /// </summary>
    public void Show() => Shown = true;
}
