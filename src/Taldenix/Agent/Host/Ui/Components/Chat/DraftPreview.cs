using System;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
///     A draft's presentable summary: the shared preparation's file-card
///     description plus the decoded image for the preview surface. The image
///     is present only when the description says the bytes decode.
/// </summary>
public sealed record DraftPreview(
    Taldenix.Agent.Host.Core.Session.AttachmentPreviewDescription Description,
    PreviewImageSource? Image)
{
    /// <summary>
    /// Builds the summary in three outcomes: a non-decodable description passes through unchanged
    /// with no image, a decodable file the source refuses becomes UnavailableImage with no image, and only
    /// otherwise is an image attached.
    /// </summary>
    public static DraftPreview Of(Guid attachmentId, string name,
        ReadOnlyMemory<byte> data, string? declaredMediaType, bool declaredImage)
    {
        var description = Taldenix.Agent.Host.Core.Session.AttachmentPreviewPreparer.Describe(
            name, data.Span, declaredMediaType, declaredImage);

        // Any status other than ReadyImage skips the source check, so UnavailableImage is set only on
        // descriptions that were ReadyImage.
        if (description.Status != Taldenix.Agent.Host.Core.Session.AttachmentPreviewStatus.ReadyImage)
            return new DraftPreview(description, null);

        // A source refusal means the file is decodable but cannot be shown
        // natively. A file card is presented instead, and the description is
        // marked UnavailableImage so every surface agrees.
        if (Taldenix.Agent.Host.Core.Session.AttachmentPreviewPreparer.SourceRefusal(data.Span)
            is not null)
            return new DraftPreview(
                description with {
                    Status = Taldenix.Agent.Host.Core.Session.AttachmentPreviewStatus.UnavailableImage
                }, null);

        // The image takes the media type from the description, not the declared one.
        return new DraftPreview(description,
            new DraftPreviewImage(attachmentId, data, description.MediaType));
    }
}
