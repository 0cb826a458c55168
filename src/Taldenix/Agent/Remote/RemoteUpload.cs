/*
 * Reads data from a remote agent through a caller-supplied request delegate. File contents and
 * previews arrive in indexed chunks until one is marked last. Transfers are read page by page
 * against a transfer id, which is cancelled on the server if the read is abandoned.
 * ReadCurrentAsync joins ReadTransferAsync and CanApplyInline, and it relies on the caller's apply
 * callback to advance newestHeld after each page. The records above the class shape log and
 * crash-page requests and results.
 */
using System.Text.Json;

namespace Taldenix.Agent.Remote;

public sealed record RemoteLogsRead(Guid? RunId, string? PluginId, string? MinimumLevel, string? Text, string? Cursor);

public sealed record RemoteLogs(IReadOnlyList<RemoteLogEvent> Events, string Cursor, bool Gap, string? LevelFloor);

public sealed record RemoteLogEvent(string Id, DateTimeOffset Time, string Level, string Source, string? PluginId, string Message, string? Exception);

public static class RemoteLogLevels
{
    public static IReadOnlyList<string> Offered { get; } = ["Error", "Warning", "Information", "Debug"];
}

public sealed record RemoteCrashRead(string? Path, string? Cursor);

public sealed record RemoteCrashPage(string Text, string Cursor);

public static class RemoteDownload
{
    /// <summary>
    /// Indexes start at 0 and rise by one per chunk, and the caller's limit is passed through to
    /// the per-chunk size check.
    /// </summary>
    public static Task<byte[]?> ReadFileAsync(RemoteUpload.Request request, Guid sessionId, string path, long limit, CancellationToken cancellationToken) => ReadChunksAsync(
        request,
        "file.read",
        index => new RemoteFileRead(sessionId, path, null, null, index),
        limit,
        cancellationToken);

    /// <summary>Reads a file chunk by chunk; null means a chunk reported a length above the limit.</summary>
    public static async Task<byte[]?> ReadChunksAsync(
        RemoteUpload.Request request, string type, Func<int, object> body, long limit, CancellationToken cancellationToken)
    {
        // The preview sizing is dropped here, so only the bytes reach the caller.
        var content = await ReadContentAsync(request, type, body, limit, cancellationToken).ConfigureAwait(false);
        return content?.Content;
    }

    /// <summary>Reads a preview through the normal file-read transport and returns its sizing alongside its
    /// bytes.</summary>
    public static Task<(byte[] Content, int? Width, int? Height)?> ReadPreviewAsync(
        RemoteUpload.Request request, Guid sessionId, Guid holderId, Guid previewId, CancellationToken cancellationToken) => ReadContentAsync(
        request,
        "file.read",
        index => new RemoteFileRead(sessionId, null, holderId, previewId, index),
        long.MaxValue,
        cancellationToken);

    /// <summary>
    /// Each chunk's reported Length is checked against the limit before its data is appended, so an
    /// oversized read stops at the first chunk that reports too much.
    /// </summary>
    private static async Task<(byte[] Content, int? Width, int? Height)?> ReadContentAsync(
        RemoteUpload.Request request, string type, Func<int, object> body, long limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(body);
        using var content = new MemoryStream();
        int? width = null, height = null;
        for (var index = 0; ; index++)
        {
            // A reply of any kind other than file.data is rejected by Expect before anything is
            // read from it.
            var data = (await request(type, body(index), cancellationToken).ConfigureAwait(false)).Expect("file.data").Read<RemoteFileData>();
            if (data.Length > limit) return null;
            // Width and height are taken from the first chunk only; later chunks' values are
            // ignored.
            if (index == 0) { width = data.Width; height = data.Height; }
            content.Write(data.Data);
            // There is no chunk-count cap, so the loop ends only on a last chunk, an over-limit
            // length or an exception.
            if (data.Last) return (content.ToArray(), width, height);
        }
    }

