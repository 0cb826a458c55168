using Microsoft.Extensions.Logging.Abstractions;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Outcome of preparing an attachment preview.
/// </summary>
public enum AttachmentPreviewStatus
{
    /// <summary>
    /// An image preview is ready.
    /// </summary>
    ReadyImage,
    /// <summary>
    /// The attachment is shown as a generic document.
    /// </summary>
    GenericDocument,
    /// <summary>
    /// An image preview could not be made.
    /// </summary>
    UnavailableImage,
}

/// <summary>
/// Content class of an attachment.
/// </summary>
public enum AttachmentClassification
{
    /// <summary>
    /// Image content.
    /// </summary>
    Image,
    Pdf,
    Office,
    Text,
    /// <summary>
    /// Content that fits no other class.
    /// </summary>
    Other,
}

/// <summary>
/// Encodes attachment previews and converts attachment images.
/// </summary>
public interface IAttachmentPreviewEncoder
{
    /// <summary>
    /// Encodes a preview from the source bytes and their media type.
    /// </summary>
    Task<AttachmentPreviewEncoding> EncodeAsync(
        ReadOnlyMemory<byte> source,
        string mediaType,
        CancellationToken cancellationToken);

    /// <summary>
    /// Converts an image from its source bytes and media type.
    /// </summary>
    Task<AttachmentImageConversion> ConvertAsync(
        ReadOnlyMemory<byte> source,
        string mediaType,
        CancellationToken cancellationToken);
}
