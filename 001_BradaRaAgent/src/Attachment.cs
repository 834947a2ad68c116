/*
 * Immutable attachment that can only be created through three factories, each of which fixes Kind
 * and MediaType together. Images keep the caller's media type, while PDFs and text get fixed
 * types. Exactly one of Data or Text is set. For text, SizeBytes reports the string's character
 * count.
 */
namespace BradaRa.Agent;

/// <summary>
/// Anexo que o humano traz direto no chat.
/// </summary>
public sealed class Attachment
{
    /// <summary>
    /// The constructor is private, so only the factories below can pair a kind with its payload and
    /// media type.
    /// </summary>
    private Attachment(string fileName, AttachmentKind kind, string mediaType, byte[]? data, string? text)
    {
        FileName = fileName;
        Kind = kind;
        MediaType = mediaType;
        Data = data;
        Text = text;
    }

    public string FileName { get; }

    public AttachmentKind Kind { get; }

    public string MediaType { get; }

    /// <summary>Bytes do arquivo (imagem e PDF). Null para texto puro.</summary>
    public byte[]? Data { get; }

    /// <summary>Conteúdo do arquivo de texto. Null para imagem ou PDF.</summary>
    public string? Text { get; }

    /// <summary>Tamanho em bytes, para a UI mostrar.</summary>
    public long SizeBytes => Data?.Length ?? Text?.Length ?? 0;

    public static Attachment Image(string fileName, string mediaType, byte[] data)
        => new(fileName, AttachmentKind.Image, mediaType, data, null);

    public static Attachment Pdf(string fileName, byte[] data)
        => new(fileName, AttachmentKind.Pdf, "application/pdf", data, null);

    public static Attachment TextContent(string fileName, string text)
        => new(fileName, AttachmentKind.Text, "text/plain", null, text);
}
