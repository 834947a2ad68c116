/*
 * Uploads attachment bytes through the Anthropic Files API and keeps each returned file ID in a
 * thread-safe bag. DeleteAllAsync drains that bag, so a later call only deletes files uploaded
 * since the previous one.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Files;

namespace BradaRa.Agent;

/// <summary>
/// Anexos via Files API. Lembra o que subiu nesta rodada e apaga ao fim (DeleteAll),
/// para nada ficar guardado na conta Anthropic.
/// </summary>
public sealed class AnthropicFileUploader : IAttachmentUploader
{
    private readonly AnthropicClient _client;
    private readonly ConcurrentBag<string> _uploaded = new();

    public AnthropicFileUploader(AnthropicClient client)
    {
        _client = client;
    }

    public async Task<string> UploadAsync(Attachment attachment, CancellationToken cancellationToken)
    {
        // Text attachments carry no Data, so only image and PDF attachments can be uploaded here.
        if (attachment.Data is null)
            throw new ArgumentException("Anexo sem conteúdo binário.", nameof(attachment));

        var metadata = await _client.Files.Upload(new FileUploadParams
        {
            File = new BinaryContent
            {
                Stream = new MemoryStream(attachment.Data, writable: false),
                FileName = attachment.FileName,
                ContentType = new MediaTypeHeaderValue(attachment.MediaType),
            },
        }, cancellationToken).ConfigureAwait(false);

        // The ID is recorded only after the upload succeeds. A failed or cancelled upload throws
        // before this line and leaves nothing to delete.
        _uploaded.Add(metadata.ID);
        // The size uses integer division, so 1500 bytes logs as 1 KB and anything under 1024 bytes
        // logs as 0 KB.
        AgentLog.Info($"Anexo enviado: {attachment.FileName} ({attachment.Data.Length / 1024} KB) -> {metadata.ID}");
        return metadata.ID;
    }

    public async Task DeleteAllAsync()
    {
        // TryTake removes each ID before the delete call, so a failed delete is logged once and
        // not retried.
        while (_uploaded.TryTake(out var id))
        {
            try { await _client.Files.Delete(id).ConfigureAwait(false); }
            catch (Exception ex) { AgentLog.Error("Falha ao apagar o anexo " + id, ex); }
        }
    }
}
