// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Windows: the application window and the palette set (a dockable window hosting WPF content), kept as
// plain holders of what callers set.
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows;

/// <summary>The application's main window.</summary>
public sealed class Window
{
    internal Window()
    {
    }

    /// <summary>No native window exists in the stand-in.</summary>
    public IntPtr Handle => IntPtr.Zero;
}

[Flags]
public enum PaletteSetStyles
{
    ShowPropertiesMenu = 1,
    ShowAutoHideButton = 2,
    ShowCloseButton = 4,
}

[Flags]
public enum DockSides
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 4,
    Bottom = 8,
}

public class PaletteSet
{
    private readonly List<(string Name, Visual Control)> _visuals = new();

    public PaletteSet(string name, string cmd, Guid toolID)
    {
        Name = name;
        Command = cmd;
        Id = toolID;
    }

    internal string Name { get; }

    internal string Command { get; }

    internal Guid Id { get; }

    public PaletteSetStyles Style { get; set; }

    public System.Drawing.Size MinimumSize { get; set; }

    public System.Drawing.Size Size { get; set; }

    public DockSides DockEnabled { get; set; }

    public DockSides Dock { get; set; }

    public bool KeepFocus { get; set; }

    public bool Visible { get; set; }

    /// <summary>Adds a palette showing the WPF element.</summary>
    public void AddVisual(string name, Visual control, bool bResizeContentToFit) => _visuals.Add((name, control));
}
