using Autodesk.Revit.UI;

namespace BradaRa.UI;

internal sealed partial class Palette
{
    /// <summary>Tema do host: o tema da interface do Revit.</summary>
    private static partial bool IsHostThemeDark()
    {
        try
        {
            return UIThemeManager.CurrentTheme == UITheme.Dark;
        }
        catch
        {
            return false;
        }
    }
}
