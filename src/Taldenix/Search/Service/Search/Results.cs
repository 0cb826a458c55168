/*
 * Recovers the original bytes of indexed files and re-extracts their text, composes chat-history
 * node text from the store, and searches extracted text literally or by regex. IndexedFile is
 * built from a FileSql row, and ItemContent turns it into bytes (a Git blob through its worktree,
 * or a file path) and then into extracted text through ContentProcessor. LiteralSearch and
 * RegexSearch scan that text and report matches as UTF-8 byte offsets with 1-based line numbers.
 * Callers obtain blob readers from OpenBlobs and pass them into each read.
 */
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Storage;
using Taldenix.Search.Platform;
using System.Text;
using System.Text.RegularExpressions;

namespace Taldenix.Search.Service.Search;

/// <summary>An indexed source file with everything needed for results and fetch.</summary>
internal sealed record IndexedFile(
    Guid RecordId,
    string Title,
    long Revision,
    string MediaType,
    long ByteLength,
    string Sha256,
    string? Path,
    string? RelativePath,
    string? GitObjectId,
    string? WorktreePath,
    string? Transcript)
{
    /// <summary>
    /// Column names match the aliases in FileSql, and Title, MediaType and Sha256 are taken as
    /// non-null.
    /// </summary>
    internal static IndexedFile From(StoreRow row) => new(
        row.Id("RecordId"), row.Text("Title")!, row.Number("Revision"), row.Text("MediaType")!,
        row.Number("ByteLength"), row.Text("Sha256")!, row.Text("Path"), row.Text("RelativePath"),
        row.Text("GitObjectId"), row.Text("WorktreePath"), row.Text("Transcript"));

    /// <summary>Re-extract the text of this file from its original bytes (in memory).</summary>
    internal IndexInput Input(byte[] bytes) =>
        new(Title, MediaType, Location, null, bytes, Sha256, Transcript);
    /// <summary>
    /// Only Path and RelativePath are carried; every other location part is null.
    /// </summary>
    internal SourceLocation Location => new(Path, RelativePath, null, null, null, null, null);
}

/// <summary>Original-content reading and extracted-text composition for results and fetch.</summary>
internal sealed class ItemContent(ISourceFileSystem files, GitSourceReader? git, ContentProcessor processor)
{
    internal const string MessageSql = """
        SELECT n.text AS "Text", m.plaintext AS "MessageText", p.plaintext AS "ToolText"
        FROM history_nodes n
        LEFT JOIN model_responses r ON r.id = n.responseid
        LEFT JOIN chat_messages m ON m.id = coalesce(n.messageid, r.messageid)
        LEFT JOIN tool_results t ON t.id = n.toolresultid
        LEFT JOIN tool_result_payloads p ON p.id = t.payloadid
        WHERE n.id = @p0
        """;

    /// <summary>
    /// When a repository has several worktrees, the one with the lowest path is chosen so reads are
    /// repeatable; WorktreePath is null when there is none.
    /// </summary>
    internal const string FileSql = """
        SELECT f.recordid AS "RecordId", r.title AS "Title", r.revision AS "Revision", f.mediatype AS "MediaType",
            f.bytelength AS "ByteLength", f.sha256 AS "Sha256", f.path AS "Path", f.relativepath AS "RelativePath",
            f.gitobjectid AS "GitObjectId",
            (SELECT w.path FROM git_worktrees w WHERE w.repositoryid = f.repositoryid ORDER BY w.path LIMIT 1) AS "WorktreePath",
            f.transcript AS "Transcript"
        FROM files f JOIN records r ON r.id = f.recordid
        WHERE f.recordid = @p0
        """;

    internal static string ComposeMessage(StoreRow row)
    {
        string text = row.Text("Text")!;
        string? message = row.Text("MessageText");
        if (message is not null) text += "\n" + message;
        string? tool = row.Text("ToolText");
        // Tool text identical to the node text is skipped to avoid repeating it: Text "a",
        // MessageText "b", ToolText "a" gives "a\nb".
        if (tool is not null && tool != row.Text("Text")) text += "\n" + tool;
        return text;
    }

    internal static async Task<string?> MessageTextAsync(StoreTransaction db, Guid nodeId)
    {
        var row = await db.OneAsync(MessageSql, nodeId).ConfigureAwait(false);
        // A missing node yields null rather than an empty string.
        return row is null ? null : ComposeMessage(row);
    }

    /// <summary>
    /// Null when no Git reader was supplied, which makes Git-tracked files unreadable in
    /// OriginalAsync.
    /// </summary>
    internal GitSourceReader.GitBlobReaders? OpenBlobs() => git?.OpenBlobs();

    /// <summary>Read the original bytes of a file (the Git blob via its worktree when it has an object id, otherwise the file path).</summary>
    internal async Task<byte[]?> OriginalAsync(IndexedFile file, GitSourceReader.GitBlobReaders? blobs, CancellationToken token)
    {
        // Only I/O and permission failures become null; cancellation and other exceptions
        // propagate to the caller.
        try
        {
            // Git-tracked files are read only as blobs and never fall back to Path, so missing
            // readers or worktree give null.
            if (file.GitObjectId is not null)
                return blobs is not null && file.WorktreePath is not null
                    ? await blobs.ReadAsync(file.WorktreePath, file.GitObjectId, file.ByteLength, token).ConfigureAwait(false)
                    : null;
            if (file.Path is null) return null;
            await using var input = await files.OpenReadAsync(file.Path, token).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            await input.CopyToAsync(bytes, token).ConfigureAwait(false);
            return bytes.ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;   // the source is gone
        }
    }

