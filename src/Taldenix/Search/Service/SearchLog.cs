using System.Threading.Channels;
using Taldenix.Search.Contracts;

namespace Taldenix.Search.Service;

/// <summary>The service's own informational log. Nothing reaches developer output through the LocalService
/// runtime when it runs as a separate process, so the entries are held here and read back through
/// GetLogAsync.</summary>
internal sealed class SearchLog : IAsyncDisposable
{
    internal const int Capacity = 1024;
    private readonly Channel<SearchLogEntry> lines;
    /// <summary>
    /// One slot with DropOldest coalesces signals: many writes before the notifier wakes cause a
    /// single notify, and TryWrite never blocks the writer.
    /// </summary>
    private readonly Channel<bool> written = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private Task? notifying;

    public SearchLog() => lines = Channel.CreateBounded<SearchLogEntry>(new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.DropOldest });

    internal void Debug(string message) => Write(SearchLogLevel.Debug, message, null);

    internal void Warning(string message) => Write(SearchLogLevel.Warning, message, null);

    internal void Error(string message, Exception? error = null) => Write(SearchLogLevel.Error, message, error);

    /// <summary>Starts the task that calls notify once for a batch of entries. It runs apart from the caller,
    /// so it may call back into the client.</summary>
    internal void Attach(Func<Task> notify)
    {
        // Only the first Attach starts a notifier; later callbacks are ignored.
        if (notifying is null)
        {
            notifying = Task.Run(() => NotifyAsync(notify));
        }
    }

    internal SearchLogEntry[] Take()
    {
        var entries = new List<SearchLogEntry>();
        // Caps one batch at Capacity; entries written meanwhile stay for the next Take.
        while (entries.Count < Capacity && lines.Reader.TryRead(out var entry))
        {
            entries.Add(entry);
        }

        return entries.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // Completing both channels ends the ReadAllAsync loop, so awaiting the notifier below
        // returns.
        lines.Writer.TryComplete();
        written.Writer.TryComplete();
        var task = notifying;
        if (task is not null)
        {
            await task.ConfigureAwait(false);
        }
    }

    /// <summary>An error's whole chain is worth having when no stack trace can come back to the client.</summary>
    private void Write(SearchLogLevel level, string message, Exception? error)
    {
        // With DropOldest a bounded write still succeeds when full, discarding the oldest entry,
        // so the buffer keeps the newest 1024.
        if (lines.Writer.TryWrite(new SearchLogEntry(level, error is null ? message : message + " (" + TypeChain(error) + ")")))
        {
            written.Writer.TryWrite(true);
        }
    }

    private static string TypeChain(Exception error)
    {
        var names = new List<string>();
        for (var current = error; current is not null; current = current.InnerException)
        {
            // Example: an IOException wrapping a SocketException gives "System.IO.IOException <-
            // System.Net.Sockets.SocketException".
            names.Add(current.GetType().FullName ?? current.GetType().Name);
        }

        return string.Join(" <- ", names);
    }

    private async Task NotifyAsync(Func<Task> notify)
    {
        // Entries written before Attach raised a signal nobody waited on; re-raising here makes
        // the first notify cover them.
        if (lines.Reader.Count > 0)
        {
            written.Writer.TryWrite(true);
        }

        await foreach (var _ in written.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // A failing client callback must not end the loop, or later entries would never be
            // signalled.
            try { await notify().ConfigureAwait(false); } catch (Exception) { }
        }
    }
}
