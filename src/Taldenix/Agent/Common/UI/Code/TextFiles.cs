/*
 * Turns a file's raw bytes into a string for the text viewers. It chooses UTF-32, UTF-16 or UTF-8
 * from a byte-order mark and defaults to strict UTF-8 without one, and every failure surfaces as
 * an IOException.
 */
using System.Text;

namespace Taldenix.Agent.Common.UI.Code;

public static class TextFiles
{
    public const int MaximumBytes = 8 * 1024 * 1024;
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaximumBytes)
        {
            throw new IOException("File exceeds the 8 MiB text-view limit.");
        }
        // Strict decoders make malformed input raise DecoderFallbackException, which is rethrown
        // below as IOException.
        Encoding encoding = new UTF8Encoding(false, true);
        var preamble = 0;
        // The UTF-32 little-endian mark is tested before the UTF-16 one because it starts with the
        // same FF FE bytes.
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 }))
        {
            encoding = new UTF32Encoding(false, true, true);
            preamble = 4;
        }
        else if (bytes.StartsWith(new byte[] { 0, 0, 0xFE, 0xFF }))
        {
            encoding = new UTF32Encoding(true, true, true);
            preamble = 4;
        }
        else if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            preamble = 3;
        }
        else if (bytes.StartsWith(new byte[] { 0xFF, 0xFE }))
        {
            encoding = new UnicodeEncoding(false, true, true);
            preamble = 2;
        }
        else if (bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            encoding = new UnicodeEncoding(true, true, true);
            preamble = 2;
        }
        string text;
        try
        {
            text = encoding.GetString(bytes[preamble..]);
        }
        catch (DecoderFallbackException exception)
        {
            throw new IOException(
                "Unsupported text encoding.", exception);
        }
        // A decoded NUL character is taken as a sign of binary content.
        if (text.Contains('\0'))
        {
            throw new IOException(
                "Binary content is not supported by the text viewers.");
        }
        return text;
    }
}
