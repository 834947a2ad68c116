// Stand-in of the Revit API for building and testing without Revit.
// Image export: no rendering, each view is written as a blank white PNG of the requested size.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Autodesk.Revit.DB;

public class ImageExportOptions
{
    private IList<ElementId> _views = new List<ElementId>();

    public ExportRange ExportRange { get; set; }

    /// <summary>Folder and file name stem; each view's file is "stem - view name.png".</summary>
    public string FilePath { get; set; } = string.Empty;

    public ZoomFitType ZoomType { get; set; }

    /// <summary>Width of the image in pixels; the stand-in's images are 4:3.</summary>
    public int PixelSize { get; set; } = 512;

    public FitDirectionType FitDirection { get; set; }

    public ImageResolution ImageResolution { get; set; }

    public ImageFileType HLRandWFViewsFileType { get; set; }

    public ImageFileType ShadowViewsFileType { get; set; }

    public void SetViewsAndSheets(IList<ElementId> viewsToExport) => _views = viewsToExport.ToList();

    internal IList<ElementId> Views => _views;
}

internal static class ImageExport
{
    public static void Run(Document document, ImageExportOptions options)
    {
        if (options.PixelSize < 1) throw new Exceptions.ArgumentException("The pixel size must be positive.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(options.FilePath));
        if (folder is null || !Directory.Exists(folder))
            throw new Exceptions.ArgumentException($"The folder of '{options.FilePath}' does not exist.");
        var views = options.Views.Select(id => document.GetElement(id) as View
            ?? throw new Exceptions.ArgumentException($"{id} is not a view of the document.")).ToList();
        var width = options.PixelSize;
        var height = Math.Max(1, width * 3 / 4);
        foreach (var view in views)
        {
            var name = string.Concat(view.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            File.WriteAllBytes($"{Path.GetFullPath(options.FilePath)} - {name}.png", BlankPng(width, height));
        }
    }

    /// <summary>8-bit greyscale PNG, every pixel white.</summary>
    internal static byte[] BlankPng(int width, int height)
    {
        var raw = new byte[height * (width + 1)];
        for (var row = 0; row < height; row++)
            Array.Fill(raw, (byte)255, row * (width + 1) + 1, width);   // filter byte 0, then the row
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true)) zlib.Write(raw);

        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        BigEndian(header, 0, width);
        BigEndian(header, 4, height);
        header[8] = 8;   // bit depth; colour type 0 (greyscale), compression, filter and interlace 0
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        BigEndian(length, 0, data.Length);
        png.Write(length);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(typed);
        var crc = new byte[4];
        BigEndian(crc, 0, (int)Crc32(typed));
        png.Write(crc);
    }

    private static void BigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
