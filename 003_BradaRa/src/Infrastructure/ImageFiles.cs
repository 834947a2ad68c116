using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BradaRa.Infrastructure;

public static class ImageFiles
{
    public static string? DetectMimeType(byte[] data)
    {
        if (data.Length >= 8 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71)
            return "image/png";
        if (data.Length >= 3 && data[0] == 255 && data[1] == 216 && data[2] == 255)
            return "image/jpeg";
        if (data.Length >= 12 && data[0] == 82 && data[1] == 73 && data[2] == 70 && data[3] == 70
            && data[8] == 87 && data[9] == 69 && data[10] == 66 && data[11] == 80)
            return "image/webp";
        if (data.Length >= 4 && data[0] == 71 && data[1] == 73 && data[2] == 70 && data[3] == 56)
            return "image/gif";
        return null;
    }

    public static string Extension(string? mimeType) => mimeType switch
    {
        "image/jpeg" => ".jpg",
        "image/webp" => ".webp",
        "image/gif" => ".gif",
        _ => ".png"
    };

    public static (int Width, int Height) Size(byte[] data)
    {
        var frame = Decode(data);
        return (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>
    /// Reduz a imagem para caber dentro de <paramref name="maxSide"/> e comprime como
    /// JPEG. Serve para capturas de tela do monitor: o desenho não precisa de 4K e o
    /// custo da resposta, bem como o tamanho da conversa, sobem com os pixels.
    /// </summary>
    public static byte[] ToJpeg(byte[] data, int maxSide, int quality = 85)
    {
        var source = Decode(data);
        BitmapSource frame = source;

        double scale = Math.Min(1d, (double)maxSide / Math.Max(source.PixelWidth, source.PixelHeight));
        if (scale < 1)
        {
            var transform = new ScaleTransform(scale, scale);
            transform.Freeze();
            frame = new TransformedBitmap(source, transform);
        }

        // JPEG não aceita transparência nem paletas exóticas.
        frame = new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);
        frame.Freeze();

        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(frame));

        using var output = new System.IO.MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Lê a imagem inteira na memória, com decodificação forçada na hora: sem OnLoad,
    /// o quadro dependeria do stream depois de ele ser fechado.
    /// </summary>
    private static BitmapFrame Decode(byte[] data)
    {
        using var stream = new System.IO.MemoryStream(data);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }
}
