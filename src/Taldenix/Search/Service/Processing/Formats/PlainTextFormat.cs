/*
 * Extracts text from plain-text uploads. It buffers the whole stream, picks the decoding from a
 * byte-order mark rather than from the media type, and normalises line endings to LF, producing
 * one region that spans all bytes and lines.
 */
using System.Text;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing.Formats;

internal sealed class PlainTextFormat : IDocumentFormat
{
    public bool Reads(string mediaType) =>
        (mediaType.StartsWith("text/", StringComparison.Ordinal) && mediaType is not "text/html" and not "text/rtf") ||
        mediaType is "application/json" or "application/xml" or "application/javascript";

    public async Task<ExtractedText> ExtractAsync(Stream input, string mediaType, CancellationToken cancellationToken = default)
    {
        using var buffer = new MemoryStream();
        await input.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        var text = DecodeText(buffer.ToArray());
        return new ExtractedText(MatchKind.Text, text, [new TextRegion(
            0,
            Encoding.UTF8.GetByteCount(text),
            MatchKind.Text,
            new SourceLocation(FirstLine: 1, LastLine: text.Count(static c => c == '\n') + 1))]);
    }

    private static string DecodeText(byte[] bytes)
    {
        // Do not trust the authenticated media type as a character-set
        // declaration. UTF-8 is the canonical encoding for text/* uploads;
        // UTF-16 is accepted only through its explicit byte-order mark.
        Encoding encoding = new UTF8Encoding(false, true);
        var offset = 0;
        // UTF-32 marks are rejected first because the little-endian UTF-32 mark begins with the
        // UTF-16 little-endian mark.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xff, 0xfe, 0, 0 }) ||
            bytes.AsSpan().StartsWith(new byte[] { 0, 0, 0xfe, 0xff }))
        {
            throw new InvalidDataException("The stored text encoding is unsupported.");
        }
        if (bytes.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
        {
            // The offset skips the byte-order mark so it never appears in the text.
            offset = 3;
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xff, 0xfe }))
        {
            offset = 2;
            encoding = new UnicodeEncoding(false, false, true);
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xfe, 0xff }))
        {
            offset = 2;
            encoding = new UnicodeEncoding(true, false, true);
        }
        var decoded = encoding.GetString(bytes, offset, bytes.Length - offset);
        // CRLF is replaced before lone CR; otherwise each CRLF would become two newlines.
        return decoded.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }
}
