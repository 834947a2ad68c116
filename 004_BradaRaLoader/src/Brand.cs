/*
 * Draws the brand symbol and the ribbon icons as WPF vector drawings and turns the icons into
 * small frozen bitmaps. Brand holds the palette and a table of polygon faces in a fixed design
 * space. DrawMark scales that table into any square, and MarkImage wraps it in a DrawingImage at
 * 100 units. Icons sends every icon through Render, which gives a drawing lambda a DrawingContext
 * and the side length and then rasterises the result. Each icon picks its colours from a dark
 * flag, so callers must rebuild the icons when the theme changes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BradaRa.Loader;

// Identidade visual oficial da Obmetra.
//   Turquesa        #56B7B5 acento sobre o marinho
//   TurquesaEscuro  #087C80 acento sobre fundo claro
//   Marinho         #101F3F
//   Nevoa           #F5F8FA
//   Ardosia         #536174 texto de apoio
public static class Brand
{
    /// <summary>
    /// Shown as the ribbon tab title and as the prefix of the command-line message when the tab
    /// cannot be created.
    /// </summary>
    public const string Name = "Obmetra";
    public const string Wordmark = "Obmetra";

    /// <summary>
    /// The byte triples are the hex codes listed above; for example #101F3F is 16, 31, 63.
    /// </summary>
    public static readonly Color Marinho = Color.FromRgb(16, 31, 63);
    public static readonly Color Turquesa = Color.FromRgb(86, 183, 181);
    public static readonly Color TurquesaEscuro = Color.FromRgb(8, 124, 128);
    public static readonly Color Nevoa = Color.FromRgb(245, 248, 250);
    public static readonly Color Ardosia = Color.FromRgb(83, 97, 116);

    // Faces do símbolo: as de acento em turquesa, as demais em marinho (ou branco no inverso).
    private static readonly (bool Accent, System.Windows.Point[] Points)[] MarkFaces =
    {
        (false, new[]
        {
            new System.Windows.Point(662, 172), new System.Windows.Point(972, 368), new System.Windows.Point(628, 576),
            new System.Windows.Point(629, 810), new System.Windows.Point(452, 1030), new System.Windows.Point(88, 1030)
        }),
        (true, new[]
        {
            new System.Windows.Point(628, 576), new System.Windows.Point(972, 368), new System.Windows.Point(972, 737)
        }),
        (false, new[]
        {
            new System.Windows.Point(792, 653), new System.Windows.Point(972, 737),
            new System.Windows.Point(972, 1056), new System.Windows.Point(792, 945)
        }),
        (true, new[]
        {
            new System.Windows.Point(972, 737), new System.Windows.Point(1147, 821),
            new System.Windows.Point(1147, 1162), new System.Windows.Point(972, 1056)
        })
    };

    /// <summary>
    /// Bounding box of every point in MarkFaces: x runs from 88 to 1147 (width 1059) and y from 172
    /// to 1162 (height 990). DrawMark centres the mark from this box, so it must be updated
    /// whenever a face point moves outside it.
    /// </summary>
    private static readonly Rect MarkBounds = new Rect(88, 172, 1059, 990);

    // Desenha o símbolo centralizado num quadrado de lado size, com margem proporcional.
    public static void DrawMark(DrawingContext dc, double size, double padding = 0.04, bool inverse = false)
    {
        // The margin is a fraction of the side, so padding 0.04 at size 100 leaves 4 units on each
        // side.
        var margin = size * padding;
        // One uniform scale, taken from the longer side of the bounds (the 1059 width), keeps the
        // proportions. At size 100 and padding 0.04, scale = 92/1059 ≈ 0.0869, so the mark is 92
        // wide and about 86 tall.
        var scale = (size - 2 * margin) / System.Math.Max(MarkBounds.Width, MarkBounds.Height);
        // The offsets centre the scaled box and cancel its origin. offsetX = (100 − 92)/2 −
        // 88·0.0869 ≈ −3.6, so the leftmost point x=88 lands at x=4. offsetY = (100 − 86)/2 −
        // 172·0.0869 ≈ −7.9, so the top point lands near y=7 and the mark is centred vertically.
        var offsetX = (size - MarkBounds.Width * scale) / 2 - MarkBounds.X * scale;
        var offsetY = (size - MarkBounds.Height * scale) / 2 - MarkBounds.Y * scale;

        // Faces are painted in array order, so where two faces overlap the later one covers the
        // earlier.
        foreach (var (accent, points) in MarkFaces)
        {
            // Accent faces stay turquoise in both variants; only the non-accent faces switch to
            // white when inverse is set.
            var color = accent ? Turquesa : inverse ? Colors.White : Marinho;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // The figure is filled and closed, so the last vertex joins back to the first
                // without being repeated in the table. Every point goes through the same
                // scale-then-offset mapping.
                ctx.BeginFigure(new System.Windows.Point(offsetX + points[0].X * scale, offsetY + points[0].Y * scale), true, true);
                for (int i = 1; i < points.Length; i++)
                {
                    ctx.LineTo(new System.Windows.Point(offsetX + points[i].X * scale, offsetY + points[i].Y * scale), true, false);
                }
            }

            // Freezing the geometry and the brush makes them immutable, so WPF can render them
            // without change tracking and use them across threads.
            geometry.Freeze();
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            // No pen is passed, so the faces are fill only. Neighbouring faces meet at shared
            // vertices such as (628, 576) and (972, 368).
            dc.DrawGeometry(brush, null, geometry);
        }
    }

    /// <summary>
    /// Draws the mark in a 100-unit square with no padding (scale 100/1059 ≈ 0.094). The result is
    /// frozen and resolution-independent, and the caller decides its displayed size.
    /// </summary>
    public static DrawingImage MarkImage(bool inverse = false)
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            DrawMark(dc, 100, 0, inverse);
        }

        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}

// Os ícones seguem o tema do AutoCAD (COLORTHEME): turquesa sobre o fundo escuro,
// turquesa escuro sobre o fundo claro. No tema escuro o logo troca o marinho por branco.
internal static class Icons
{
    // Cor de destaque da Obmetra para o tema do AutoCAD: turquesa no escuro, turquesa escuro no claro.
    private static Color Accent(bool dark) => dark ? Brand.Turquesa : Brand.TurquesaEscuro;

    /// <summary>
    /// Logo keeps DrawMark's 0.04 margin and passes dark as inverse, so the non-accent faces turn
    /// white on the dark theme.
    /// </summary>
    public static BitmapSource Logo(int size, bool dark = false)
    {
        return Render(size, (dc, s) => Brand.DrawMark(dc, s, 0.04, dark));
    }

    // Diagnóstico
    public static BitmapSource Diagnose(int size, bool dark = false)
    {
        // The lens is centred at 0.42 of the side with radius 0.28. The handle starts at 0.63,
        // just past the rim (0.42 + 0.28·cos 45° ≈ 0.62), and runs to 0.88. A pen of 0.11·s gives
        // a 32-pixel icon a stroke of about 3.5 pixels.
        return Render(size, (dc, s) =>
        {
            var brush = new SolidColorBrush(Accent(dark));
            var pen = new Pen(brush, s * 0.11) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawEllipse(null, pen, new System.Windows.Point(s * 0.42, s * 0.42), s * 0.28, s * 0.28);
            dc.DrawLine(pen, new System.Windows.Point(s * 0.63, s * 0.63), new System.Windows.Point(s * 0.88, s * 0.88));

            // frequência cardíaca: a linha de ECG dentro da lente
            var ecg = new Pen(brush, s * 0.07) { LineJoin = PenLineJoin.Round };
            // The ECG trace is an open, unfilled polyline drawn only with the pen. It spans x
            // 0.20–0.64 and y 0.28–0.56, so it stays inside the lens.
            var wave = new StreamGeometry();
            using (var ctx = wave.Open())
            {
                ctx.BeginFigure(new System.Windows.Point(s * 0.20, s * 0.44), false, false);
                ctx.LineTo(new System.Windows.Point(s * 0.32, s * 0.44), true, false);
                ctx.LineTo(new System.Windows.Point(s * 0.39, s * 0.28), true, false);
                ctx.LineTo(new System.Windows.Point(s * 0.47, s * 0.56), true, false);
                ctx.LineTo(new System.Windows.Point(s * 0.53, s * 0.44), true, false);
                ctx.LineTo(new System.Windows.Point(s * 0.64, s * 0.44), true, false);
            }

            dc.DrawGeometry(null, ecg, wave);
        });
    }

    // Câmera — renderização.
    public static BitmapSource Camera(int size, bool dark = false)
    {
        return Render(size, (dc, s) =>
        {
            var brush = new SolidColorBrush(Accent(dark));
            // The body and the top bump share the accent brush, so they merge into one silhouette.
            dc.DrawRoundedRectangle(brush, null, new Rect(s * 0.06, s * 0.30, s * 0.88, s * 0.58),
                s * 0.10, s * 0.10);
            dc.DrawRoundedRectangle(brush, null, new Rect(s * 0.30, s * 0.18, s * 0.34, s * 0.18),
                s * 0.05, s * 0.05);
            // A white disk of radius 0.21 under an accent disk of radius 0.13 leaves a white lens
            // ring 0.08·s wide on both themes.
            dc.DrawEllipse(Brushes.White, null, new System.Windows.Point(s * 0.5, s * 0.59), s * 0.21, s * 0.21);
            dc.DrawEllipse(brush, null, new System.Windows.Point(s * 0.5, s * 0.59), s * 0.13, s * 0.13);

            // pequena centelha de IA
            var sparkle = new StreamGeometry();
            // The sparkle is a four-pointed star with tips at distance r from (cx, cy) and inner
            // corners at ±t on the diagonals. At size 32 this gives cx=25.6, cy≈5.1, r≈4.5 and
            // t≈1.1, so the top tip sits near y=0.6, inside the bitmap.
            double cx = s * 0.80, cy = s * 0.16, r = s * 0.14, t = s * 0.035;
            using (var ctx = sparkle.Open())
            {
                ctx.BeginFigure(new System.Windows.Point(cx, cy - r), true, true);
                ctx.LineTo(new System.Windows.Point(cx + t, cy - t), true, false);
                ctx.LineTo(new System.Windows.Point(cx + r, cy), true, false);
                ctx.LineTo(new System.Windows.Point(cx + t, cy + t), true, false);
                ctx.LineTo(new System.Windows.Point(cx, cy + r), true, false);
                ctx.LineTo(new System.Windows.Point(cx - t, cy + t), true, false);
                ctx.LineTo(new System.Windows.Point(cx - r, cy), true, false);
                ctx.LineTo(new System.Windows.Point(cx - t, cy - t), true, false);
            }

            dc.DrawGeometry(brush, null, sparkle);
        });
    }

    // Histórico.
    public static BitmapSource History(int size, bool dark = false)
    {
        return Render(size, (dc, s) =>
        {
            var brush = new SolidColorBrush(Accent(dark));
            var pen = new Pen(brush, s * 0.10) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // The clock face has radius 0.36 around 0.52 and spans 0.16–0.88. Both hands start at
            // the centre; one points up and the other toward the lower right.
            dc.DrawEllipse(null, pen, new System.Windows.Point(s * 0.52, s * 0.52), s * 0.36, s * 0.36);
            dc.DrawLine(pen, new System.Windows.Point(s * 0.52, s * 0.52), new System.Windows.Point(s * 0.52, s * 0.30));
            dc.DrawLine(pen, new System.Windows.Point(s * 0.52, s * 0.52), new System.Windows.Point(s * 0.68, s * 0.62));

            // seta de volta
            var arrow = new StreamGeometry();
            using (var ctx = arrow.Open())
            {
                // A filled triangle at the upper left, with vertices (0.02,0.36), (0.30,0.36) and
                // (0.12,0.14), overlaps the clock rim to read as a return arrow.
                ctx.BeginFigure(new System.Windows.Point(s * 0.02, s * 0.36), true, true);
                ctx.LineTo(new System.Windows.Point(s * 0.30, s * 0.36), true, false);
                ctx.LineTo(new System.Windows.Point(s * 0.12, s * 0.14), true, false);
            }

            dc.DrawGeometry(brush, null, arrow);
        });
    }

    // Configurações
    public static BitmapSource Gear(int size, bool dark = false)
    {
        return Render(size, (dc, s) =>
        {
            // Unlike the other icons, the gear does not use the accent colour: it is Nevoa on the
            // dark theme and Marinho on the light one.
            var brush = new SolidColorBrush(dark ? Brand.Nevoa : Brand.Marinho);
            var c = s / 2;
            // The Nonzero fill rule makes the overlapping bars and the disk fill as one union
            // instead of cancelling where they cross.
            var teeth = new GeometryGroup { FillRule = FillRule.Nonzero };
            // Each of the eight bars is rotated 45° further about the centre. A bar runs from 0.04
            // to 0.28 of the side, that is 0.46 to 0.22 from the centre, so it overlaps the 0.33
            // body disk and sticks out 0.13·s.
            for (int i = 0; i < 8; i++)
            {
                var bar = new RectangleGeometry(new Rect(c - s * 0.08, s * 0.04, s * 0.16, s * 0.24))
                {
                    Transform = new RotateTransform(i * 45, c, c)
                };
                teeth.Children.Add(bar);
            }

            teeth.Children.Add(new EllipseGeometry(new System.Windows.Point(c, c), s * 0.33, s * 0.33));
            // Excluding a disk of radius 0.14 from the union cuts the centre hole and leaves a
            // solid band 0.19·s wide under the teeth.
            var ring = new CombinedGeometry(GeometryCombineMode.Exclude, teeth,
                new EllipseGeometry(new System.Windows.Point(c, c), s * 0.14, s * 0.14));
            dc.DrawGeometry(brush, null, ring);
        });
    }

    // Renderiza o desenho num RenderTargetBitmap quadrado de size pixels, a 96 dpi.
    private static BitmapSource Render(int size, System.Action<DrawingContext, double> draw)
    {
        // The lambda receives size as a double, so every shape is a fraction of the side. At 96
        // dpi one unit is one pixel, so Render(32, …) gives a 32×32 bitmap.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            draw(dc, size);
        }

        // Pbgra32 has a premultiplied alpha channel, so undrawn areas stay transparent over the
        // ribbon background.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    
}
