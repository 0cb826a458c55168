/*
 * Opens a file watch and subscribes to it. It also checks that the watch really started, then
 * turns bursts of change notifications into single calls to a callback. The subscription handler
 * only flags the one-slot channel, and a background loop started in the constructor waits,
 * debounces and runs the callback. Disposal stops that loop and releases the subscription and
 * watch.
 */
using Taldenix.Agent.Sdk;
using System.Threading.Channels;

namespace Taldenix.Agent.Plugins.Shared;

internal sealed class PathWatch : IAsyncDisposable
{
    private readonly IFileWatch watch;
    private readonly Task consumer;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// With capacity one, TryWrite fails while a signal is pending, so extra notifications are
    /// dropped instead of queued.
    /// </summary>
    private readonly Channel<bool> changes
        = Channel.CreateBounded<bool>(1);
    private IPluginRegistration? subscription;

    private PathWatch(
        IFileWatch watch,
        Func<CancellationToken, Task> changed)
    {
        this.watch = watch;
        consumer = ConsumeAsync(changed);
    }

    /// <summary>
    /// If subscribing or the snapshot fails, or the watch is not in the Watching state, the partly
    /// built instance is disposed before the exception propagates.
    /// </summary>
    public static async Task<PathWatch> CreateAsync(
        IFileScope scope,
        FileWatchRequest request,
        Func<CancellationToken, Task> changed,
        CancellationToken cancellationToken)
    {
        IFileWatch watch = await scope.WatchAsync(
            request, cancellationToken)
            .ConfigureAwait(false);
        PathWatch owned = new(watch, changed);
        try
        {
            owned.subscription = await owned.watch.SubscribeAsync(
                (_, _) =>
                {
                    owned.changes.Writer.TryWrite(true);
                    return ValueTask.CompletedTask;
                }, cancellationToken).ConfigureAwait(false);
            FileWatchSnapshot snapshot = await owned.watch
                .GetSnapshotAsync(cancellationToken)
                .ConfigureAwait(false);
            if (snapshot.State != FileWatchState.Watching)
            {
                throw new IOException(
                    snapshot.Diagnostic
                    ?? "Automatic refresh is unavailable.");
            }
            return owned;
        }
        catch
        {
            await owned.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task ConsumeAsync(
        Func<CancellationToken, Task> changed)
    {
        try
        {
            // WaitToReadAsync does not take the item, so the slot stays full through the delay and
            // later notifications are dropped.
            while (await changes.Reader.WaitToReadAsync(stop.Token)
                .ConfigureAwait(false))
            {
                await Task.Delay(150, stop.Token).ConfigureAwait(false);
                // Empties the slot after the 150 ms delay. Five events within that window
                // therefore cause one callback, and an event during the callback starts one more
                // round.
                while (changes.Reader.TryRead(out _)) { }
                await changed(stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
            when (stop.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first so the loop stops before the subscription and watch it depends on go away.
        await stop.CancelAsync().ConfigureAwait(false);
        if (subscription is not null)
        {
            await subscription.DisposeAsync()
                .ConfigureAwait(false);
        }
        await watch.DisposeAsync().ConfigureAwait(false);
        // Awaiting the loop rethrows any callback exception, and the finally still releases the
        // token source.
        try { await consumer.ConfigureAwait(false); }
        finally { stop.Dispose(); }
    }
}
