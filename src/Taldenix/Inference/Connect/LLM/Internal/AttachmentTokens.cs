/*
 * Estimates the token cost of attachments when no server count exists. The span overload weighs
 * raw bytes during history replay, and the metadata overload weighs a resource by media type and
 * size alone. Images are charged a flat amount, text and generic bytes scale with length, and PDFs
 * are charged per page.
 */
using System.Text;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The local byte heuristics for attachment resources in history
/// reconstruction - the server count is not known when history is replayed.
/// </summary>
internal static class AttachmentTokens
{
    /// <summary>
    /// This flat per-image charge ignores byte size and dimensions.
    /// </summary>
    private const long ImageTokens = 1_600;
    private const long PdfPageTokens = 4_600;
    private const long BytesPerToken = 3;
    private const long TextBytesPerToken = 4;
    /// <summary>
    /// The metadata overload assumes one PDF page per 100 KiB, rounded up.
    /// </summary>
    private const long PdfBytesPerPage = 102_400;

    /// <summary>
    /// An inline attachment's token weight at reconstruction, where the
    /// server-reported count has gone.
    /// </summary>
    public static long Estimate(
        LlmBinaryKind kind,
        string? mediaType,
        ReadOnlySpan<byte> data)
    {
        if (kind == LlmBinaryKind.Image
            || mediaType?.StartsWith(
                "image/", StringComparison.OrdinalIgnoreCase) == true)
            return ImageTokens;
        if (mediaType?.StartsWith(
            "text/", StringComparison.OrdinalIgnoreCase) == true)
            return LocalTokenCount.Count(Encoding.UTF8.GetString(data));
        // A PDF with no recognised page objects is still charged one page, 4,600 tokens.
        if (string.Equals(
            mediaType, "application/pdf", StringComparison.OrdinalIgnoreCase))
            return Math.Max(1, PdfPages(data)) * PdfPageTokens;
        // Unknown binary is charged at 3 bytes per token with a floor of one, so 2 bytes still
        // counts 1.
        return Math.Max(1, data.Length / BytesPerToken);
    }

    /// <summary>
    /// A completed producer resource's token weight from public metadata
    /// only. Unknown sizes charge nothing.
    /// </summary>
    public static long Estimate(string? mediaType, long? bytes)
    {
        if (mediaType?.StartsWith(
            "image/", StringComparison.OrdinalIgnoreCase) == true)
            return ImageTokens;
        // Non-image resources with no known size are charged 0.
        if (bytes is not { } size)
            return 0;
        if (mediaType is not null &&
            LlmToolOutputResource.IsTextMediaType(mediaType))
            return size / TextBytesPerToken;
        // For example, 250,000 bytes gives (250,000 + 102,399) / 102,400 = 3 pages, so 13,800
        // tokens.
        if (string.Equals(
            mediaType, "application/pdf", StringComparison.OrdinalIgnoreCase))
            return Math.Max(
                1,
                (size + PdfBytesPerPage - 1) / PdfBytesPerPage) * PdfPageTokens;
        return size / BytesPerToken;
    }

    private static long PdfPages(ReadOnlySpan<byte> data)
    {
        ReadOnlySpan<byte> type = "/Type"u8;
        long pages = 0;
        // Each search resumes just past the previous match, and the slice offset is added back to
        // get an index into the whole span.
        for (var index = data.IndexOf(type);
             index >= 0;
             index = data[(index + type.Length)..].IndexOf(type) is var next
                and >= 0
                ? index + type.Length + next : -1)
        {
            var after = index + type.Length;
            while (after < data.Length
                   && data[after] is 9 or 10 or 13 or 32)
                after++;
            // Counts '/Type' followed by optional whitespace and '/Page', but not '/Pages', so the
            // page-tree node is not counted.
            if (data[after..].StartsWith("/Page"u8) &&
                (after + 5 >= data.Length || data[after + 5] != (byte)'s'))
                pages++;
        }
        return pages;
    }
}
