namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// One stored attachment preview: what the file is, whether a preview could be made, and the
/// downscaled PNG when it could (or the reason it could not).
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
    /// <summary>Where the attached file was read from.</summary>
    public string? SourcePath { get; init; }

    /// <summary>Where the host keeps its copy of the attached file.</summary>
    public string? SnapshotPath { get; init; }
}

/// <summary>An attachment image converted to fit the model's byte limit, or the reason it could not be.</summary>
public sealed record AttachmentImageConversion(
    ReadOnlyMemory<byte>? Data,
    string? MediaType,
    int Width,
    int Height,
    string? FailureReason)
{
    public static AttachmentImageConversion Converted(ReadOnlyMemory<byte> data, string mediaType, int width, int height) =>
        new(data, mediaType, width, height, null);

    public static AttachmentImageConversion Failed(string reason) => new(null, null, 0, 0, reason);
}
