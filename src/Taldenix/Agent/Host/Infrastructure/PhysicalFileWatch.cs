/*
 * Wraps a FileSystemWatcher over one path and fans its events out to subscriber callbacks. The
 * constructor hooks each platform event to Raise, which bumps the revision under the gate while
 * the state is Watching and then starts DeliverAsync without awaiting it. DeliverAsync runs
 * deliveries one at a time through a one-slot semaphore, rechecks the scope, takes a snapshot and
 * calls every subscriber in turn. Stop, reached from CloseScope or DisposeAsync, detaches the
 * watcher under the gate so later events are ignored, and DisposeAsync also reports the watch to
 * its owner through the removed callback.
 */
using System.Collections.Generic;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// A watch opened through a <see cref="PhysicalFileScope"/> on one resolved path. Each platform
/// event advances the revision; before it is delivered the path is checked against the scope
/// again, and a path that left it turns the watch <see cref="FileWatchState.Unavailable"/>. An
/// overflowed event buffer is delivered as <see cref="FileChangeKind.RescanRequired"/>.
/// </summary>
internal sealed class PhysicalFileWatch : IFileWatch
{
    /// <summary>
    /// Guards state, revision, rescan, diagnostic, watcher and the subscriber list; snapshots take
    /// it too, so a snapshot never mixes values from two updates.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Fresh for every watch and carried in every snapshot, so two watches on the same path stay
    /// distinguishable.
    /// </summary>
    private readonly Guid id = Guid.NewGuid();
    private readonly string path;
    private readonly Func<FileScopeSnapshot> current;
    private readonly Func<CancellationToken, Task> recheck;
    private readonly Serilog.ILogger logger;
    private readonly Action<PhysicalFileWatch> removed;
    /// <summary>
    /// Callbacks in subscription order; delivery copies the list under the gate, so subscribing or
    /// unsubscribing during a delivery does not disturb the loop over subscribers.
    /// </summary>
    private readonly List<Func<FileWatchChanged, CancellationToken, ValueTask>> subscribers = [];
    /// <summary>
    /// One slot, so deliveries run one at a time and a slow subscriber holds back every later
    /// event.
    /// </summary>
    private readonly SemaphoreSlim delivery = new(1, 1);
    private FileSystemWatcher? watcher;
    /// <summary>
    /// Bumped by every accepted event and by Stop, so comparing two snapshots shows that something
    /// happened even when the state did not change.
    /// </summary>
    private long revision;
    private FileWatchState state = FileWatchState.Watching;
    /// <summary>
    /// Only ever set to true in this class, so once a watcher error occurs every later snapshot
    /// reports that a rescan is needed.
    /// </summary>
    private bool rescan;
    private string? diagnostic;