    /// <summary>The extracted text of a file, re-derived from its original bytes (nothing is cached).</summary>
    internal async Task<ExtractedContent?> FileTextAsync(IndexedFile file, GitSourceReader.GitBlobReaders? blobs, CancellationToken token)
    {
        var bytes = await OriginalAsync(file, blobs, token).ConfigureAwait(false);
        // Unreadable sources yield null without calling the processor.
        return bytes is null ? null : await processor.ExtractAsync(file.Input(bytes), token).ConfigureAwait(false);
    }
}

/// <summary>A match in extracted text — a byte region with its first and last line.</summary>
internal readonly record struct TextMatch(long Offset, long Length, long Line, long LastLine);

/// <summary>Literal text search over extracted text: optionally case-insensitive (invariant upper case), streaming.</summary>
internal static class LiteralSearch
{
    /// <summary>
    /// Knuth–Morris–Pratt matching over runes: failure[i] is the length of the longest proper
    /// prefix of needle[0..i] that is also its suffix, e.g. "ABAB" gives 0,0,1,2.
    /// </summary>
    internal static IEnumerable<TextMatch> Find(string text, string query, bool caseSensitive, CancellationToken token)
    {
        var needle = query.EnumerateRunes().Select(rune => caseSensitive ? rune : Rune.ToUpperInvariant(rune)).ToArray();
        var failure = new int[needle.Length];
        for (int i = 1, k = 0; i < needle.Length; i++)
        {
            while (k > 0 && needle[i] != needle[k]) k = failure[k - 1];
            if (needle[i] == needle[k]) k++;
            failure[i] = k;
        }

        // Ring buffer of byte offset and line for the last needle.Length runes, so a completed
        // match can look up where it began.
        var starts = new (long Offset, long Line)[needle.Length];
        long offsetToken = 0, line = 1, start = 0; int state = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            token.ThrowIfCancellationRequested();
            starts[start % needle.Length] = (offsetToken, line);
            var key = caseSensitive ? rune : Rune.ToUpperInvariant(rune);
            while (state > 0 && key != needle[state]) state = failure[state - 1];
            if (key == needle[state]) state++;
            // Offsets count UTF-8 bytes, not UTF-16 chars, so "é" advances by 2.
            offsetToken += rune.Utf8SequenceLength;
            if (state == needle.Length)
            {
                // The slot of the match's first rune: needle length 3 finishing at rune 5 reads
                // slot (5-3+1)%3 = 0, written at rune 3.
                var (offset, startLine) = starts[(start - needle.Length + 1) % needle.Length];
                yield return new TextMatch(offset, offsetToken - offset, startLine, line);
                // Falling back through the failure table keeps overlapping matches, so "aa" in
                // "aaa" yields offsets 0 and 1.
                state = failure[state - 1];
            }
            // The line advances after the match check, so a match ending on '\n' reports that line
            // as LastLine.
            if (rune.Value == '\n') line++;
            start++;
        }
    }
}

/// <summary>Regex search over extracted text, line by line with a match timeout.</summary>
internal sealed class RegexSearch(string pattern, bool caseSensitive, Func<TimeSpan> remaining)
{
    private readonly RegexOptions options = RegexOptions.CultureInvariant | (caseSensitive ? 0 : RegexOptions.IgnoreCase);

    /// <summary>Fail fast on an invalid pattern.</summary>
    internal void Validate() => new Regex(pattern, options);

    internal IEnumerable<TextMatch> Find(string text, CancellationToken token)
    {
        // The per-match timeout is whatever allowance is left when the scan starts.
        var regex = new Regex(pattern, options, Remaining());
        long offset = 0, number = 1;
        int start = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Checked once per line so the overall allowance bounds the whole scan even when each
            // line finishes within its own timeout.
            Remaining();
            // Lines split on '\n' only; a preceding '\r' stays in the line text.
            var end = text.IndexOf('\n', start);
            var line = text[start..(end < 0 ? text.Length : end)];
            foreach (var match in MatchLine(regex, line, offset, number)) yield return match;
            if (end < 0) break;
            // The extra 1 is the newline byte: a first line "é" puts the next line at offset 3.
            offset += System.Text.Encoding.UTF8.GetByteCount(line) + 1;
            number++;
            start = end + 1;
        }
    }

    /// <summary>The per-scan allowance remaining; none left means the bound was reached before finishing.</summary>
    private TimeSpan Remaining()
    {
        // Throwing RegexMatchTimeoutException makes an exhausted allowance look the same as a
        // regex timeout to callers.
        var left = remaining();
        if (left <= TimeSpan.Zero) throw new RegexMatchTimeoutException();
        return left;
    }

    private static IEnumerable<TextMatch> MatchLine(Regex regex, string line, long offset, long number)
    {
        // Only the first match on each line is reported.
        var match = regex.Match(line);
        if (match.Success)
        {
            int begin = match.Index, end = match.Index + match.Length;
            // Start and end are widened to surrogate boundaries so the UTF-8 counts never split a
            // pair; an end landing on a low surrogate moves one char forward to include it.
            if (begin > 0 && begin < line.Length && char.IsLowSurrogate(line[begin])) begin--;
            if (end > 0 && end < line.Length && char.IsLowSurrogate(line[end])) end++;
            yield return new TextMatch(offset + System.Text.Encoding.UTF8.GetByteCount(line.AsSpan(0, begin)),
                System.Text.Encoding.UTF8.GetByteCount(line.AsSpan(begin, end - begin)), number, number);
        }
    }
}
