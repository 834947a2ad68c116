using System.Windows;
using System.Windows.Controls;
using BradaRa.Loader;

namespace BradaRa.UI;

/// <summary>A marca nas janelas: o desenho do carregador (Brand.MarkImage) e o nome ao lado.</summary>
internal static class BrandVisuals
{
    public static UIElement Logo(Palette p, double markSize, double fontSize)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Image { Source = Brand.MarkImage(p.IsDark), Width = markSize, Height = markSize });
        row.Children.Add(new TextBlock
        {
            Text = "Arqevik", FontSize = fontSize, FontWeight = FontWeights.SemiBold, Foreground = p.Text,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
        });
        return row;
    }
}
