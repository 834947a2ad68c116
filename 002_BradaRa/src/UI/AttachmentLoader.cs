/*
 * Turns a file on disk into an Attachment, choosing the handling by the lower-cased extension.
 * PDFs are size-checked and passed through, .xlsx and .xlsm workbooks and plain text files become
 * text, legacy .xls is refused, and images are decoded and sent either unchanged or scaled down
 * and re-encoded. Any other extension is rejected. FromBitmap uses the same image path for
 * captured bitmaps, and two helpers provide a thumbnail and a readable description for display and
 * logs.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using BradaRa.Agent;

namespace BradaRa.UI;

/// <summary>
/// Lê um arquivo do disco e o prepara para envio à IA, redimensionando
/// imagens muito grandes.
/// </summary>
internal static class AttachmentLoader
{
    // Acima disso a imagem é reduzida antes do envio.
    private const int MaxImageEdge = 2576;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; an image payload above this is re-encoded, or moved from
    /// PNG to JPEG.
    /// </summary>
    private const int MaxImageBytes = 5 * 1024 * 1024;
    /// <summary>
    /// 30 MiB written as a long literal, compared against FileInfo.Length.
    /// </summary>
    private const long MaxPdfBytes = 30L * 1024 * 1024;

    /// <summary>
    /// .xls is left out of the dialog filter, but Load still answers a .xls path with its own
    /// message.
    /// </summary>
    public const string FileDialogFilter =
        "Imagens, PDF e planilhas|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.tif;*.tiff;*.pdf;*.xlsx;*.xlsm;*.csv;*.tsv;*.txt" +
        "|Imagens|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.tif;*.tiff" +
        "|PDF|*.pdf" +
        "|Planilhas e texto|*.xlsx;*.xlsm;*.csv;*.tsv;*.txt";

    /// <summary>
    /// Checked only after the switch; .bmp, .tif and .tiff have no media type in MediaTypeOf, so
    /// those files are always re-encoded.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".tif", ".tiff" };

    public static Attachment Load(string path)
    {
        string name = Path.GetFileName(path);
        // Lower-cased so that "PLANTA.PNG" matches the ".png" cases.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        var info = new FileInfo(path);
        if (!info.Exists) throw new InvalidOperationException("Arquivo não encontrado: " + name);

        switch (ext)
        {
            case ".pdf":
                // The message shows whole megabytes by integer division: 45,000,000 bytes gives 42
                // MB.
                if (info.Length > MaxPdfBytes)
                    throw new InvalidOperationException(
                        $"\"{name}\" tem {info.Length / 1048576} MB. Envie um PDF com até 30 MB (por exemplo, só as páginas necessárias).");
                return Attachment.Pdf(name, File.ReadAllBytes(path));

            case ".xlsx":
            case ".xlsm":
                return Attachment.TextContent(name, SpreadsheetReader.XlsxToText(File.ReadAllBytes(path)));

            case ".csv":
            case ".tsv":
            case ".txt":
                return Attachment.TextContent(name, SpreadsheetReader.DecodeText(File.ReadAllBytes(path)));

            // Reached only for the legacy format, which gets a specific message instead of the
            // generic unsupported-type one.
            case ".xls":
                throw new InvalidOperationException(
                    "\"" + name + "\" está no formato antigo do Excel (.xls). Abra no Excel e salve como .xlsx.");
        }

        if (Array.IndexOf(ImageExtensions, ext) < 0)
            throw new InvalidOperationException("Tipo de arquivo não suportado: " + name + ". Use imagens, PDF, .xlsx, .csv ou .txt.");

        return Image(name, File.ReadAllBytes(path));
    }

    /// <summary>Transforma uma imagem capturada em anexo (sem reler o arquivo).</summary>
    public static Attachment FromBitmap(BitmapSource bitmap, string name) =>
        Prepare(name, BitmapFrame.Create(bitmap), original: null, ".png");

    private static Attachment Image(string name, byte[] data)
    {
        string ext = Path.GetExtension(name).ToLowerInvariant();
        BitmapFrame frame;
        try
        {
            // OnLoad reads the whole stream right away; only the first frame is used, so a
            // multi-page TIFF or an animated GIF contributes a single image.
            var decoder = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame = decoder.Frames[0];
        }
        catch (Exception)
        {
            // Sem decodificador (ex.: WEBP no Windows 7): o provedor aceita o
            // formato nativo, desde que caiba no limite de tamanho.
            string media = MediaTypeOf(ext);
            // With no decoder available, the raw bytes are kept only for PNG, JPEG, GIF or WEBP
            // files of at most 5 MiB; anything else fails.
            if (media != null && data.Length <= MaxImageBytes)
                return Attachment.Image(name, media, data);
            throw new InvalidOperationException("Não foi possível ler a imagem \"" + name + "\".");
        }

        return Prepare(name, frame, data, ext);
    }

    /// <summary>Mantém a imagem original quando já cabe; senão redimensiona.</summary>
    private static Attachment Prepare(string name, BitmapFrame frame, byte[] original, string ext)
    {
        int longest = Math.Max(frame.PixelWidth, frame.PixelHeight);
        string media = MediaTypeOf(ext);
        // The original bytes are sent unchanged only when the format has a media type, the longest
        // side is at most 2576 px and the size is within 5 MiB. A 2000×1500 JPEG of 1 MB passes as
        // is; a BMP never does.
        if (original != null && media != null && longest <= MaxImageEdge && original.Length <= MaxImageBytes)
            return Attachment.Image(name, media, original);

        BitmapSource source = frame;
        if (longest > MaxImageEdge)
        {
            // Scales both sides by the same factor: a 5152×3000 image gives 0.5, so it becomes
            // 2576×1500.
            double scale = (double)MaxImageEdge / longest;
            source = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
        }

        // PNG preserva transparência; só vira JPEG se passar do limite.
        bool useJpeg = ext == ".jpg" || ext == ".jpeg";
        // JPEG input stays JPEG at quality 92; every other format, including GIF and BMP, is
        // encoded as PNG.
        byte[] bytes = useJpeg ? Encode(new JpegBitmapEncoder { QualityLevel = 92 }, source) : Encode(new PngBitmapEncoder(), source);
        // A PNG still larger than 5 MiB is encoded once more as JPEG at quality 90.
        if (!useJpeg && bytes.Length > MaxImageBytes)
        {
            bytes = Encode(new JpegBitmapEncoder { QualityLevel = 90 }, source);
            useJpeg = true;
        }

        // The file name is changed to match the bytes actually sent: "planta.tif" becomes
        // "planta.png" or, after the fallback, "planta.jpg".
        string baseName = Path.GetFileNameWithoutExtension(name);
        return useJpeg
            ? Attachment.Image(baseName + ".jpg", "image/jpeg", bytes)
            : Attachment.Image(baseName + ".png", "image/png", bytes);
    }

    private static byte[] Encode(BitmapEncoder encoder, BitmapSource source)
    {
        // The encoder takes frames, so the scaled or original source is wrapped in a new frame.
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static string MediaTypeOf(string ext) => ext switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => null
    };

    /// <summary>Miniatura decodificada (reduzida) para exibir na interface.</summary>
    public static BitmapImage Thumbnail(Attachment attachment, int height)
    {
        // Returns null for attachments that are not images or have no data, and also when decoding
        // fails.
        if (attachment.Kind != AttachmentKind.Image || attachment.Data == null) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(attachment.Data);
            // Decodes directly at the requested height, with the width scaled to keep the
            // proportions, rather than decoding at full size.
            image.DecodePixelHeight = height;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Frozen so the finished image can be used from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>Descrição legível de um anexo para o histórico e o registro.</summary>
    public static string Describe(Attachment attachment)
    {
        // At 1 MiB or more the size is shown in MB with one decimal (1,572,864 bytes gives 1.5
        // MB); below that it is shown in whole KB with a minimum of 1, so 300 bytes gives 1 KB.
        string size = attachment.SizeBytes >= 1048576
            ? $"{attachment.SizeBytes / 1048576.0:0.0} MB"
            : $"{Math.Max(1L, attachment.SizeBytes / 1024)} KB";
        string kind = attachment.Kind switch
        {
            AttachmentKind.Image => "imagem",
            AttachmentKind.Pdf => "PDF",
            _ => "planilha/texto"
        };
        // Text attachments show a character count in thousands rather than a size: 12,345
        // characters gives "12.3 mil caracteres".
        string detail = attachment.Kind == AttachmentKind.Text
            ? $"{attachment.Text?.Length / 1000.0:0.#} mil caracteres"
            : size;
        return $"{attachment.FileName} ({kind}, {detail})";
    }
}
