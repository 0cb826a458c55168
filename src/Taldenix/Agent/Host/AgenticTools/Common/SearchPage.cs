/*
 * Builds one page of a resumable search from a shared SearchCursor. RunAsync first delivers
 * skipped entries left pending by an earlier page, then works through the candidate files from
 * state.NextFile. Each file goes through ScanAsync, which opens it via the source and either
 * hashes it whole or text-scans it, resuming at the cursor's unit position. Finish must follow
 * RunAsync. It writes the collected JSON and status into the result builder and, if the page
 * stopped early, stores the cursor so the next call resumes where this one left off.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Builds one page of a search. Every match counted is delivered with the page it is
/// first included in; paging follows the file and match positions rather than byte
/// offsets, so it needs only a bounded amount of memory.
/// </summary>
internal sealed class SearchPage
{
    private readonly FilesServices services;
    private readonly SearchRequest request;
    /// <summary>
    /// When null there is no content search: each readable file is only hashed and counts as one
    /// match.
    /// </summary>
    private readonly Func<string, bool>? isMatch;
    private readonly SearchCursor state;
    private readonly ISearchSource source;
    private readonly ToolResultBuilder result;
    private readonly long pageStart;
    private readonly JsonArray matches = [];
    private readonly JsonArray paths = [];
    private readonly JsonArray skipped = [];
    /// <summary>
    /// True only if this page added a skipped entry, while state.AnySkipped covers every page so
    /// far.
    /// </summary>
    private bool skippedHere;
    /// <summary>
    /// Set when the output budget or the time budget ran out before all candidates were handled,
    /// which makes Finish treat the page as incomplete.
    /// </summary>
    private bool stopped;
    /// <summary>
    /// Only a time stop sets this, so a stop on the output budget leaves it null.
    /// </summary>
    private IncompleteReason? reason;

    public SearchPage(
        FilesServices services,
        SearchRequest request,
        Func<string, bool>? isMatch,
        SearchCursor state,
        ISearchSource source,
        ToolResultBuilder result,
        long pageStart)
    {
        this.services = services;
        this.request = request;
        this.isMatch = isMatch;
        this.state = state;
        this.source = source;
        this.result = result;
        this.pageStart = pageStart;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // A pending entry is removed only after its unit fits, so an entry that does not fit stays
        // at the head for the next page.
        while (state.Pending.Count > 0)
        {
            if (!result.TryAddUnit(state.Pending[0].Unit))
            {
                stopped = true;
                return;
            }

            skipped.Add(state.Pending[0].Json());
            state.Pending.RemoveAt(0);
            state.AnySkipped = skippedHere = true;
        }

        while (state.NextFile < state.Candidates.Length)
        {
            // The clock is checked only between files, so a single file's scan is bounded by the
            // time source given to the sink rather than here.
            if (services.Time.GetElapsedTime(pageStart) >= FileSearch.PageTime)
            {
                stopped = true;
                reason = IncompleteReason.TimeBudget;
                return;
            }

            var path = state.Candidates[state.NextFile];
            var scan = await ScanAsync(path, cancellationToken).ConfigureAwait(false);
            if (scan.Skipped is { } why)
            {
                var entry = new SkippedFile(path, why);
                if (!result.TryAddUnit(entry.Unit))
                {
                    stopped = true;
                    return;
                }

                skipped.Add(entry.Json());
                state.AnySkipped = skippedHere = true;
            }
            else
            {
                // When a file is resumed on a later page after Emit stopped inside it, this flag
                // keeps its matches from being added to Count and ScannedFiles a second time.
                if (!state.CountedCurrent)
                {
                    state.Count += scan.Matches;
                    state.ScannedFiles++;
                    state.CountedCurrent = true;
                }

                // On false, NextFile is left unchanged, so the next page rescans this file and
                // continues from NextUnit.
                if (!Emit(path, scan))
                {
                    stopped = true;
                    return;
                }
            }

            // These are advanced and reset only once a file is fully delivered or recorded as
            // skipped.
            state.NextFile++;
            state.NextUnit = 0;
            state.CountedCurrent = false;
        }
    }

    /// <summary>Writes the accumulated matches into <see cref="result"/> and returns the result.</summary>
    public AgentToolResult Finish(CursorKey key)
    {
        var complete = !stopped;
        // This separates two cases: every candidate processed, and every candidate processed with
        // no file skipped on any page.
        var allComplete = complete && !state.AnySkipped;

        result.Data["matches"] = matches;
        result.Data["paths"] = paths;
        result.Data["count"] = state.Count;
        result.Data["scannedFiles"] = state.ScannedFiles;
        result.Data["skipped"] = skipped;
        result.Data["complete"] = allComplete;

        // For example, the final page reports no skips of its own, but an earlier page skipped a
        // file, so the result is still Partial.
        if (skippedHere || (complete && state.AnySkipped))
        {
            result.Status = ToolStatus.Partial;
        }

        // A time stop keeps TimeBudget. A completed run with earlier skips gives SkippedItems. A
        // stop on the output budget alone gives null.
        result.IncompleteReason = reason ?? (complete && state.AnySkipped ? IncompleteReason.SkippedItems : null);

        if (!complete)
        {
            // A null CursorId means the cursor store refused the entry, so no continuation is
            // offered and the limit is reported instead.
            var cursorId = services.Cursors.Add(key, state).CursorId;
            if (cursorId is not null)
            {
                result.Continuation = cursorId;
            }
            else
            {
                result.Status = ToolStatus.Partial;
                result.Diagnostic = ToolErrors.CursorLimit(CursorStoreLimits.Default);
            }
        }

        result.AddLine(string.Create(
            CultureInfo.InvariantCulture,
            $"Count: {state.Count}. Scanned files: {state.ScannedFiles}. Complete: {(allComplete ? "true" : "false")}."));

        return result.Build();
    }

    private static string Heading(string path, string sha256) => path + " (sha256 " + sha256 + ")";

    /// <summary>Adds the file's matches the budget can hold, stopping at the first that will not fit.</summary>
    private bool Emit(string path, FileScan scan)
    {
        switch (request.Mode)
        {
            case SearchResultMode.Matches:
                for (var i = 0; i < scan.Collected.Count; i++)
                {
                    var match = scan.Collected[i];
                    // The first match delivered from a file on this page carries the path and hash
                    // heading.
                    var unit = match.Unit(i == 0 ? Heading(path, scan.Sha256!) : null);
                    if (!result.TryAddUnit(unit))
                    {
                        // For example, if NextUnit was 5 and three matches fit before this one,
                        // the next page resumes at unit 8.
                        state.NextUnit += i;
                        return false;
                    }

                    matches.Add(match.Json(path, scan.Sha256!));
                }

                return true;
            case SearchResultMode.Paths:
                // Files with no matches are not listed in paths mode.
                if (scan.Matches == 0)
                {
                    return true;
                }

                if (!result.TryAddUnit(Heading(path, scan.Sha256!)))
                {
                    return false;
                }

                paths.Add(
                    new JsonObject
                    {
                        ["path"] = path,
                        ["sha256"] = scan.Sha256,
                    });
                return true;
            // Other modes deliver nothing per file, only the totals written by Finish.
            default:
                return true;
        }
    }

    /// <summary>Hashes and scans one file, skipping it on errors the source recognises.</summary>
    private async Task<FileScan> ScanAsync(string path, CancellationToken cancellationToken)
    {
        string? skippedReason;
        SearchContent content;
        try
        {
            // Exceptions the source maps to a reason become skips. Any other exception propagates
            // out of the page.
            content = await source.OpenAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when ((skippedReason = source.SkipReason(exception)) is not null)
        {
            return FileScan.Skip(skippedReason);
        }

        // Content without a stream carries its own skip reason.
        if (content.Content is not { } stream)
        {
            return FileScan.Skip(content.Skipped!);
        }

        if (isMatch is null)
        {
            return await HashAsync(stream, cancellationToken).ConfigureAwait(false);
        }

        OpenedFile file;
        try
        {
            file = await OpenedFile.OpenAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when ((skippedReason = source.SkipReason(exception)) is not null)
        {
            return FileScan.Skip(skippedReason);
        }

        // The opened file is disposed on every return path below.
        await using (file.ConfigureAwait(false))
        {
            if (file.Encoding is not { } encoding)
            {
                return FileScan.Skip("unsupported-format");
            }

            // The unit position is used only in matches mode, and long.MaxValue is passed
            // otherwise. The sink also gets the bytes left in the output budget and the size of a
            // heading line, measured with a 64-character placeholder in the length of a SHA-256
            // hex digest, plus one.
            var sink = new SearchSink(
                isMatch,
                request.ContextLines,
                request.Mode == SearchResultMode.Matches ? state.NextUnit : long.MaxValue,
                Math.Max(0, result.MaxBytes - result.UsedBytes),
                Encoding.UTF8.GetByteCount(Heading(path, new string('0', 64))) + 1,
                services.Time);
            try
            {
                var scan = await TextScanner.ScanAsync(file, encoding, sink, cancellationToken).ConfigureAwait(false);
                // A timeout or a missing hash turns the whole file into a "timeout" skip,
                // discarding any matches collected so far.
                return sink.TimedOut || scan.Sha256 is null
                    ? FileScan.Skip("timeout")
                    : new FileScan(null, scan.Sha256, sink.Matches, sink.Collected);
            }
            catch (Exception exception) when ((skippedReason = source.SkipReason(exception)) is not null)
            {
                return FileScan.Skip(skippedReason);
            }
        }
    }

    /// <summary>Hashes the whole stream and disposes of it; the file counts as one match.</summary>
    private async Task<FileScan> HashAsync(Stream stream, CancellationToken cancellationToken)
    {
        await using (stream.ConfigureAwait(false))
        {
            string? skippedReason;
            try
            {
                var digest = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken)
                    .ConfigureAwait(false);
                // The digest is written as 64 lowercase hex characters, matching the placeholder
                // length used for heading sizes.
                return new FileScan(null, Convert.ToHexStringLower(digest), 1, []);
            }
            catch (Exception exception) when ((skippedReason = source.SkipReason(exception)) is not null)
            {
                return FileScan.Skip(skippedReason);
            }
        }
    }
}
