namespace BradaRa.UI;

internal sealed partial class Palette
{
    /// <summary>Tema do host: COLORTHEME é 0 no Escuro e 1 no Claro.</summary>
    private static partial bool IsHostThemeDark()
    {
        try
        {
            return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME")) == 0;
        }
        catch
        {
            return false;
        }
    }
}
