using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// What scanning a text file found: its encoding and size, the SHA-256 of the whole file — <c>null</c>
/// where the scan stopped early at the sink's word — and the lines counted.
/// </summary>
public sealed record TextScan(TextEncodingKind Encoding, long Size, string? Sha256, long Lines);

/// <summary>The one scan the read tools share: encoding detection, incremental decoding, line splitting.</summary>
public static class TextScanner
{
    /// <summary>
    /// Decodes the open file as <paramref name="encoding"/>, splits it into lines — any of the three
    /// breaks, a CR LF pair one — and reports every line the sink wants; an unwanted line is counted
    /// and never kept.
    /// </summary>
    /// <remarks>
    /// A sink that stops ends the scan, and <see cref="TextScan.Sha256"/> then stays <c>null</c>.
    /// <paramref name="file"/> owns its stream and is not disposed here.
    /// </remarks>
    public static async Task<TextScan> ScanAsync(OpenedFile file, TextEncodingKind encoding, ILineSink sink, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(sink);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var decoder = TextFileCodec.CreateDecoder(encoding);
        var lines = new LineSplitter(sink);
        // UTF-16 yields at most one character per byte, and the spare eight cover characters held
        // back from the previous chunk.
        var characters = new char[file.Buffer.Length + 8];
        var size = 0L;
        // The first pass uses the head already in the buffer, so its bytes are hashed and decoded
        // without being read twice.
        for (var read = file.HeadLength; read > 0; read = await file.ReadNextAsync(cancellationToken).ConfigureAwait(false))
        {
            hash.AppendData(file.Buffer, 0, read);
            size += read;
            var count = decoder.GetChars(file.Buffer.AsSpan(0, read), characters, flush: false);
            if (!lines.Feed(characters.AsSpan(0, count)))
            {
                return new TextScan(encoding, size, null, lines.Count);
            }
        }

        // Flushing ends the stream for the decoder, so a truncated trailing sequence throws under
        // the strict encoding.
        var flushed = decoder.GetChars([], characters, flush: true);
        if (!lines.Feed(characters.AsSpan(0, flushed)) || !lines.Finish())
        {
            return new TextScan(encoding, size, null, lines.Count);
        }

        // The hash exists only when every byte was read and every line given to the sink.
        return new TextScan(encoding, size, Convert.ToHexStringLower(hash.GetHashAndReset()), lines.Count);
    }
}

/// <summary>Splits decoded characters into lines with any of the three breaks — a CR LF pair one break.</summary>
internal sealed class LineSplitter(ILineSink sink)
{
    private readonly System.Text.StringBuilder current = new();
    private long length;
    private int wanted = -1;
    private bool afterCr;

    /// <summary>The lines finished so far, wanted or skipped alike.</summary>
    public long Count { get; private set; }

    /// <summary>Feeds decoded characters; <c>false</c> once the sink is done and the scan may stop.</summary>
    public bool Feed(ReadOnlySpan<char> characters)
    {
        while (characters.Length > 0)
        {
            if (afterCr)
            {
                // The pair a break begins: CR already ended the line LF then folds into.
                afterCr = false;
                if (characters[0] == '\n')
                {
                    characters = characters[1..];
                    continue;
                }
            }

            var index = characters.IndexOfAny('\r', '\n');
            Append(index < 0 ? characters : characters[..index]);
            if (index < 0)
            {
                return true;
            }

            // A CR ends the line now; an LF in the next chunk is folded in by afterCr instead of
            // ending an empty line.
            afterCr = characters[index] == '\r';
            if (!End())
            {
                return false;
            }

            characters = characters[(index + 1)..];
        }

        return true;
    }

    /// <summary>The final line, ended when non-empty — text after the last break counts as a line.</summary>
    public bool Finish() => length == 0 || End();

    // The wanted check is asked at most once per line, and may only look at the number.
    private void Append(ReadOnlySpan<char> part)
    {
        if (part.Length == 0)
        {
            return;
        }

        // Wanted is asked once per line and returns how many characters to keep; zero keeps none
        // but still counts the length.
        wanted = wanted < 0 ? sink.Wanted(Count + 1) : wanted;
        var room = Math.Min(wanted - current.Length, part.Length);
        if (room > 0)
        {
            current.Append(part[..room]);
        }

        length += part.Length;
    }

    private bool End()
    {
        wanted = wanted < 0 ? sink.Wanted(Count + 1) : wanted;
        Count++;
        // The full length is passed even when the kept text is shorter or null, so the sink can
        // tell the line was clipped.
        var keep = sink.Line(Count, wanted > 0 ? current.ToString() : null, length);
        current.Clear();
        length = 0;
        wanted = -1;
        return keep;
    }
}
