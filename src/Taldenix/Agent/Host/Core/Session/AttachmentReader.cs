using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Reads an attached file for prompt submission. Taldenix does not interpret, crop,
/// resize, or convert attachments: the bytes are kept exactly as the user chose them.
/// </summary>
public static class AttachmentReader
{
    /// <summary>
    /// The install-wide image extensions and the maximum image and document sizes.
    /// </summary>
    public static readonly AttachmentRules Rules = new(
        ImageExtensions:
        [
            ".png",
            ".jpg",
            ".jpeg",
            ".gif",
            ".webp",
            ".avif",
            ".heic",
            ".heif",
            ".tif",
            ".tiff",
            ".bmp",
        ],
        MaxImageBytes: 64 * 1024 * 1024,
        MaxDocumentBytes: 100 * 1024 * 1024);

    /// <summary>
    /// Reads are taken in 64 KiB chunks, so a growing or unbounded stream costs at most one chunk
    /// past the copied bytes.
    /// </summary>
    private const int ChunkBytes = 64 * 1024;

    private static int LimitFor(string name) =>
        Rules.IsImage(name) ? Rules.MaxImageBytes : Rules.MaxDocumentBytes;

    /// <summary>
    /// Rejects an oversized attachment before any of its bytes are read, so a
    /// drop of a disk image costs a stat rather than the host's memory.
    /// </summary>
    public static void CheckLength(string name, long length)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (length > LimitFor(name))
        {
            throw new InvalidOperationException(Rules.TooLarge(name, length));
        }
    }

    public static async Task<Attachment> ReadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var name = System.IO.Path.GetFileName(path);

        // Directories pass this test so the next check can answer that the path is not a regular
        // file instead of claiming it is gone.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException($"{name} no longer exists.", path);
        }

        if (!RegularFile.Is(path))
        {
            throw new InvalidOperationException($"{name} is not a regular file. Only files can be attached.");
        }

        var info = new FileInfo(path);
        CheckLength(name, info.Length);
        // The write time is captured before opening so a write during the read shows as a changed
        // time afterwards.
        var written = info.LastWriteTimeUtc;

        Attachment attachment;
        await using (var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Access = FileAccess.Read,
                Mode = FileMode.Open,
                Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
                Share = FileShare.Read,
            }))
        {
            attachment = await ReadAsync(name, stream, stream.Length, path, cancellationToken).ConfigureAwait(false);
        }

        var after = new FileInfo(path);
        // A file that vanished, changed size, or was rewritten after the read is refused, since
        // the copied bytes may mix old and new content.
        if (!after.Exists || after.Length != attachment.Data.Length || after.LastWriteTimeUtc != written)
        {
            throw Changed(name);
        }

        return attachment;
    }

    /// <summary>
    /// Reads an attachment body from <paramref name="source"/> with no filesystem, and
    /// with no assumption that its bytes came from a file at all. <paramref name="path"/>
    /// may be <see langword="null"/>; the result then carries the name alone.
    /// </summary>
    /// <remarks>
    /// The length cap is not the caller's promise that the stream is short. The read
    /// counts what it copies and refuses, partway through, the one byte past the cap, so
    /// a stream that measured nothing, under-declared, or whose owner wrote more after it
    /// was handed over all end at the same place.
    /// </remarks>
    public static async Task<Attachment> ReadAsync(
        string name,
        Stream source,
        long? declaredLength,
        string? path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(source);

        var limit = LimitFor(name);

        if (declaredLength is { } declared)
        {
            CheckLength(name, declared);
        }

        var buffer = new byte[ChunkBytes];
        // The initial capacity is capped at the limit, so a huge declared length cannot force a
        // huge allocation; with no declared length the buffer grows as bytes arrive.
        var copy = new MemoryStream(declaredLength is { } length ? (int)Math.Min(length, limit) : 0);

        try
        {
            long total = 0;
            int read;

            // Each read asks for at most one byte past the limit, e.g. with 10 bytes left under
            // the cap it asks for 11, so exceeding the cap is seen after at most one extra byte.
            while ((read = await source
                .ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit + 1L - total)), cancellationToken)
                .ConfigureAwait(false)) > 0)
            {
                total += read;

                if (total > limit)
                {
                    throw new InvalidOperationException(Rules.TooLarge(name, total));
                }

                copy.Write(buffer, 0, read);
            }

            // A short or long stream against a declared length means the source changed while it
            // was read.
            if (declaredLength is { } expected && total != expected)
            {
                throw Changed(name);
            }

            return new Attachment(
                name,
                path,
                Rules.IsImage(name) ? AttachmentKind.Image : AttachmentKind.Document,
                copy.ToArray());
        }
        finally
        {
            await copy.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static IOException Changed(string name) =>
        new($"{name} changed while it was read. Attach it again once it is saved.");
}
