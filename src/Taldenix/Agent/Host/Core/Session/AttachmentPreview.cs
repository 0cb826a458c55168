namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// A stored attachment preview: what the attachment is, its preview status, and for an image the
/// preview's size and PNG bytes; a preview that could not be made says why.
/// </summary>
public sealed record AttachmentPreview(
    Guid Id,
    string Name,
    AttachmentClassification Classification,
    string MediaType,
    long OriginalLength,
    AttachmentPreviewStatus Status,
    int? Width,
    int? Height,
    byte[]? Png,
    string? UnavailableReason)
{
    /// <summary>Where the attachment was taken from.</summary>
    public string? SourcePath { get; init; }

    /// <summary>The store's own copy of the attachment.</summary>
    public string? SnapshotPath { get; init; }
}

/// <summary>
/// The outcome of converting an image to one a model accepts: the converted bytes with their media
/// type and size, or the reason it could not be done.
/// </summary>
public sealed record AttachmentImageConversion(byte[]? Data, string? MediaType, int Width, int Height, string? FailureReason)
{
    public bool Succeeded => Data is not null;

    public static AttachmentImageConversion Converted(byte[] data, string mediaType, int width, int height) =>
        new(data, mediaType, width, height, null);

    public static AttachmentImageConversion Failed(string reason) => new(null, null, 0, 0, reason);
}
