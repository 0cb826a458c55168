using System.Text;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Whether a line-structured text file's bytes decode as text at all, in which encoding, and how to
/// put edited text back exactly as it was found.
/// </summary>
/// <remarks>
/// Byte-order marks decide first; without one a file counts as UTF-8 when it decodes as strict,
/// complete UTF-8 and not at all otherwise — a binary file is declined, never decoded with a guess.
/// The kind carries its own encoder and byte-order mark, so a round trip needs nothing but the kind
/// the read reported back.
/// </remarks>
public static class TextFileCodec
{
    // UTF-32 marks: UTF-16 detection would misread them, and text in them is not supported.
    private static ReadOnlySpan<byte> Utf32LeMark => [0xFF, 0xFE, 0x00, 0x00];
    private static ReadOnlySpan<byte> Utf32BeMark => [0x00, 0x00, 0xFE, 0xFF];
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly UnicodeEncoding StrictUtf16Le = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
    private static readonly UnicodeEncoding StrictUtf16Be = new(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>
    /// The encoding behind a file's opening bytes, with a byte-order mark alone decided;
    /// <c>null</c> for UTF-32.
    /// </summary>
    public static TextEncodingKind? Detect(ReadOnlySpan<byte> head)
    {
        // UTF-32 LE begins with the UTF-16 LE mark, so it must be ruled out before the UTF-16
        // checks run.
        if (head.StartsWith(Utf32LeMark) || head.StartsWith(Utf32BeMark))
        {
            return null;
        }

        if (head.StartsWith(Mark(TextEncodingKind.Utf8Bom)))
        {
            return TextEncodingKind.Utf8Bom;
        }

        if (head.StartsWith(Mark(TextEncodingKind.Utf16LeBom)))
        {
            return TextEncodingKind.Utf16LeBom;
        }

        if (head.StartsWith(Mark(TextEncodingKind.Utf16BeBom)))
        {
            return TextEncodingKind.Utf16BeBom;
        }

        // No mark means plain UTF-8 here; whether the bytes really decode is left to the strict
        // decoder.
        return TextEncodingKind.Utf8;
    }

    /// <summary>
    /// A decoder for <paramref name="kind"/> that refuses ill-formed input and skips a leading
    /// byte-order mark once, whatever chunks of bytes it is fed — the unskipped mark in a later chunk
    /// is text, not a mark.
    /// </summary>
    public static Decoder CreateDecoder(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf8 => StrictUtf8.GetDecoder(),
        TextEncodingKind.Utf8Bom => new MarkSkippingDecoder(StrictUtf8.GetDecoder()),
        TextEncodingKind.Utf16LeBom => new MarkSkippingDecoder(StrictUtf16Le.GetDecoder()),
        TextEncodingKind.Utf16BeBom => new MarkSkippingDecoder(StrictUtf16Be.GetDecoder()),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Decodes <paramref name="bytes"/> — a file exactly as read back from disk, an edited whole
    /// file, or a written range — as <paramref name="kind"/>; throws <see cref="DecoderFallbackException"/>
    /// for bytes the kind cannot decode.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> bytes, TextEncodingKind kind)
    {
        var mark = Mark(kind);
        // A missing mark is tolerated on decode: the bytes are decoded whole rather than refused.
        return Strict(kind).GetString(bytes.StartsWith(mark) ? bytes[mark.Length..] : bytes);
    }

    /// <summary>
    /// Encodes whole-file <paramref name="text"/> as <paramref name="kind"/>, byte-order mark first;
    /// throws <see cref="EncoderFallbackException"/> for text the encoding cannot carry.
    /// </summary>
    public static byte[] Encode(string text, TextEncodingKind kind)
    {
        ArgumentNullException.ThrowIfNull(text);
        var mark = Mark(kind);
        var encoding = Strict(kind);
        // Sized exactly: the mark followed by the encoded text, e.g. 3 + 5 bytes for "hello" as
        // utf-8-bom.
        var bytes = new byte[mark.Length + encoding.GetByteCount(text)];
        mark.CopyTo(bytes);
        encoding.GetBytes(text.AsSpan(), bytes.AsSpan(mark.Length));
        return bytes;
    }

    /// <summary>
    /// The line ending most of <paramref name="text"/>'s breaks use — CR LF winning any tie, LF over
    /// CR, and LF when there are no breaks at all.
    /// </summary>
    public static LineEndingStyle Dominant(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var crLfs = 0;
        var lfs = 0;
        var crs = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                lfs++;
            }
            else if (text[i] == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    crLfs++;
                    // Skip the LF so the pair counts once, as one CR LF.
                    i++;
                }
                else
                {
                    crs++;
                }
            }
        }