    public PhysicalFileWatch(string path, FileWatchRequest request, Func<FileScopeSnapshot> current,
        Func<CancellationToken, Task> recheck, Serilog.ILogger logger, Action<PhysicalFileWatch> removed)
    {
        this.path = path;
        this.current = current;
        this.recheck = recheck;
        this.logger = logger;
        this.removed = removed;
        try
        {
            // A file watch observes its parent directory with the file name as the filter; for
            // example /a/b.txt watches /a with filter b.txt.
            watcher = request.Kind == FileWatchKind.File
                ? new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path))
                : new FileSystemWatcher(path) { IncludeSubdirectories = request.IncludeSubdirectories };
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                | NotifyFilters.Size | NotifyFilters.Attributes;
            watcher.Changed += (_, change) => Raise(FileChangeKind.Changed, change.FullPath, null);
            watcher.Created += (_, change) => Raise(FileChangeKind.Created, change.FullPath, null);
            watcher.Deleted += (_, change) => Raise(FileChangeKind.Deleted, change.FullPath, null);
            watcher.Renamed += (_, change) => Raise(FileChangeKind.Renamed, change.FullPath, change.OldFullPath);
            // rescan is set before Raise, so the snapshot delivered with RescanRequired already
            // carries it.
            watcher.Error += (_, error) =>
            {
                lock (gate) rescan = true;
                Raise(FileChangeKind.RescanRequired, null, null);
            };
            // Raising starts only after every handler is attached, so no event arrives before its
            // handler exists.
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception error) when (error is ArgumentException or IOException or PlatformNotSupportedException)
        {
            // A watcher that failed while being built or started is dropped; the watch then exists
            // in the Unavailable state with the error message as its diagnostic, and Raise never
            // delivers for it.
            watcher?.Dispose();
            watcher = null;
            state = FileWatchState.Unavailable;
            diagnostic = error.Message;
        }
    }

    public Task<FileWatchSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Snapshot());
    }

    public ValueTask<IPluginRegistration> SubscribeAsync(Func<FileWatchChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            // The disposed check and the add share the lock with Stop, so no callback is added
            // once disposal has happened; a ScopeClosed or Unavailable watch still accepts
            // subscribers.
            ObjectDisposedException.ThrowIf(state == FileWatchState.Disposed, this);
            subscribers.Add(callback);
        }
        // The registration removes this callback instance; subscribing the same delegate twice
        // adds two entries, and each disposal removes one.
        return ValueTask.FromResult<IPluginRegistration>(new Subscription(this, callback));
    }

    /// <summary>The owning scope closed: the watch stops and says so, but stays readable until disposed.</summary>
    internal void CloseScope() => Stop(FileWatchState.ScopeClosed);

    public ValueTask DisposeAsync()
    {
        // Stop runs before the owner is told, so the watcher is already detached; removed is
        // called even when the watch was already disposed.
        Stop(FileWatchState.Disposed);
        removed(this);
        return ValueTask.CompletedTask;
    }

    private void Stop(FileWatchState final)
    {
        FileSystemWatcher? closing;
        lock (gate)
        {
            // Disposed is final: a second Stop neither changes the state nor bumps the revision,
            // while CloseScope followed by DisposeAsync goes ScopeClosed then Disposed and bumps
            // twice.
            if (state is FileWatchState.Disposed) return;
            state = final;
            revision++;
            closing = watcher;
            watcher = null;
        }
        // The watcher is disposed outside the lock; an event handler running meanwhile finds a
        // non-Watching state in Raise and returns.
        closing?.Dispose();
    }

    private FileWatchSnapshot Snapshot()
    {
        lock (gate) return new FileWatchSnapshot(id, revision, path, state, rescan, diagnostic);
    }

    private void Raise(FileChangeKind kind, string? changed, string? old)
    {
        lock (gate)
        {
            // Events after Stop, or after a failed recheck turned the watch Unavailable, are
            // dropped without touching the revision.
            if (state != FileWatchState.Watching) return;
            revision++;
        }
        // Delivery is started and not awaited, so the platform's event callback returns at once.
        _ = DeliverAsync(kind, changed, old);
    }

    private async Task DeliverAsync(FileChangeKind kind, string? changed, string? old)
    {
        // The wait takes no token, so a queued delivery always runs; the finally below frees the
        // slot however the body ends.
        await delivery.WaitAsync().ConfigureAwait(false);
        try
        {
            // The scope is rechecked before each delivery; on one of the listed failures the watch
            // turns Unavailable, but the event in hand is still delivered and carries the new
            // state.
            try
            {
                _ = current();
                await recheck(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error) when (error is UnauthorizedAccessException or ObjectDisposedException
                or IOException or ArgumentException)
            {
                lock (gate)
                {
                    // Only Watching becomes Unavailable, so a close or dispose that came first
                    // keeps its state and the first failure's message is not overwritten.
                    if (state == FileWatchState.Watching)
                    {
                        state = FileWatchState.Unavailable;
                        diagnostic = error.Message;
                    }
                }
            }
            Func<FileWatchChanged, CancellationToken, ValueTask>[] targets;
            lock (gate) targets = [.. subscribers];
            // The snapshot is taken after the recheck, so subscribers see any Unavailable change
            // it caused; every subscriber receives the same change object.
            var change = new FileWatchChanged(Snapshot(), kind, changed, old);
            foreach (var target in targets)
            {
                try
                {
                    await target(change, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // A failing subscriber is logged and skipped; the subscribers after it still
                    // receive the change.
                    logger.Warning(error, "A file watch subscriber failed for {Path}", path);
                }
            }
        }
        finally
        {
            delivery.Release();
        }
    }

    private sealed class Subscription(PhysicalFileWatch owner, Func<FileWatchChanged, CancellationToken, ValueTask> callback)
        : IPluginRegistration
    {
        public ValueTask DisposeAsync()
        {
            // Removal takes the owner's gate; it also works after the watch is disposed, and a
            // second removal finds nothing to remove.
            lock (owner.gate) owner.subscribers.Remove(callback);
            return ValueTask.CompletedTask;
        }
    }
}
