using System.Windows;
using System.Windows.Media;

namespace BradaRa.Loader;

/// <summary>
/// Obmetra brand identity (Manual da Marca): colors, the app mark as vector
/// geometry, and the wordmark. The mark is drawn as vectors, not a raster file, so it is
/// crisp at any size and can be tinted for light or dark backgrounds.
/// </summary>
public static class Brand
{
    public const string Name = "Obmetra";
    public const string Wordmark = "Obmetra";

    // Royal Navy 800 / Turquoise 500 / Turquoise 700 / Mist 50 / Slate 500
    public static readonly Color Marinho = Color.FromRgb(0x10, 0x1F, 0x3F);
    public static readonly Color Turquesa = Color.FromRgb(0x56, 0xB7, 0xB5);
    public static readonly Color TurquesaEscuro = Color.FromRgb(0x08, 0x7C, 0x80);
    public static readonly Color Nevoa = Color.FromRgb(0xF5, 0xF8, 0xFA);
    public static readonly Color Ardosia = Color.FromRgb(0x53, 0x61, 0x74);

    // The mark's faces: (sidewall, outline points).
    private static readonly (bool Wall, Point[] P)[] MarkFaces =
    {
        (false, new[] { new Point(662, 172), new Point(972, 368), new Point(628, 576), new Point(629, 810), new Point(452, 1030), new Point(88, 1030) }),
        (true,  new[] { new Point(628, 576), new Point(972, 368), new Point(972, 737) }),
        (false, new[] { new Point(792, 653), new Point(972, 737), new Point(972, 1056), new Point(792, 945) }),
        (true,  new[] { new Point(972, 737), new Point(1147, 821), new Point(1147, 1162), new Point(972, 1056) }),
    };

    private static readonly Rect MarkBounds = new(88, 172, 1059, 990);

    public static void DrawMark(DrawingContext dc, double size, double padding = 0.04, bool inverse = false)
    {
        double pad = size * padding;
        double scale = (size - 2 * pad) / Math.Max(MarkBounds.Width, MarkBounds.Height);
        double ox = (size - MarkBounds.Width * scale) / 2 - MarkBounds.X * scale;
        double oy = (size - MarkBounds.Height * scale) / 2 - MarkBounds.Y * scale;
        Point Map(Point p) => new(ox + p.X * scale, oy + p.Y * scale);

        foreach (var (wall, pts) in MarkFaces)
        {
            Color color = wall ? Turquesa : (inverse ? Colors.White : Marinho);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(Map(pts[0]), isFilled: true, isClosed: true);
                for (int i = 1; i < pts.Length; i++) ctx.LineTo(Map(pts[i]), isStroked: true, isSmoothJoin: false);
            }
            g.Freeze();
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            dc.DrawGeometry(brush, null, g);
        }
    }

    /// <summary>The app mark as a crisp, scalable image (for toolbars and dialogs).</summary>
    public static DrawingImage MarkImage(bool inverse = false)
    {
        var dv = new DrawingGroup();
        using (var dc = dv.Open()) DrawMark(dc, 100, 0, inverse);
        dv.Freeze();
        var image = new DrawingImage(dv);
        image.Freeze();
        return image;
    }
}
