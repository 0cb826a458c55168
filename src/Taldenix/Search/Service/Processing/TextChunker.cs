/*
 * Cuts extracted text into overlapping chunks of at most 2048 UTF-8 bytes for indexing, one region
 * at a time. Each chunk's offset and length are byte positions in the whole text. When a region
 * carries a first line number, each chunk gets its own line span.
 */
using System.Text;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Indexing;

namespace Taldenix.Search.Service.Processing;

internal static class TextChunker
{
    const int MaxBytes  = 2048;
    const int BackBytes = 256;

    /// <summary>
    /// Splits each region into ordered, overlapping chunks. Chunks break at
    /// paragraph, then line, then word boundaries; boundaries always land on a
    /// character edge, and each following chunk starts a little before the
    /// previous one ended.
    /// </summary>
    internal static IReadOnlyList<IndexChunk> Split(ExtractedText input)
    {
        var text   = Encoding.UTF8.GetBytes(input.Text);
        var chunks = new List<IndexChunk>();
        foreach (var region in input.Regions)
        {
            // Region offsets must lie inside the UTF-8 text. The checked cast turns offsets beyond
            // int range into an OverflowException.
            int    start = checked((int)region.StartByte), end = checked((int)(region.StartByte + region.ByteLength));
            if (start < 0 || end < start || end > text.Length) throw new InvalidDataException("The extracted text region is invalid.");
            var line      = region.Location.FirstLine;
            while (start < end)
            {
                // Step back off UTF-8 continuation bytes (10xxxxxx) so a cut never splits a
                // multi-byte character.
                var split = Math.Min(start + MaxBytes, end);
                while (split < end && (text[split] & 0b1100_0000) == 0b1000_0000) split--;
                if (split < end)
                {
                    // These are the last break points before the cut: pr after a blank line, nl
                    // after any newline, sp after a space or tab. The first of these that lies
                    // past start wins; otherwise the cut stays hard.
                    int pr = -1, nl = -1, sp = -1;
                    for (int i = start; i < split; i++)
                        if (text[i] == '\n') { nl = i + 1; if (i > start && text[i - 1] == '\n') pr = i + 1; }
                        else if (text[i] is (byte)'\t' or (byte)' ') sp = i + 1;
                    var target = pr > start ? pr : nl > start ? nl : sp;
                    if (target > start) split = target;
                }
                var location = region.Location;
                if (line is not null)
                {
                    var firstLine = line.Value;
                    // The final byte is left out so a chunk ending in a newline does not claim the
                    // next line.
                    var lastLine  = firstLine + text.AsSpan(start, Math.Max(0, split - start - 1)).Count((byte)'\n');
                    location = location with { FirstLine = firstLine, LastLine = lastLine };
                }
                var chunk = Encoding.UTF8.GetString(text, start, split - start);
                if (!string.IsNullOrWhiteSpace(chunk))                 // no vector for whitespace
                    chunks.Add(new IndexChunk(region.Match, start, split - start, chunk, location));
                if (split == end) break;
                // For the overlap, a chunk from 0 to 2048 backs up 256 bytes to 1792. It then
                // moves forward to a character edge, then to the first point after whitespace
                // before the cut.
                var rewind = split - BackBytes;
                if (rewind <= start) rewind = split;      // pathological: cannot back up
                else
                {
                    while (rewind < split && (text[rewind] & 0b1100_0000) == 0b1000_0000) rewind++;
                    for (int i = rewind; i < split; i++)
                        if (text[i - 1] is (byte)'\n' or (byte)' ' or (byte)'\t') { rewind = i; break; }
                }
                // The next chunk's first line is advanced by the newlines in the part it skips.
                if (line is not null) line += text.AsSpan(start, rewind - start).Count((byte)'\n');
                start = rewind;
            }
        }
        return chunks;
    }
}
