/*
 * Builds the ribbon's theme-aware icons as bitmaps. Each public method gives `Render` a drawing
 * callback in a unit square of side s, and `Render` rasterizes it at s pixels. Shapes are placed
 * as fractions of s, so one definition serves both 16 and 32 pixel slots. The dark flag picks a
 * lighter accent or, for the logo, white faces.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BradaRa.Loader;

/// <summary>
/// Vector icons for the ribbon, in WPF DrawingVisual space (y grows downward),
/// so each icon is defined once and rasterized at any size. The assistant
/// button uses the app-mark geometry (Brand.DrawMark). The others are simple
/// icons so a tool's function reads at a glance.
/// </summary>
internal static class Icons
{
    /// <summary>High-contrast accent: teal (700) on light, 500 on dark.</summary>
    private static Color Accent(bool dark) => dark ? Brand.Turquesa : Brand.TurquesaEscuro;

    /// <summary>
    /// Uses 4% padding, and passes the dark flag as `inverse`, so the navy faces of the mark turn
    /// white on dark themes.
    /// </summary>
    public static BitmapSource Logo(int size, bool dark = false) =>
        Render(size, (dc, s) => Brand.DrawMark(dc, s, 0.04, dark));

    // Magnifier over a pulse line.
    public static BitmapSource Diagnose(int size, bool dark = false) => Render(size, (dc, s) =>
    {
        var brush = new SolidColorBrush(Accent(dark));
        // Stroke width scales with size. At s = 32 the lens ring is about 3.5 px wide.
        var pen = new Pen(brush, s * 0.11) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawEllipse(null, pen, new Point(s * 0.42, s * 0.42), s * 0.28, s * 0.28);
        // The handle starts 0.21·√2 ≈ 0.30 of s from the lens centre, just past the 0.28 radius,
        // so it leaves the rim diagonally.
        dc.DrawLine(pen, new Point(s * 0.63, s * 0.63), new Point(s * 0.88, s * 0.88));
        var pulse = new Pen(brush, s * 0.07) { LineJoin = PenLineJoin.Round };
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is open and unfilled, and is drawn with a null brush, so the pulse
            // appears only as a stroke inside the lens.
            ctx.BeginFigure(new Point(s * 0.20, s * 0.44), false, false);
            ctx.LineTo(new Point(s * 0.32, s * 0.44), true, false);
            ctx.LineTo(new Point(s * 0.39, s * 0.28), true, false);
            ctx.LineTo(new Point(s * 0.47, s * 0.56), true, false);
            ctx.LineTo(new Point(s * 0.53, s * 0.44), true, false);
            ctx.LineTo(new Point(s * 0.64, s * 0.44), true, false);
        }
        dc.DrawGeometry(null, pulse, geometry);
    });

    // Camera with a sparkle (render image).
    public static BitmapSource Camera(int size, bool dark = false) => Render(size, (dc, s) =>
    {
        var brush = new SolidColorBrush(Accent(dark));
        dc.DrawRoundedRectangle(brush, null, new Rect(s * 0.06, s * 0.30, s * 0.88, s * 0.58), s * 0.10, s * 0.10);
        // This viewfinder bump spans 0.18 to 0.36 of s, overlapping the body's top edge at 0.30,
        // so the two merge into one silhouette.
        dc.DrawRoundedRectangle(brush, null, new Rect(s * 0.30, s * 0.18, s * 0.34, s * 0.18), s * 0.05, s * 0.05);
        // A white disc of radius 0.21 under an accent disc of radius 0.13 leaves a white lens ring
        // 0.08 of s wide. It stays white on dark themes too.
        dc.DrawEllipse(Brushes.White, null, new Point(s * 0.50, s * 0.59), s * 0.21, s * 0.21);
        dc.DrawEllipse(brush, null, new Point(s * 0.50, s * 0.59), s * 0.13, s * 0.13);
        var sparkle = new StreamGeometry();
        // The star alternates tip points at distance `outer` on the axes with notch points at
        // `inner` along the diagonals. At s = 32 these are 4.48 and 1.12 px.
        double cx = s * 0.80, cy = s * 0.16, outer = s * 0.14, inner = s * 0.035;
        using (var ctx = sparkle.Open())
        {
            ctx.BeginFigure(new Point(cx, cy - outer), true, true);
            ctx.LineTo(new Point(cx + inner, cy - inner), true, false);
            ctx.LineTo(new Point(cx + outer, cy), true, false);
            ctx.LineTo(new Point(cx + inner, cy + inner), true, false);
            ctx.LineTo(new Point(cx, cy + outer), true, false);
            ctx.LineTo(new Point(cx - inner, cy + inner), true, false);
            ctx.LineTo(new Point(cx - outer, cy), true, false);
            ctx.LineTo(new Point(cx - inner, cy - inner), true, false);
        }
        dc.DrawGeometry(brush, null, sparkle);
    });

    // Clock face with a counter-clockwise arrow (history / undo).
    public static BitmapSource History(int size, bool dark = false) => Render(size, (dc, s) =>
    {
        var brush = new SolidColorBrush(Accent(dark));
        var pen = new Pen(brush, s * 0.10) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // Face ring plus two hands from the centre: one up to 12 o'clock, one down-right.
        dc.DrawEllipse(null, pen, new Point(s * 0.52, s * 0.52), s * 0.36, s * 0.36);
        dc.DrawLine(pen, new Point(s * 0.52, s * 0.52), new Point(s * 0.52, s * 0.30));
        dc.DrawLine(pen, new Point(s * 0.52, s * 0.52), new Point(s * 0.68, s * 0.62));
        var arrow = new StreamGeometry();
        using (var ctx = arrow.Open())
        {
            // A filled triangle at the upper left forms the arrowhead sitting on the ring.
            ctx.BeginFigure(new Point(s * 0.02, s * 0.36), true, true);
            ctx.LineTo(new Point(s * 0.30, s * 0.36), true, false);
            ctx.LineTo(new Point(s * 0.12, s * 0.14), true, false);
        }
        dc.DrawGeometry(brush, null, arrow);
    });

    // Eight-pointed gear (settings). Navy on light, mist on dark.
    public static BitmapSource Gear(int size, bool dark = false) => Render(size, (dc, s) =>
    {
        // The gear uses navy or mist instead of the teal accent.
        var brush = new SolidColorBrush(dark ? Brand.Nevoa : Brand.Marinho);
        double c = s / 2;
        // Nonzero fill lets the overlapping teeth and disc merge without the overlaps cancelling
        // out.
        var teeth = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (int i = 0; i < 8; i++)
        {
            // Each tooth is a 0.16 by 0.24 bar hanging from the top edge, and is rotated i·45°
            // about the centre. Eight steps cover 360°. The bar reaches down to 0.28, below the
            // disc's top at 0.17, so each tooth joins the body.
            var tooth = new RectangleGeometry(new Rect(c - s * 0.08, s * 0.04, s * 0.16, s * 0.24));
            tooth.Transform = new RotateTransform(i * 45, c, c);
            teeth.Children.Add(tooth);
        }
        teeth.Children.Add(new EllipseGeometry(new Point(c, c), s * 0.33, s * 0.33));
        // Hole cut as a separate geometry so it works regardless of figure winding.
        var gear = new CombinedGeometry(GeometryCombineMode.Exclude, teeth, new EllipseGeometry(new Point(c, c), s * 0.14, s * 0.14));
        dc.DrawGeometry(brush, null, gear);
    });

    private static BitmapSource Render(int size, Action<DrawingContext, double> draw)
    {
        var visual = new DrawingVisual();
        // The callback gets the pixel size as its unit length, so the drawing coordinates equal
        // the output pixels.
        using (var dc = visual.RenderOpen()) draw(dc, size);
        // At 96 DPI one device-independent unit is one pixel. Pbgra32 keeps the transparent
        // background.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // The bitmap is frozen so it can be reused as a button image.
        bitmap.Freeze();
        return bitmap;
    }
}
