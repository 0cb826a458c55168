using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Exact turn-scoped capability: <see cref="PreviewId" /> names a preview, <see cref="Path" /> consumes.</summary>
public sealed record AttachmentGrant(Guid PreviewId, string Path);

public sealed record PreparedAttachmentPreview(int Position, AttachmentPreview Preview);

public sealed record AttachmentPreviewDescriptor(
    Guid PreviewId,
    int Position,
    string Name,
    AttachmentClassification Classification,
    AttachmentPreviewStatus Status);

/// <summary>Flattened raw source to encode. The center owns its lifetime once the values cross this boundary.</summary>
public sealed record AttachmentPreviewSource(
    int Position,
    string Name,
    ReadOnlyMemory<byte> Data,
    string DeclaredMediaType,
    bool DeclaredImage);

/// <summary>Classification and runtime status for one resolver file, produced before preview bytes are opened.</summary>
public sealed record AttachmentPreviewDescription(
    AttachmentClassification Classification,
    AttachmentPreviewStatus Status,
    string MediaType);

/// <summary>One outcome per source: either a downscaled PNG (provider-facing) or an encoding unavailability reason.</summary>
public sealed record AttachmentPreviewEncoding(
    ReadOnlyMemory<byte>? Png,
    int Width,
    int Height,
    string? UnavailableReason)
{
    /// <summary>
    /// Only this factory and Unavailable build encodings, so a result carries either Png with its
    /// dimensions or an UnavailableReason, never both.
    /// </summary>
    public static AttachmentPreviewEncoding Encoded(ReadOnlyMemory<byte> png, int width, int height) =>
        new(png, width, height, null);

    /// <summary>
    /// Dimensions are zero and Png is null, so callers must check UnavailableReason or Png before
    /// using Width or Height.
    /// </summary>
    public static AttachmentPreviewEncoding Unavailable(string reason) =>
        new(null, 0, 0, reason);
}

/// <summary>
/// The no-library image encoder for operating systems we do not ship a native decoder for. It does not identify images by
/// file type: the result is always an explicit unavailability reason, which names the model-facing capability seam
/// while that capability does not exist.
/// </summary>
public sealed class UnsupportedAttachmentPreviewEncoder : IAttachmentPreviewEncoder
{
    /// <summary>
    /// Both EncodeAsync and ConvertAsync return this same text, so it is the one reason callers see
    /// from this encoder.
    /// </summary>
    public const string Reason = "Image decoding is not implemented on this operating system.";

    public Task<AttachmentPreviewEncoding> EncodeAsync(
        ReadOnlyMemory<byte> source, string mediaType, CancellationToken cancellationToken)
    {
        // A cancelled token throws rather than returning the unavailability result, so
        // cancellation stays distinguishable from an unsupported platform.
        cancellationToken.ThrowIfCancellationRequested();
        // Source bytes and media type are never read; every input, empty or not, gets the same
        // outcome.
        return Task.FromResult(AttachmentPreviewEncoding.Unavailable(Reason));
    }

    public Task<AttachmentImageConversion> ConvertAsync(
        ReadOnlyMemory<byte> source, string mediaType, CancellationToken cancellationToken)
    {
        // Cancellation is checked before the failed conversion for the same reason as in
        // EncodeAsync.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(AttachmentImageConversion.Failed(Reason));
    }

    /// <summary>Holds nothing to release.</summary>
    public void Dispose() { }
}
