using System.Globalization;

namespace Taldenix.Agent.Remote;

/// <summary>
/// The host's attachment rules in the shareable form a client checks before it uploads: the
/// templates hold the host's own refusal wording with {name} and {size} (whole mebibytes, rounded
/// up) in place of the file's.
/// </summary>
public sealed record RemoteAttachmentRules(
    IReadOnlyList<string> ImageExtensions,
    int MaxImageBytes,
    int MaxDocumentBytes,
    string ImageTooLargeTemplate,
    string DocumentTooLargeTemplate)
{
    private const long Megabyte = 1024 * 1024;

    /// <summary>The refusal for a file of this name and length, or null when it may be sent.</summary>
    public string? Refusal(string name, long length)
    {
        var extension = Path.GetExtension(name ?? string.Empty);
        var image = ImageExtensions.Any(candidate => string.Equals(candidate, extension, StringComparison.OrdinalIgnoreCase));
        if (length <= (image ? MaxImageBytes : MaxDocumentBytes)) return null;
        var megabytes = (Math.Max(length, 0L) + Megabyte - 1L) / Megabyte;
        return (image ? ImageTooLargeTemplate : DocumentTooLargeTemplate)
            .Replace("{name}", name, StringComparison.Ordinal)
            .Replace("{size}", megabytes.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}

/// <summary>Opens an upload of Length bytes under the file name Name.</summary>
public sealed record RemoteFileBegin(Guid UploadId, string Name, long Length);

/// <summary>One chunk of an upload; Index counts from 0 in sending order.</summary>
public sealed record RemoteFileChunk(Guid UploadId, int Index, byte[] Data);

/// <summary>Ends an upload with the lowercase hexadecimal SHA-256 of all its bytes.</summary>
public sealed record RemoteFileEnd(Guid UploadId, string Sha256);

/// <summary>
/// Asks for chunk Index of a file: a linked Path of a session, or a retained preview named by its
/// holder and preview id.
/// </summary>
public sealed record RemoteFileRead(Guid SessionId, string? Path, Guid? HolderId, Guid? PreviewId, int Index);

/// <summary>
/// One chunk of a read file: Length is the whole file's size, Last marks the final chunk, and a
/// preview carries its pixel size.
/// </summary>
public sealed record RemoteFileData(int Index, bool Last, long Length, byte[] Data)
{
    /// <summary>The size of every chunk but the last.</summary>
    public const int ChunkBytes = 1572864;

    public int? Width { get; init; }
    public int? Height { get; init; }

    /// <summary>Chunk Index of the given bytes.</summary>
    public static RemoteFileData Of(byte[] bytes, int index)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        var start = (long)index * ChunkBytes;
        if (start > bytes.Length || (start == bytes.Length && index > 0))
            throw new ArgumentOutOfRangeException(nameof(index), "The file has no such chunk.");
        var count = (int)Math.Min(ChunkBytes, bytes.Length - start);
        return new RemoteFileData(index, start + count >= bytes.Length, bytes.Length, bytes.AsSpan((int)start, count).ToArray());
    }
}