    public static bool CanApplyInline(RemoteSessionUpdate update, long? appliedSequence)
    {
        // A missing entries, busy or queue field cannot be applied inline, and neither can an
        // update flagged as needing a read.
        if (update.ReadRequired || update.Entries is null || update.Busy is null || update.Queue is null) return false;
        // A page built on a base newer than what is held would leave a hole, so it is refused.
        if (update.BaseSequence is { } baseSequence && (appliedSequence is not { } applied || applied < baseSequence)) return false;

        // The page starts exactly after the applied sequence and is contiguous.
        var expected = (appliedSequence ?? -1) + 1;
        foreach (var entry in update.Entries)
        {
            // Entries already held are skipped, so overlap is allowed. With applied 5, entries 4,
            // 5, 6, 7 pass, because 4 and 5 are skipped and 6, 7 match; entries 6, 8 fail at 8.
            if (appliedSequence is { } appliedEntry && entry.Sequence <= appliedEntry) continue;
            if (entry.Sequence != expected++) return false;
        }
        return true;
    }

    /// <summary>Converges an older transcript to the current live snapshot by walking toward it. Page reads
    /// use the transfer path.</summary>
    public static async Task ReadCurrentAsync(
        RemoteUpload.Request request,
        Guid sessionId,
        Func<long?> newestHeld,
        Func<RemoteSessionUpdate, Task> apply,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            // BaseSequence is set to this value below, so the page must continue straight from
            // what is held.
            var after = newestHeld();
            var transferId = Guid.NewGuid();
            var page = await ReadTransferAsync<RemoteTranscript>(
                request,
                "transcript.read",
                new RemoteTranscriptRead(sessionId, null, 50, transferId) { AfterSequence = after, IncludeLive = true },
                transferId,
                cancellationToken).ConfigureAwait(false);
            var update = (page.Live ?? throw new RemoteErrorException("invalid", "The current transcript observation is missing."))
                with { Entries = page.Entries, BaseSequence = after };
            if (!CanApplyInline(update, after)) throw new RemoteErrorException("invalid", "The transcript page is not contiguous.");
            await apply(update).ConfigureAwait(false);
            // A null next sequence means the live end was reached and the loop is done.
            if (page.NextAfterSequence is null) return;
            // If apply did not move newestHeld forward, the same page would be requested forever,
            // so this is treated as an error.
            if (newestHeld() == after) throw new RemoteErrorException("invalid", "The current transcript page was not applied.");
        }
    }

    /// <summary>Reads a transfer page by page and deserializes the joined result.</summary>
    public static async Task<T> ReadTransferAsync<T>(RemoteUpload.Request request, string type, object body, Guid transferId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var complete = false;
        try
        {
            var data = (await request(type, body, cancellationToken).ConfigureAwait(false)).Expect("transfer.data").Read<RemoteTransferData>();
            // The first page's Length sizes the buffer; it is clamped at zero, and a checked cast
            // throws on a value above int.MaxValue.
            using var joined = new MemoryStream(checked((int)Math.Max(0L, data.Length)));
            while (true)
            {
                joined.Write(data.Data);
                if (data.Last) break;
                // Later pages are addressed by transfer id and the next index after the page just
                // read.
                data = (await request("transfer.read", new RemoteTransferRead(transferId, data.Index + 1), cancellationToken).ConfigureAwait(false)).Expect("transfer.data").Read<RemoteTransferData>();
            }
            // This is set before deserializing, so a bad or empty payload does not trigger a
            // cancel of a transfer that was fully read.
            complete = true;
            var value = JsonSerializer.Deserialize<T>(joined.ToArray(), RemoteJson.Options);
            return value ?? throw new RemoteErrorException("invalid", $"The {type} result is empty.");
        }
        finally
        {
            // An abandoned transfer is cancelled so the server can release it.
            if (!complete) await CancelAsync(request, transferId).ConfigureAwait(false);
        }
    }

    private static async Task CancelAsync(RemoteUpload.Request request, Guid transferId)
    {
        // CancellationToken.None lets the cancel go out even when the caller's token has already
        // fired; exception types other than these three still propagate.
        try { await request("transfer.cancel", new RemoteTransferCancel(transferId), CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) when (exception is RemoteUnavailableException or TimeoutException or RemoteErrorException) { /* Best effort. */ }
    }
}
