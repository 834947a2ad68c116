/*
 * Uploads one attachment and returns a string to the awaiting caller; the upload can be cancelled.
 */
namespace BradaRa.Agent;

public interface IAttachmentUploader
{
    Task<string> UploadAsync(Attachment attachment, CancellationToken cancellationToken);
}
