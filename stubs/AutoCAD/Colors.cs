// Stand-in of the AutoCAD .NET API for building and testing without AutoCAD.
// Colors: a colour is ByLayer, ByBlock, an index (1-255) or a true RGB colour.
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    ByLayer,
    ByBlock,
    ByColor,
    ByAci,
}

public sealed class Color
{
    private Color(ColorMethod method, short index, byte red, byte green, byte blue)
    {
        ColorMethod = method;
        ColorIndex = index;
        Red = red;
        Green = green;
        Blue = blue;
    }

    public ColorMethod ColorMethod { get; }

    /// <summary>The index: 256 for ByLayer, 0 for ByBlock, 1-255 otherwise (the nearest index for RGB).</summary>
    public short ColorIndex { get; }

    public byte Red { get; }

    public byte Green { get; }

    public byte Blue { get; }

    public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;

    public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

    public bool IsByAci => ColorMethod == ColorMethod.ByAci;

    public bool IsByColor => ColorMethod == ColorMethod.ByColor;

    public string ColorNameForDisplay => ColorMethod switch
    {
        ColorMethod.ByLayer => "ByLayer",
        ColorMethod.ByBlock => "ByBlock",
        ColorMethod.ByColor => $"{Red},{Green},{Blue}",
        _ => ColorIndex switch
        {
            1 => "red",
            2 => "yellow",
            3 => "green",
            4 => "cyan",
            5 => "blue",
            6 => "magenta",
            7 => "white",
            _ => ColorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
        },
    };

    /// <summary>Index 256 means ByLayer and 0 ByBlock whatever the method; ByLayer/ByBlock ignore the index.</summary>
    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
    {
        if (colorMethod == ColorMethod.ByLayer || colorIndex == 256)
        {
            return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
        }

        if (colorMethod == ColorMethod.ByBlock || colorIndex == 0)
        {
            return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
        }

        if (colorIndex is < 1 or > 255)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Colour index out of range.");
        }

        var (r, g, b) = IndexRgb(colorIndex);
        return new Color(ColorMethod.ByAci, colorIndex, r, g, b);
    }

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 7, red, green, blue);

    /// <summary>Display colour of the first nine indexes; the rest show as mid grey.</summary>
    internal static (byte R, byte G, byte B) IndexRgb(short index) => index switch
    {
        1 => (255, 0, 0),
        2 => (255, 255, 0),
        3 => (0, 255, 0),
        4 => (0, 255, 255),
        5 => (0, 0, 255),
        6 => (255, 0, 255),
        7 => (255, 255, 255),
        8 => (128, 128, 128),
        9 => (192, 192, 192),
        _ => (160, 160, 160),
    };
}
