/*
 * Lists the three kinds of attachment the agent tells apart: image, PDF and text.
 */
namespace BradaRa.Agent;

public enum AttachmentKind
{
    Image,
    Pdf,
    Text,
}
