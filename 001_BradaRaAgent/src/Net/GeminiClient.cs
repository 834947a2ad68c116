/*
 * Image generation through the account server's proxy. The request body is the generateContent
 * shape (contents/parts with inlineData, generationConfig.imageConfig) posted to
 * {server}/api/ia/imagem/{model}; the reply's first inlineData part is the image and its text parts
 * are the model's remark. The HttpClient carries MeldatraHeadersHandler, so each image is charged
 * to the current task. Every failure becomes a GeminiException with a message for the user.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BradaRa.Agent.Account;

namespace BradaRa.Agent;

/// <summary>Valores aceitos pelo gerador de imagens.</summary>
public static class GeminiModels
{
    /// <summary>Resoluções da imagem gerada.</summary>
    public static readonly string[] ImageSizes = { "1K", "2K", "4K" };

    /// <summary>Proporções da imagem gerada.</summary>
    public static readonly string[] AspectRatios =
        { "1:1", "2:3", "3:2", "3:4", "4:3", "4:5", "5:4", "9:16", "16:9", "21:9" };
}

/// <summary>Uma imagem enviada junto do pedido, com o rótulo que a apresenta ao modelo.</summary>
public sealed record GeminiInputImage(string MimeType, byte[] Data, string? Label = null);

/// <summary>A imagem gerada e o texto que veio com ela.</summary>
public sealed record GeminiImageResult(string MimeType, byte[] Data, string? Text);

/// <summary>Pedido de imagem: texto, imagens de entrada, proporção (null = a da entrada) e resolução.</summary>
public sealed class GeminiImageRequest
{
    /// <summary>
    /// Goes into the last part of the request, after every input image and its label, so the model
    /// gets the pictures before the instruction.
    /// </summary>
    public string Prompt { get; set; } = string.Empty;
    /// <summary>
    /// Null or blank leaves aspectRatio out of imageConfig; a non-blank value is sent as given,
    /// without being checked against GeminiModels.AspectRatios.
    /// </summary>
    public string? AspectRatio { get; set; }
    public string? ImageSize { get; set; }
    public List<GeminiInputImage> Images { get; } = new();
}

/// <summary>Falha na geração da imagem; a mensagem já é o diagnóstico para o usuário.</summary>
public sealed class GeminiException : Exception
{
    public GeminiException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>Cliente do gerador de imagens pelo proxy da conta.</summary>
public sealed class GeminiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _path;

    internal GeminiClient(string serverUrl, string path, string token)
    {
        // Every request goes through MeldatraHeadersHandler before HttpClientHandler. When the
        // five-minute Timeout runs out, the call fails with a TaskCanceledException, which
        // GenerateAsync turns into the "demorou demais" message.
        _http = new HttpClient(new MeldatraHeadersHandler(new HttpClientHandler()))
        {
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(5),
        };
        // The bearer token is set once on the default headers, so every post from this client
        // sends the same session token for as long as the client lives.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The path is trimmed of slashes on both ends. Joined with "/" and the escaped model, it
        // forms a relative URI such as api/ia/imagem/{model}, which resolves under the BaseAddress
        // and its trailing slash.
        _path = path.Trim('/');
    }

    /// <summary>Gera uma imagem com <paramref name="model"/>.</summary>
    public async Task<GeminiImageResult> GenerateAsync(GeminiImageRequest request, string model,
        CancellationToken cancellationToken)
    {
        // Parts are built in order: for each image an optional label text, then its inlineData,
        // and the prompt last. For example, two images with only the first labelled give four
        // parts: label, image 1, image 2, prompt.
        var parts = new JsonArray();
        foreach (var image in request.Images)
        {
            if (!string.IsNullOrWhiteSpace(image.Label))
                parts.Add(new JsonObject { ["text"] = image.Label });
            parts.Add(new JsonObject
            {
                ["inlineData"] = new JsonObject
                {
                    ["mimeType"] = image.MimeType,
                    ["data"] = Convert.ToBase64String(image.Data),
                },
            });
        }
        parts.Add(new JsonObject { ["text"] = request.Prompt });

        // imageConfig is always sent, even as an empty object when neither setting is filled in.
        var imageConfig = new JsonObject();
        if (!string.IsNullOrWhiteSpace(request.AspectRatio)) imageConfig["aspectRatio"] = request.AspectRatio;
        if (!string.IsNullOrWhiteSpace(request.ImageSize)) imageConfig["imageSize"] = request.ImageSize;
        var body = new JsonObject
        {
            ["contents"] = new JsonArray { new JsonObject { ["role"] = "user", ["parts"] = parts } },
            ["generationConfig"] = new JsonObject
            {
                ["responseModalities"] = new JsonArray { "TEXT", "IMAGE" },
                ["imageConfig"] = imageConfig,
            },
        };

        HttpResponseMessage response;
        try
        {
            // Escaping the model name keeps a name that contains "/" or spaces as one path
            // segment.
            response = await _http.PostAsync(_path + "/" + Uri.EscapeDataString(model),
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new GeminiException("Não foi possível falar com o gerador de imagens: " + ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new GeminiException("O gerador de imagens demorou demais para responder. Tente de novo.", ex);
        }

        using (response)
        {
            // The body is read before the status check, so a refusal can use the server's error
            // text.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw Failure((int)response.StatusCode, text);
            return Read(text);
        }
    }

    private static GeminiException Failure(int status, string body)
    {
        var (type, message) = MeldatraHeadersHandler.ReadError(body);
        // On 401 the server's message is ignored and the login hint always wins.
        if (status == 401)
            return new GeminiException("Sua sessão expirou. Entre de novo na sua conta em Configurações > Conta.");
        if (status == 402)
            return new GeminiException(string.IsNullOrWhiteSpace(message)
                ? "Sem saldo para gerar a imagem. Adicione créditos em Configurações > Conta."
                : message!);
        // For any other status, e.g. 500 with message "x", the result reads "... recusou o pedido
        // (HTTP 500): x"; with no message it ends in "." instead.
        return new GeminiException($"O gerador de imagens recusou o pedido (HTTP {status})"
            + (string.IsNullOrWhiteSpace(message) ? "." : ": " + message));
    }

    /// <summary>
    /// Scans every candidate. Text parts from all of them are collected, but only the first
    /// inlineData found anywhere becomes the image.
    /// </summary>
    private static GeminiImageResult Read(string body)
    {
        string? mimeType = null;
        byte[]? data = null;
        var texts = new List<string>();
        string? finish = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("candidates", out var candidates)
                && candidates.ValueKind == JsonValueKind.Array)
            {
                foreach (var candidate in candidates.EnumerateArray())
                {
                    // Keeps the first non-null finishReason across the candidates, for the
                    // no-image message.
                    finish ??= CreditsReader.Str(candidate, "finishReason");
                    // If content is present but is not an object, TryGetProperty throws
                    // InvalidOperationException, which the catch below turns into "resposta
                    // inválida".
                    if (!candidate.TryGetProperty("content", out var content)
                        || !content.TryGetProperty("parts", out var parts)
                        || parts.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var part in parts.EnumerateArray())
                    {
                        if (CreditsReader.Str(part, "text") is { } t) texts.Add(t);
                        if (data is null && part.TryGetProperty("inlineData", out var inline)
                            && CreditsReader.Str(inline, "data") is { } b64)
                        {
                            // Invalid base64 throws FormatException, which is also caught as an
                            // invalid reply.
                            data = Convert.FromBase64String(b64);
                            // A missing mimeType defaults to image/png.
                            mimeType = CreditsReader.Str(inline, "mimeType") ?? "image/png";
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            throw new GeminiException("O gerador de imagens devolveu uma resposta inválida.", ex);
        }
        // Text parts are joined with line breaks into one remark, or null when there were none.
        var remark = texts.Count > 0 ? string.Join("\n", texts) : null;
        // Without an image, for example with finish "SAFETY" and a remark "r", the message becomes
        // "... não devolveu imagem (motivo: SAFETY): r".
        if (data is null)
            throw new GeminiException("O gerador de imagens não devolveu imagem"
                + (finish is null ? "" : $" (motivo: {finish})")
                + (remark is null ? "." : ": " + remark));
        // mimeType is always set together with data, so it is non-null here.
        return new GeminiImageResult(mimeType!, data, remark);
    }

    /// <summary>
    /// Disposing the client also releases the handler chain it was built with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
