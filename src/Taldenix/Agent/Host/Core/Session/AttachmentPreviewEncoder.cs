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
