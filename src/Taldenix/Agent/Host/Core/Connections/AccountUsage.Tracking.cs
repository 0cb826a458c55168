/*
 * Keeps a per-connection cache of account quota and credit readings, fetched through the LLM
 * runtime and written back to the connection store. Every entry is keyed by connection id and tied
 * to one configuration version, so a configuration change drops the entry and starts a new fetch.
 * Refreshes for one connection share a single pending fetch loop, and each fetch re-checks under
 * the lock at several points that its entry is still the live one before it touches shared state.
 * Expiry timers, configuration callbacks and the start-up scan all start work through the tracked
 * background path, which disposal cancels and waits for.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM;
using Serilog;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Every read or write of entries, running, started, disposed and each Entry's mutable fields
/// happens under guard. Subscribers are signalled only after the lock is released.
/// </summary>
public sealed class AccountUsage :
    IAccountUsage, IChangeNotifier,
    Taldenix.Agent.Host.Inference.Contracts.IAccountUsageRefresh,
    IAsyncDisposable
{
    private readonly ILlmRuntime runtime;
    private readonly FileLlmConnectionSource connections;
    private readonly Lock guard = new();
    /// <summary>
    /// Holds one live Entry per connection id. When an Entry is replaced or removed, its Lifetime
    /// is cancelled so that its in-flight fetch drops its results.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds background tasks and pending fetch tasks, so DisposeAsync can await all work that is
    /// still running.
    /// </summary>
    private readonly HashSet<Task> running = [];
    private readonly ChangeSignal changes = new("AccountUsage");
    private readonly TimeProvider time;
    /// <summary>
    /// Lets only one caller create the configuration subscription at a time. DisposeAsync also
    /// waits on it so it does not read subscription while a subscribe call is still in progress.
    /// </summary>
    private readonly SemaphoreSlim subscriptionGate = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync. Background work started by Track and RefreshInBackground
    /// uses this token.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private IPluginRegistration? subscription;
    private bool started;
    private bool disposed;

    public AccountUsage(
        ILlmRuntime runtime,
        FileLlmConnectionSource connections,
        TimeProvider? timeProvider = null)
    {
        this.runtime = runtime;
        this.connections = connections;
        time = timeProvider ?? TimeProvider.System;
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>
    /// Can be called more than once: only the first call starts the scan. Calling it after disposal
    /// throws.
    /// </summary>
    public void Start()
    {
        lock (guard)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (started)
            {
                return;
            }
            started = true;
            // Subscribes before listing, so a configuration change made after the list is read
            // still reaches Invalidate and a refresh.
            Track(async () =>
            {
                await SubscribeAsync(stopping.Token).ConfigureAwait(false);
                var configured = await connections.ListAsync(stopping.Token).ConfigureAwait(false);
                foreach (var connection in configured)
                {
                    // Connections that have a TensorEngine are not refreshed here, and
                    // RefreshAsync also rejects them.
                    if (connection.TensorEngine is null)
                    {
                        RefreshInBackground(connection.Id);
                    }
                }
            });
        }
    }

    private void RefreshInBackground(string id, bool afterCurrent = false)
        => Track(() => RefreshAsync(id, afterCurrent, stopping.Token));

    /// <summary>
    /// Does nothing once the object is disposed. A failure during shutdown is swallowed, and any
    /// other failure is logged as a warning, so background work never surfaces an unobserved
    /// exception.
    /// </summary>
    private void Track(Func<Task> operation)
    {
        lock (guard)
        {
            if (disposed)
            {
                return;
            }
            var task = Task.Run(async () =>
            {
                try
                {
                    await operation().ConfigureAwait(false);
                }
                catch (Exception) when (stopping.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    Log.Warning(
                        "Account quota background read ended {Shape}",
                        ExceptionLogText.Shape(exception));
                }
            });
            // The task is added and removed under guard, so the array DisposeAsync copies holds
            // only tasks that were still tracked at that moment.
            running.Add(task);
            _ = task.ContinueWith(
                done =>
                {
                    lock (guard)
                    {
                        running.Remove(done);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// The ??= inside the gate creates the configuration subscription only once, even when Start,
    /// ReadAsync and RefreshAsync run at the same time.
    /// </summary>
    private async Task SubscribeAsync(CancellationToken cancellationToken)
    {
        await subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // For each changed connection id, drops the cached entry first and then starts a fresh
            // fetch. That fetch sees the new version and builds a new Entry for it.
            subscription ??= await connections.SubscribeConfigurationAsync(
                (changed, _) =>
                {
                    Invalidate(changed);
                    RefreshInBackground(changed);
                    return ValueTask.CompletedTask;
                },
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            subscriptionGate.Release();
        }
    }

    private async Task<StoredConnection?> ConnectionAsync(
        string id,
        CancellationToken cancellationToken)
    {
        await SubscribeAsync(cancellationToken).ConfigureAwait(false);
        var configured = await connections.ListAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if two stored connections share the id, and returns null when the
        // id is absent.
        return configured.SingleOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// Fetches nothing. It returns the cached view, creating an entry from the remembered snapshot
    /// if needed, or null when the connection no longer exists.
    /// </summary>
    public async Task<AccountUsageView?> ReadAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        var connection = await ConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        if (connection is null)
        {
            Invalidate(connectionId);
            return null;
        }
        Entry? previous;
        AccountUsageView view;
        lock (guard)
        {
            entries.TryGetValue(connectionId, out previous);
            var entry = EnsureEntryUnderLock(connection);
            // When EnsureEntryUnderLock kept the existing entry, there is nothing to cancel. Only
            // an entry that was replaced because of a version change gets cancelled below.
            if (ReferenceEquals(previous, entry))
            {
                previous = null;
            }
            // Applies time-based expiry before returning, so a reading past its validity is
            // reported as expired even if no timer has fired yet.
            entry.Observation.Expire(time.GetUtcNow());
            view = entry.Observation.Current;
        }
        // Cancels the replaced entry outside the lock, because CancelAsync runs the registered
        // callbacks.
        if (previous is not null)
        {
            await previous.Lifetime.CancelAsync().ConfigureAwait(false);
        }
        return view;
    }

    /// <summary>
    /// Joins the running fetch when one exists, and otherwise starts one. afterCurrent asks the
    /// running loop to do one more pass after its current pass. The await ends when the shared
    /// fetch task completes, even if that fetch did nothing.
    /// </summary>
    public async Task RefreshAsync(
        string connectionId,
        bool afterCurrent = false,
        CancellationToken cancellationToken = default)
    {
        var connection = await ConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        if (connection is null || connection.TensorEngine is not null)
        {
            Invalidate(connectionId);
            return;
        }

        TaskCompletionSource? start = null;
        Entry? previous = null;
        Entry entry;
        Task pending;
        lock (guard)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            entries.TryGetValue(connectionId, out previous);
            entry = EnsureEntryUnderLock(connection);
            if (ReferenceEquals(previous, entry))
            {
                previous = null;
            }
            // Example: two callers arrive while a fetch is running and one passes
            // afterCurrent=true. Both wait on the same task, and the loop runs once more because
            // Again was set.
            if (entry.Pending is { IsCompleted: false } current)
            {
                entry.Again |= afterCurrent;
                pending = entry.Pending;
            }
            else if (entry.Observation.Current.State == AccountUsageState.Unsupported)
            {
                // Once a connection is marked Unsupported, it is not queried again until a
                // configuration change creates a new Entry.
                return;
            }
            else
            {
                // Continuations run asynchronously, so TrySetResult in FetchAsync's finally block
                // does not run waiting callers inline while it still holds guard.
                start = new(TaskCreationOptions.RunContinuationsAsynchronously);
                entry.Pending = current = start.Task;
                pending = current;
                running.Add(pending);
            }
        }

        if (previous is not null)
        {
            await previous.Lifetime.CancelAsync().ConfigureAwait(false);
        }
        if (start is not null)
        {
            // FetchAsync is started without being awaited here. Callers wait on the completion
            // source task, which its finally block always completes.
            FetchAsync(connectionId, entry, start);
        }
        await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs passes until no further pass is requested. Each pass begins a versioned observation,
    /// fetches, saves and then publishes. If the entry stops being current at any checkpoint, the
    /// loop exits quietly.
    /// </summary>
    private async Task FetchAsync(string id, Entry entry, TaskCompletionSource completion)
    {
        try
        {
            while (true)
            {
                long version;
                lock (guard)
                {
                    if (!IsCurrent(id, entry))
                    {
                        return;
                    }
                    entry.Again = false;
                    // The version Begin returns goes with this pass, so Publish and Fail apply
                    // only to the attempt they belong to.
                    version = entry.Observation.Begin(time.GetUtcNow());
                }
                // Signals outside the lock that the observation has entered its in-progress state.
                changes.Send();
                Taldenix.Agent.Sdk.Inference.LlmAccountUsageSnapshot? snapshot = null;
                Exception? failure = null;
                var persisted = true;
                try
                {
                    var capabilities = await runtime
                        .GetCapabilitiesAsync(id, entry.Lifetime.Token)
                        .ConfigureAwait(false);
                    // Turns a capability the runtime reports as unsupported into the
                    // NotSupportedException path below, which records Unsupported and clears the
                    // stored reading.
                    if (capabilities.SupportsAccountUsage == Taldenix.Inference.Common.InferenceSupport.Unsupported)
                    {
                        throw new NotSupportedException();
                    }
                    var raw = await runtime
                        .GetAccountUsageAsync(id, entry.Lifetime.Token)
                        .ConfigureAwait(false);
                    var converted = InferenceMirror.ToSdk(raw)!;
                    snapshot = converted;
                    lock (guard)
                    {
                        if (!IsCurrent(id, entry))
                        {
                            return;
                        }
                        // The store receives whichever snapshot has the later RetrievedAt.
                        // Example: the cache holds a snapshot from 12:05 and this fetch returned
                        // one from 12:00, so the 12:05 one is saved. Publish still receives the
                        // fetched data.
                        var newer = entry.Observation.Current.Snapshot;
                        if (newer is not null && newer.RetrievedAt > converted.RetrievedAt)
                        {
                            snapshot = newer;
                        }
                    }
                    try
                    {
                        // A snapshot with no quotas and no credits is saved as null. A false
                        // result from the store ends the pass without publishing.
                        if (!await connections
                                .SaveAccountUsageAsync(
                                    id,
                                    entry.Version,
                                    snapshot.Quotas.Count > 0 || snapshot.Credits.Count > 0
                                        ? snapshot : null,
                                    entry.Lifetime.Token)
                                .ConfigureAwait(false))
                        {
                            return;
                        }
                    }
                    catch (ConnectionStorageException exception)
                    {
                        // A storage failure does not block publishing. The observation is marked
                        // with PersistenceFailed after Publish instead.
                        persisted = false;
                        Log.Warning(
                            "Account quota save ended for {ConnectionId}: {Shape}",
                            id,
                            ExceptionLogText.Shape(exception));
                    }
                    // Re-reads the configuration, because the connection could have changed while
                    // the save was running.
                    var configured = await connections
                        .ListAsync(entry.Lifetime.Token)
                        .ConfigureAwait(false);
                    var current = configured.SingleOrDefault(item => item.Id == id);
                    lock (guard)
                    {
                        // Publishes only if the stored connection still has the version this entry
                        // was built for. A connection that was deleted counts as changed.
                        if (!IsCurrent(id, entry) || current?.Version != entry.Version)
                        {
                            return;
                        }
                        entry.Observation.Publish(version, converted);
                        entry.Observation.Expire(time.GetUtcNow());
                        if (!persisted)
                        {
                            entry.Observation.PersistenceFailed(version);
                        }
                        // Sets a new timer based on the expiry of the data that was just
                        // published.
                        ScheduleExpiryUnderLock(id, entry);
                    }
                    snapshot = null;
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
                if (failure is not null)
                {
                    var message = failure.Message;
                    bool failureStillCurrent;
                    lock (guard)
                    {
                        // Records the failure only while the entry is still current, and only when
                        // Fail reports that it applies to this pass's version. Later steps check
                        // this flag.
                        failureStillCurrent =
                            IsCurrent(id, entry) &&
                            entry.Observation.Fail(
                                version,
                                failure is NotSupportedException,
                                message);
                    }
                    // When account usage is unsupported, the stored reading is cleared so a stale
                    // value is not restored later.
                    if (failureStillCurrent && failure is NotSupportedException)
                    {
                        try
                        {
                            await connections
                                .SaveAccountUsageAsync(
                                    id,
                                    entry.Version,
                                    null,
                                    entry.Lifetime.Token)
                                .ConfigureAwait(false);
                        }
                        catch (ConnectionStorageException exception)
                        {
                            Log.Warning(
                                "Unsupported account quota clear ended for {ConnectionId}: {Shape}",
                                id,
                                ExceptionLogText.Shape(exception));
                        }
                    }
                    // Unsupported results and the provider code account_usage_not_observed are
                    // expected, so only other failures are logged.
                    if (failureStillCurrent && failure is not (
                        NotSupportedException or
                        LlmProviderException {
                            ProviderCode: "account_usage_not_observed"
                        }))
                    {
                        Log.Warning(
                            "Account quota refresh ended for {ConnectionId} {ProviderCode}: {Shape}",
                            id,
                            (failure as LlmProviderException)?.ProviderCode,
                            ExceptionLogText.Shape(failure));
                    }
                }
                changes.Send();
                bool again;
                lock (guard)
                {
                    // Again may have been set by a caller or by an expiry timer while this pass
                    // was running, and that triggers another pass. Pending is cleared only if it
                    // still points to this loop's task.
                    again = IsCurrent(id, entry) && entry.Again;
                    if (!again && ReferenceEquals(entry.Pending, completion.Task))
                    {
                        entry.Pending = null;
                    }
                }
                if (!again)
                {
                    return;
                }
            }
        }
        finally
        {
            // Always completes the shared task, even on an early return or an exception, so no
            // RefreshAsync caller is left waiting.
            completion.TrySetResult();
            lock (guard)
            {
                running.Remove(completion.Task);
            }
        }
    }

    /// <summary>
    /// Returns the views sorted by ordinal connection id, after applying expiry as of a single
    /// clock reading taken under the lock.
    /// </summary>
    internal IReadOnlyList<AccountUsageView> Capture()
    {
        lock (guard)
        {
            var now = time.GetUtcNow();
            List<AccountUsageView> snapshot = [];
            snapshot.AddRange(entries.Values.Select(entry =>
            {
                entry.Observation.Expire(now);
                return entry.Observation.Current;
            }).OrderBy(view => view.ConnectionId, StringComparer.Ordinal));
            return snapshot.AsReadOnly();
        }
    }

    /// <summary>
    /// Accepts views only while no entry exists, then builds entries from them. Only views in the
    /// Ready state get expiry timers.
    /// </summary>
    internal void Restore(IEnumerable<AccountUsageView> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        lock (guard)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (entries.Count > 0)
            {
                throw new InvalidOperationException(
                    "Account usage is restored before its first request.");
            }
            foreach (var view in observations)
            {
                var entry = new Entry(view.ConnectionId, view.DisplayName, view.ConfigurationVersion);
                entry.Observation.Adopt(view);
                entries[view.ConnectionId] = entry;
                if (entry.Observation.Current.State == AccountUsageState.Ready)
                {
                    ScheduleExpiryUnderLock(view.ConnectionId, entry);
                }
            }
        }
        changes.Send();
    }

    /// <summary>
    /// Reuses the existing entry only when its version matches the stored connection. Otherwise it
    /// builds a new entry seeded from the remembered snapshot and disposes the old entry's timer.
    /// The caller cancels the old entry's Lifetime outside the lock.
    /// </summary>
    private Entry EnsureEntryUnderLock(StoredConnection connection)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (entries.TryGetValue(connection.Id, out var current) &&
            current.Version == connection.Version)
        {
            return current;
        }

        current?.Expiry?.Dispose();
        current = new Entry(connection.Id, connection.DisplayName, connection.Version);
        if (connection.RememberedAccountUsage is { } remembered)
        {
            current.Observation.RestoreSnapshot(remembered);
        }
        entries[connection.Id] = current;
        return current;
    }

    /// <summary>
    /// An entry counts as current only if the object is not disposed, the entry's lifetime is not
    /// cancelled, and the dictionary still maps the id to this same instance.
    /// </summary>
    private bool IsCurrent(string id, Entry entry)
        => !disposed &&
           !entry.Lifetime.IsCancellationRequested &&
           entries.TryGetValue(id, out var current) &&
           ReferenceEquals(current, entry);

    /// <summary>
    /// Replaces any existing timer. If NextExpiry returns nothing, no timer is set.
    /// </summary>
    private void ScheduleExpiryUnderLock(string id, Entry entry)
    {
        entry.Expiry?.Dispose();
        entry.Expiry = null;
        var now = time.GetUtcNow();
        if (entry.Observation.NextExpiry(now) is not { } expiry)
        {
            return;
        }
        var remaining = expiry - now;
        // The delay is clamped to between zero and 49 days, because timer due times are limited to
        // about 49.7 days. Example: 60 days remaining gives a 49-day timer, and Expire then sets
        // another timer for the last 11 days. A time already in the past gives zero, which fires
        // right away.
        entry.Expiry = time.CreateTimer(
            _ => Expire(id, entry, expiry),
            null,
            remaining > TimeSpan.FromDays(49) ? TimeSpan.FromDays(49) :
                remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero,
            Timeout.InfiniteTimeSpan);
    }

    private void Expire(string id, Entry entry, DateTimeOffset expiry)
    {
        bool changed;
        lock (guard)
        {
            if (!IsCurrent(id, entry))
            {
                return;
            }
            var now = time.GetUtcNow();
            // A timer that was clamped to 49 days fires before the real expiry. Expire then sets a
            // new timer instead of expiring the observation.
            if (now < expiry)
            {
                ScheduleExpiryUnderLock(id, entry);
                return;
            }
            changed = entry.Observation.Expire(now);
        }
        if (changed)
        {
            changes.Send();
        }
        // Requests a refresh after any running pass, so data that has expired gets replaced even
        // when a fetch was already in progress.
        RefreshInBackground(id, true);
    }

    /// <summary>
    /// Drops the entry and stops its timer. Cancelling its lifetime makes any in-flight fetch for
    /// that entry drop its results.
    /// </summary>
    private void Invalidate(string id)
    {
        Entry? removed;
        lock (guard)
        {
            if (!entries.Remove(id, out removed))
            {
                return;
            }
            removed.Expiry?.Dispose();
        }
        // The cancellation is started without being awaited, so the change signal is sent right
        // away.
        _ = removed.Lifetime.CancelAsync();
        changes.Send();
    }

    /// <summary>
    /// Sets disposed under the lock first, so no new work is tracked and no entry is accepted. It
    /// then cancels all work, unsubscribes and waits for the tasks it copied.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task[] pending;
        Entry[] owned;
        lock (guard)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            owned = entries.Values.ToArray();
            foreach (var entry in owned)
            {
                entry.Expiry?.Dispose();
            }
            pending = running.ToArray();
        }
        await stopping.CancelAsync().ConfigureAwait(false);
        foreach (var entry in owned)
        {
            await entry.Lifetime.CancelAsync().ConfigureAwait(false);
        }
        // Waiting on the gate and releasing it at once ensures that any subscribe call in progress
        // has finished before subscription is read.
        await subscriptionGate.WaitAsync().ConfigureAwait(false);
        subscriptionGate.Release();
        if (subscription is not null)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }
        await Task.WhenAll(pending).ConfigureAwait(false);
        stopping.Dispose();
    }

    /// <summary>
    /// Holds the state for one connection at one configuration version. Lifetime cancels that
    /// version's fetches, Pending is the shared fetch task, and Expiry is its timer.
    /// </summary>
    private sealed class Entry(string id, string name, string version)
    {
        internal string Version { get; } = version;
        internal AccountUsageObservation Observation { get; } = new(id, name, version);
        internal CancellationTokenSource Lifetime { get; } = new();
        internal Task? Pending { get; set; }
        /// <summary>
        /// Set by RefreshAsync when a caller asks for another pass. FetchAsync clears it at the
        /// start of each pass.
        /// </summary>
        internal bool Again { get; set; }
        internal ITimer? Expiry { get; set; }
    }
}
