/*
 * Keeps a catalog of managed process sessions keyed by their snapshot id, publishing a revisioned
 * snapshot with every Added, Updated, Ended or Removed change. TrackAsync registers a session and
 * starts a background watcher for its exit. Live snapshots from the session's own feed are folded
 * in by Apply, while only ObserveExitAsync records the exit, drops the live session and evicts the
 * oldest ended entries. All entry state and the revision are guarded by one lock, and change
 * messages are sent only after that lock is released.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Agent;

public sealed class ProcessCatalog : IProcessCatalog
{
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, Entry> entries = [];
    /// <summary>
    /// Ids of exited entries in the order they exited; once more than endedCapacity are held, the
    /// oldest are evicted.
    /// </summary>
    private readonly Queue<Guid> ended = [];
    private readonly int endedCapacity;
    /// <summary>
    /// Incremented under the lock by each Change, so every published snapshot carries a new
    /// revision.
    /// </summary>
    private long revision;
    private readonly ChangeFeed<ProcessCatalogChanged> changes = new("Changed", nameof(ProcessCatalog), Log.Logger);

    public ProcessCatalog(int endedCapacity = 64)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(endedCapacity);
        this.endedCapacity = endedCapacity;
    }

    public Task<ProcessCatalogSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate) return Task.FromResult(Snapshot());
    }

    public async ValueTask<IChangeSubscription> SubscribeAsync(
        Func<ProcessCatalogChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) => await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The outer task completes once the process is tracked; the inner task completes when its exit
    /// has been recorded or its observation failed. A second call for an already tracked id
    /// disposes the new subscription and throws.
    /// </summary>
    public async Task<Task> TrackAsync(IManagedProcessSession process, HostScopeTarget scope, string executable)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        // Subscribing before taking the first snapshot means no later change is missed. Changes
        // delivered before the entry exists are dropped by Apply, and the re-read below makes up
        // for them.
        var subscription = await process.SubscribeAsync(OnChangedAsync).ConfigureAwait(false);
        ProcessCatalogChanged? added;
        var current = await process.GetSnapshotAsync().ConfigureAwait(false);
        lock (gate)
        {
            if (entries.ContainsKey(current.Id)) added = null;
            else
            {
                // Stores the writable roots as an immutable array on the catalog item.
                var policy = process.Policy with { WritableRoots = process.Policy.WritableRoots.ToImmutableArray() };
                entries.Add(current.Id, new Entry(process,
                    new ProcessCatalogItem(current, scope, Path.GetFileName(executable), policy, null, null),
                    process.Output, subscription));
                added = Change(BackgroundResourceChange.Added, current.Id);
            }
        }
        if (added is null)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException("This process is already tracked.");
        }
        changes.SendAsync(added);
        // Re-reads after the entry exists, so a change whose notification reached Apply before the
        // add is still recorded; Apply ignores it if nothing moved forward.
        current = await process.GetSnapshotAsync().ConfigureAwait(false);
        Apply(current);
        // The exit watcher starts without the caller's execution context, so ambient AsyncLocal
        // values do not flow into it. SuppressFlow is skipped when flow is already suppressed,
        // because it cannot be called again in that state.
        if (ExecutionContext.IsFlowSuppressed()) return ObserveExitAsync(process, current.Id);
        using (ExecutionContext.SuppressFlow()) return ObserveExitAsync(process, current.Id);
    }

    public Task<IProcessOutput?> GetOutputAsync(Guid processId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate) return Task.FromResult(entries.GetValueOrDefault(processId)?.Output);
    }

    public Task<IPseudoTerminal> GetTerminalAsync(Guid processId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            var entry = entries.GetValueOrDefault(processId)
                ?? throw new KeyNotFoundException("This process is not retained by the host.");
            if (entry.Item.Process.IoMode != ProcessIoMode.PseudoTerminal)
                throw new NotSupportedException("A redirected process has no terminal.");
            var process = entry.Process;
            if (process is null || entry.Item.Process.State == ProcessState.Exited)
                throw new InvalidOperationException("The terminal process has exited.");
            return Task.FromResult(process.Terminal ?? throw new NotSupportedException("This process has no terminal."));
        }
    }

    public async Task<BackgroundStopResult> StopAsync(Guid processId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IManagedProcessSession? process;
        lock (gate)
        {
            if (!entries.TryGetValue(processId, out var entry))
                return new BackgroundStopResult(BackgroundStopStatus.Unknown, "This process is not retained by the host.");
            // An entry with an exit no longer has a session, so it is reported as exited without
            // contacting it. While Exit is null, ObserveExitAsync has not cleared Process, which
            // the null-forgiving use below relies on.
            if (entry.Item.Exit is not null) return new BackgroundStopResult(BackgroundStopStatus.Exited, null);
            process = entry.Process;
        }
        try
        {
            await process!.RequestStopAsync(cancellationToken).ConfigureAwait(false);
            var current = await process.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            // Requested means the stop was sent but the process had not yet exited when it was
            // re-read.
            return new BackgroundStopResult(current.State == ProcessState.Exited ? BackgroundStopStatus.Exited : BackgroundStopStatus.Requested, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return new BackgroundStopResult(BackgroundStopStatus.Failed,
                "The host could not confirm the process stop request; ownership is retained.");
        }
    }

    private ValueTask OnChangedAsync(ProcessSnapshot snapshot, CancellationToken cancellationToken)
    {
        Apply(snapshot);
        return ValueTask.CompletedTask;
    }

    private void Apply(ProcessSnapshot snapshot)
    {
        // Exited snapshots are left to ObserveExitAsync, so the exit is recorded once, together
        // with its exit details.
        if (snapshot.State == ProcessState.Exited) return;
        ProcessCatalogChanged? message = null;
        lock (gate)
        {
            // An update is kept only for a retained entry that has not ended, only if the state
            // does not go backwards in enum order, and only if the snapshot differs from the
            // stored one. Otherwise no Updated change is sent.
            if (entries.TryGetValue(snapshot.Id, out var entry) && entry.Item.Exit is null
                && snapshot.State >= entry.Item.Process.State && snapshot != entry.Item.Process)
            {
                entry.Item = entry.Item with { Process = snapshot };
                message = Change(BackgroundResourceChange.Updated, snapshot.Id);
            }
        }
        if (message is not null) changes.SendAsync(message);
    }

    private async Task ObserveExitAsync(IManagedProcessSession process, Guid id)
    {
        IAsyncDisposable? subscription = null;
        try
        {
            try
            {
                var exit = await process.WaitForExitAsync().ConfigureAwait(false);
                var final = await process.GetSnapshotAsync().ConfigureAwait(false);
                List<ProcessCatalogChanged> messages = [];
                lock (gate)
                {
                    // The entry is still present: entries are removed only after their id is
                    // queued as ended, and that happens only here.
                    var entry = entries[id];
                    entry.Item = entry.Item with { Process = final, Exit = exit };
                    // Clearing the session marks the process as finished for GetTerminalAsync. The
                    // subscription is taken out here but disposed in the finally block, outside
                    // the lock.
                    entry.Process = null;
                    subscription = entry.Subscription;
                    entry.Subscription = null;
                    ended.Enqueue(id);
                    messages.Add(Change(BackgroundResourceChange.Ended, id));
                    // Evicts the oldest ended entries beyond the capacity. With the default of 64,
                    // the 65th exit removes the first ended process and adds a Removed change
                    // after its Ended change.
                    while (ended.Count > endedCapacity)
                    {
                        var removed = ended.Dequeue();
                        entries.Remove(removed);
                        messages.Add(Change(BackgroundResourceChange.Removed, removed));
                    }
                }
                foreach (var message in messages) changes.SendAsync(message);
            }
            catch (Exception)
            {
                ProcessCatalogChanged message;
                lock (gate)
                {
                    var entry = entries[id];
                    entry.Item = entry.Item with { Diagnostic = "Process exit observation failed; ownership is retained." };
                    message = Change(BackgroundResourceChange.Updated, id);
                }
                changes.SendAsync(message);
            }
        }
        finally { if (subscription is not null) await subscription.DisposeAsync().ConfigureAwait(false); }
    }
    /// <summary>
    /// Orders items by start time, then by id, so snapshots list processes in a stable order; must
    /// be called under the lock.
    /// </summary>
    private ProcessCatalogSnapshot Snapshot() => new(revision, entries.Values.Select(entry => entry.Item).OrderBy(item => item.Process.Started).ThenBy(item => item.Process.Id).ToImmutableArray());

    /// <summary>
    /// Must be called while holding the gate; each call bumps the revision and captures the full
    /// catalog at that revision.
    /// </summary>
    private ProcessCatalogChanged Change(BackgroundResourceChange kind, Guid id)
    {
        revision++;
        return new ProcessCatalogChanged(kind, id, Snapshot());
    }

    /// <summary>
    /// Mutable per-process record; every read or write of its settable members happens under the
    /// catalog's lock.
    /// </summary>
    private sealed class Entry(IManagedProcessSession process, ProcessCatalogItem item, IProcessOutput output, IAsyncDisposable subscription)
    {
        internal IManagedProcessSession? Process { get; set; } = process;
        internal ProcessCatalogItem Item { get; set; } = item;
        internal IProcessOutput Output { get; } = output;
        internal IAsyncDisposable? Subscription { get; set; } = subscription;
    }
}
