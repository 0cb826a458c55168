using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// An opened stream with its first bytes already read — enough to deny a PDF and to decide the text
/// encoding before a decoder is committed.
/// </summary>
/// <remarks>
/// <see cref="OpenAsync(IFileScope,string,CancellationToken)"/> owns and disposes the stream from
/// the first byte on, so an open that fails partway still closes it.
/// </remarks>
public sealed class OpenedFile : IAsyncDisposable
{
    /// <summary>The read buffer size both read tools use.</summary>
    public const int BufferBytes = 64 * 1024;

    // "%PDF-": anything starting with it is declined, whatever the rest claims to be.
    private static readonly byte[] PdfMark = "%PDF-"u8.ToArray();

    private readonly Stream stream;

    private OpenedFile(Stream stream, byte[] buffer, int headLength)
    {
        this.stream = stream;
        Buffer = buffer;
        HeadLength = headLength;
    }

    /// <summary>The buffer; <see cref="HeadLength"/> bytes are the head, from offset zero.</summary>
    public byte[] Buffer { get; }

    /// <summary>How many valid bytes from offset zero the buffer holds after the last read.</summary>
    public int HeadLength { get; private set; }

    /// <summary>Whether the head names a PDF, whatever else a deeper look would find.</summary>
    public bool IsPdf => Buffer.AsSpan(0, HeadLength).StartsWith(PdfMark);

    /// <summary>The text encoding the head decides, byte-order mark first; <c>null</c> for UTF-32.</summary>
    public TextEncodingKind? Encoding => TextFileCodec.Detect(Buffer.AsSpan(0, Math.Min(4, HeadLength)));

    /// <summary>Opens <paramref name="path"/> in the scope and reads its head before any tool logic sees bytes.</summary>
    public static async Task<OpenedFile> OpenAsync(IFileScope scope, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);

        return await OpenAsync(await scope.OpenReadAsync(path, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads a bounded head from <paramref name="stream"/>; the stream is disposed on a failed open.</summary>
    public static async Task<OpenedFile> OpenAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        try
        {
            var buffer = new byte[BufferBytes];
            var length = 0;
            // Reads until at least five bytes are present or the stream ends, since one read may
            // return fewer; a short file leaves HeadLength below five.
            while (length < PdfMark.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                length += read;
            }

            return new OpenedFile(stream, buffer, length);
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads the next chunk into <see cref="Buffer"/> and settles the head as refused — the head is
    /// only consulted before the first chunk.
    /// </summary>
    public async Task<int> ReadNextAsync(CancellationToken cancellationToken)
    {
        var read = await stream.ReadAsync(Buffer, cancellationToken).ConfigureAwait(false);
        // Zeroing HeadLength means IsPdf and Encoding no longer describe the buffer once it holds
        // later bytes.
        HeadLength = 0;
        return read;
    }

    /// <summary>
    /// The whole body from the start, read past <paramref name="limit"/> so the caller detects it;
    /// the head, if not yet refused, is consumed. <paramref name="limit"/> may be <see cref="long.MaxValue"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="expectedSize"/> is a hint for the up-front reservation only; an oversized
    /// claim still cannot reserve past the limit.
    /// </remarks>
    public async Task<byte[]> ReadAllAsync(long limit, long expectedSize, CancellationToken cancellationToken)
    {
        // One byte past the limit is read so an oversize body is visible as length limit + 1;
        // MaxValue cannot take + 1 without overflowing.
        var wanted = limit == long.MaxValue ? long.MaxValue : limit + 1;
        using var content = new MemoryStream(
            (int)Math.Clamp(Math.Min(expectedSize + 1, wanted), 0L, Array.MaxLength));
        // The head is written first because it was already read; a head longer than wanted is
        // clipped.
        content.Write(Buffer, 0, (int)Math.Min(HeadLength, wanted));
        while (content.Length < wanted)
        {
            var read = await stream.ReadAsync(
                Buffer.AsMemory(0, (int)Math.Min(Buffer.Length, wanted - content.Length)),
                cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            content.Write(Buffer, 0, read);
        }

        HeadLength = 0;
        return content.ToArray();
    }

    /// <summary>Closes the opened stream.</summary>
    public ValueTask DisposeAsync() => stream.DisposeAsync();
}
