/*
 * Names five attachment file categories: image, PDF, office, text and other.
 */
namespace Taldenix.Agent.Plugin;

public enum AttachmentFileKind
{
    Image,
    Pdf,
    Office,
    Text,
    Other,
}
