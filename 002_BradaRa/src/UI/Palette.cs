/*
 * Builds the window's colours as frozen solid brushes and chooses the dark or light set from the
 * host theme each time Current is called. Each factory fills every brush through an object
 * initializer. A Palette made with new() alone keeps the system-brush defaults on the properties.
 */
using System.Windows.Media;

namespace BradaRa.UI;

/// <summary>Paleta de cores da janela, no clarão do Arqevik nas duas plataformas, e por tema.</summary>
internal sealed partial class Palette
{
    /// <summary>
    /// Only Dark sets this, so the light palette and a default-constructed one report false.
    /// </summary>
    public bool IsDark { get; private init; }

    /// <summary>
    /// Each call reads the theme at that moment and builds new brushes, so a caller must call it
    /// again to follow a later theme change.
    /// </summary>
    public static Palette Current() => IsHostThemeDark() ? Dark() : Light();

    /// <summary>Tema do host, lido por cada núcleo (Palette.Host.cs).</summary>
    private static partial bool IsHostThemeDark();

    /// <summary>
    /// Freezing makes the brush read-only, which WPF requires before a brush can be used from more
    /// than one thread, and it removes change tracking.
    /// </summary>
    private static Brush B(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public static Palette Light() => new()
    {
        Background = B(245, 248, 250),
        Surface = B(255, 255, 255),
        Text = B(16, 31, 63),
        Muted = B(83, 97, 116),
        Border = B(214, 221, 228),
        UserBubble = B(227, 242, 242),
        CodeBackground = B(238, 242, 245),
        Accent = B(8, 124, 128),
        AccentText = B(255, 255, 255),
        Error = B(179, 38, 30),
        Success = B(46, 125, 50)
    };

    /// <summary>
    /// Private, unlike Light, so outside code reaches the dark set only through Current.
    /// </summary>
    private static Palette Dark() => new()
    {
        IsDark = true,
        Background = B(43, 43, 42),
        Surface = B(51, 51, 50),
        Text = B(236, 235, 231),
        Muted = B(163, 161, 155),
        Border = B(74, 73, 70),
        UserBubble = B(37, 61, 62),
        CodeBackground = B(35, 36, 38),
        Accent = B(86, 183, 181),
        AccentText = B(16, 31, 63),
        Error = B(239, 138, 128),
        Success = B(129, 199, 132)
    };

    /// <summary>
    /// These defaults apply only when an initializer leaves a property out; both factories set all
    /// eleven brushes.
    /// </summary>
    public Brush Background { get; private init; } = Brushes.White;
    public Brush Surface { get; private init; } = Brushes.White;
    public Brush Text { get; private init; } = Brushes.Black;
    public Brush Muted { get; private init; } = Brushes.Gray;
    public Brush Border { get; private init; } = Brushes.LightGray;
    public Brush UserBubble { get; private init; } = Brushes.AliceBlue;
    public Brush CodeBackground { get; private init; } = Brushes.WhiteSmoke;
    public Brush Accent { get; private init; } = Brushes.Orange;
    public Brush AccentText { get; private init; } = Brushes.White;
    public Brush Error { get; private init; } = Brushes.Red;
    public Brush Success { get; private init; } = Brushes.Green;
}
