

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class AttachmentPreviewPreparer
{
    private static readonly (byte[] Magic, string MediaType)[] Images =
    [
        ([0x89, 0x50, 0x4E, 0x47], "image/png"),
        ([0xFF, 0xD8, 0xFF], "image/jpeg"),
        ("GIF8"u8.ToArray(), "image/gif"),
        ("BM"u8.ToArray(), "image/bmp"),
    ];

    private static readonly string[] OfficeExtensions = [".docx", ".xlsx", ".pptx", ".doc", ".xls", ".ppt", ".odt", ".ods", ".odp"];

    /// <summary>
    /// What a file is and how its preview can be shown, from its leading bytes first and its name
    /// and declared type after: an image whose bytes are a known raster format is ReadyImage, one
    /// that only claims to be an image is UnavailableImage, anything else a GenericDocument.
    /// </summary>
    public static AttachmentPreviewDescription Describe(string name, ReadOnlySpan<byte> data, string? declaredMediaType, bool declaredImage)
    {
        foreach (var (magic, mediaType) in Images)
            if (data.StartsWith(magic)) return new(AttachmentClassification.Image, AttachmentPreviewStatus.ReadyImage, mediaType);
        if (data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8))
            return new(AttachmentClassification.Image, AttachmentPreviewStatus.ReadyImage, "image/webp");
        if (declaredImage || AttachmentReader.Rules.IsImage(name))
            return new(AttachmentClassification.Image, AttachmentPreviewStatus.UnavailableImage, declaredMediaType ?? "application/octet-stream");
        if (data.StartsWith("%PDF"u8)) return new(AttachmentClassification.Pdf, AttachmentPreviewStatus.GenericDocument, "application/pdf");
        if (OfficeExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
            return new(AttachmentClassification.Office, AttachmentPreviewStatus.GenericDocument, declaredMediaType ?? "application/octet-stream");
        var head = data[..Math.Min(data.Length, 8192)];
        if (!head.Contains((byte)0) && System.Text.Unicode.Utf8.IsValid(head))
            return new(AttachmentClassification.Text, AttachmentPreviewStatus.GenericDocument, declaredMediaType ?? "text/plain");
        return new(AttachmentClassification.Other, AttachmentPreviewStatus.GenericDocument, declaredMediaType ?? "application/octet-stream");
    }

    /// <summary>Why decodable bytes are not shown as an image here (they exceed the image size limit), or null.</summary>
    public static string? SourceRefusal(ReadOnlySpan<byte> data) =>
        data.Length > AttachmentReader.Rules.MaxImageBytes
            ? $"The image is larger than {AttachmentReader.Rules.MaxImageBytes / (1024 * 1024)} MB."
            : null;
}
