/*
 * Reads a file's current bytes, hash, and decoded text when it is readable as text, then turns new
 * content back into bytes that match it. If no encoding is detected or decoding fails, Encoding
 * and Text are null and the file is treated as binary.
 */
using Taldenix.Agent.Sdk;
using System.Security.Cryptography;

namespace Taldenix.Agent.Host.AgenticTools.Common;

internal sealed record CurrentFile(
    byte[] Bytes,
    string Sha256,
    TextEncodingKind? Encoding,
    string? Text)
{
    public static async Task<CurrentFile> ReadAsync(
        IFileScope scope,
        string path,
        long expectedSize,
        CancellationToken cancellationToken)
    {
        await using var file = await OpenedFile
            .OpenAsync(scope, path, cancellationToken)
            .ConfigureAwait(false);
        var bytes = await file
            .ReadAllAsync(long.MaxValue, expectedSize, cancellationToken)
            .ConfigureAwait(false);
        // The SHA-256 is taken over the raw bytes before any decoding, so it describes the file
        // even when it is treated as binary.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // Detection sees at most the first four bytes, so a short or empty file passes a shorter
        // span instead of reading past the end.
        var prefix = bytes.AsSpan(0, Math.Min(4, bytes.Length));
        var encoding = TextFileCodec.Detect(prefix);
        if (encoding is null)
        {
            return new CurrentFile(bytes, sha256, null, null);
        }

        try
        {
            return new CurrentFile(bytes, sha256, encoding, TextFileCodec.Decode(bytes, encoding.Value));
        }
        catch (System.Text.DecoderFallbackException)
        {
            return new CurrentFile(bytes, sha256, null, null);
        }
    }

    /// <summary>
    /// When the existing file's encoding and text are known, the new content keeps that encoding
    /// and the file's dominant line breaks. Otherwise, including when there is no existing file,
    /// the content is written as UTF-8 with its own line breaks.
    /// </summary>
    public static byte[] WriteBytes(CurrentFile? existing, string content) =>
        existing?.Encoding is { } encoding && existing.Text is { } text
            ? TextFileCodec.Encode(
                TextFileCodec.ConvertLineBreaks(content, TextFileCodec.Dominant(text)),
                encoding)
            : TextFileCodec.Encode(content, TextEncodingKind.Utf8);
}