        if (crLfs == 0 && lfs == 0 && crs == 0)
        {
            return LineEndingStyle.Lf;
        }

        // Ties go to CR LF, e.g. two CR LF and two LF give CrLf; an LF and CR tie gives Lf.
        if (crLfs >= lfs && crLfs >= crs)
        {
            return LineEndingStyle.CrLf;
        }

        return lfs < crs ? LineEndingStyle.Cr : LineEndingStyle.Lf;
    }

    /// <summary>
    /// <paramref name="text"/> with every break — a CR LF pair one — written as <paramref name="style"/>;
    /// <paramref name="text"/> itself when it holds no break.
    /// </summary>
    public static string ConvertLineBreaks(string text, LineEndingStyle style)
    {
        ArgumentNullException.ThrowIfNull(text);
        var lineBreak = style switch
        {
            LineEndingStyle.Lf => "\n",
            LineEndingStyle.CrLf => "\r\n",
            LineEndingStyle.Cr => "\r",
            _ => throw new ArgumentOutOfRangeException(nameof(style)),
        };
        if (text.AsSpan().IndexOfAny('\r', '\n') < 0)
        {
            return text;
        }

        // Sixteen spare characters absorb a few LF to CR LF expansions before the builder must
        // grow.
        var converted = new StringBuilder(text.Length + 16);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Consumes the LF of a CR LF pair so the pair is written as a single break.
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
            {
                i++;
            }

            if (c == '\n' || c == '\r')
            {
                converted.Append(lineBreak);
            }
            else
            {
                converted.Append(c);
            }
        }

        return converted.ToString();
    }

    /// <summary>Names one of the encodings the write tools recognise — the one spelling on the wire and in logs.</summary>
    public static string Name(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf8 => "utf-8",
        TextEncodingKind.Utf8Bom => "utf-8-bom",
        TextEncodingKind.Utf16LeBom => "utf-16le",
        TextEncodingKind.Utf16BeBom => "utf-16be",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    private static Encoding Strict(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf8 or TextEncodingKind.Utf8Bom => StrictUtf8,
        TextEncodingKind.Utf16LeBom => StrictUtf16Le,
        TextEncodingKind.Utf16BeBom => StrictUtf16Be,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    private static ReadOnlySpan<byte> Mark(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf8 => default,
        TextEncodingKind.Utf8Bom => [0xEF, 0xBB, 0xBF],
        TextEncodingKind.Utf16LeBom => [0xFF, 0xFE],
        TextEncodingKind.Utf16BeBom => [0xFE, 0xFF],
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Wraps a decoder whose first decoded character may be the byte-order mark, drops it once and
    /// passes everything later through.
    /// </summary>
    private sealed class MarkSkippingDecoder(Decoder inner) : Decoder
    {
        private bool atStart = true;

        public override int GetCharCount(byte[] bytes, int index, int count) => GetCharCount(bytes, index, count, false);
        public override int GetCharCount(byte[] bytes, int index, int count, bool flush) => GetCharCount(bytes.AsSpan(index, count), flush);
        public override int GetCharCount(ReadOnlySpan<byte> bytes, bool flush)
        {
            var count = inner.GetCharCount(bytes, flush);
            // Assumes the first decoded character is the mark; this count can run one higher or
            // lower than GetChars returns when the file lacks it.
            return atStart && count > 0 ? count - 1 : count;
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) => GetChars(bytes, byteIndex, byteCount, chars, charIndex, false);
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex, bool flush) => GetChars(bytes.AsSpan(byteIndex, byteCount), chars.AsSpan(charIndex), flush);
        public override int GetChars(ReadOnlySpan<byte> bytes, Span<char> chars, bool flush)
        {
            if (!atStart)
            {
                return inner.GetChars(bytes, chars, flush);
            }

            var decoded = new char[inner.GetCharCount(bytes, flush)];
            var written = inner.GetChars(bytes, decoded, flush);
            // A chunk holding only part of a multi-byte sequence yields no characters, so atStart
            // must survive until something decodes.
            if (written == 0)
            {
                // Nothing decoded: the mark, if any, is still to come; the start is not yet judged.
                return 0;
            }

            atStart = false;
            // Only a mark in the very first decoded character is dropped; a U+FEFF later in the
            // file stays as text.
            var start = decoded[0] == '\uFEFF' ? 1 : 0;
            // The whole decoded first chunk must fit in one call, since the mark is judged only
            // once and nothing is carried over.
            if (written - start > chars.Length)
            {
                // The read contract: one call measures what the next must admit.
                throw new ArgumentException("The output buffer is too small.", nameof(chars));
            }

            decoded.AsSpan(start, written - start).CopyTo(chars);
            return written - start;
        }

        public override void Reset()
        {
            inner.Reset();
            atStart = true;
        }
    }
}
