namespace Taldenix.Agent.Plugins.BuildTool;

using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

/// <summary>Cancellation outcome and settled state after a wait limit.</summary>
internal sealed record BuildCancelResult(bool CancellationRequested, string TerminalState, bool Settled);

/// <summary>Shared run lifecycle state. There is no per-issue run limit.</summary>
internal sealed class BuildRunCoordinator : IAsyncDisposable
{
    private static readonly Action<ILogger, Guid, string, string, Exception?> Unsettled =
        LoggerMessage.Define<Guid, string, string>(
            LogLevel.Warning,
            new EventId(1, "BuildRunUnsettled"),
            "Build run {RunId} ({Target}) in {Workspace} did not settle before the plugin stopped.");
    private static readonly Action<ILogger, Guid, string, Exception?> RunFailed =
        LoggerMessage.Define<Guid, string>(
            LogLevel.Error,
            new EventId(3, "BuildRunFailed"),
            "Build run {RunId} ended with an unexpected error: {Error}.");

    /// <summary>Grace given to finishing runs during shutdown.</summary>
    public static readonly TimeSpan DrainLimit = TimeSpan.FromSeconds(15);

    private readonly object gate = new();
    private readonly CancellationTokenSource stop;
    private readonly SemaphoreSlim opening = new(1, 1);
    private readonly Dictionary<ConversationOwner, BuildRun> owners = [];
    private readonly Dictionary<string, BuildRun> workspaces = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, BuildRun> active = [];
    private readonly Dictionary<Guid, BuildRun> latestBySession = [];
    private readonly Dictionary<ConversationOwner, BuildRun> latestByOwner = [];
    private readonly Dictionary<ConversationOwner, BuildRunStore> stores = [];
    private IDataStore dataStore;
    private ILogger? logger;
    private long sequence;
    private bool closing;

    public BuildRunCoordinator(IDataStore dataStore, CancellationToken lifetime, ILogger? logger = null)
    {
        this.dataStore = dataStore;
        this.logger = logger;
        stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    }

    /// <summary>
    /// Raised after run state changes from a run's own I/O task (teardown or shutdown). The host
    /// re-renders on demand; the plugin must not redraw on its behalf.
    /// </summary>
    public event Action Changed;

    /// <summary>Token cancelled only while the plugin is shutting down.</summary>
    public CancellationToken StopToken => stop.Token;

    /// <summary>Currently executing runs for the session, newest admitted first.</summary>
    public IReadOnlyList<BuildRunSnapshot> Running(Guid sessionId)
    {
        BuildRun[] current;
        lock (gate) current = [.. active.Values.Where(run => run.SessionId == sessionId)];
        List<BuildRunSnapshot> result = [];
        result.AddRange(current.Where(run => run.IsRunning).Select(run => run.Snapshot)
            .OrderByDescending(snapshot => snapshot.AdmissionSequence));
        return result.AsReadOnly();
    }

    /// <summary>Most recently admitted run in the session, running or finished.</summary>
    public BuildRunSnapshot Latest(Guid sessionId)
    {
        BuildRun run;
        lock (gate) latestBySession.TryGetValue(sessionId, out run);
        return run?.Snapshot;
    }

    /// <summary>Run with the identifier when it belongs to the conversation owner.</summary>
    public BuildRun Find(ConversationOwner owner, Guid runId)
    {
        lock (gate)
        {
            if (!active.TryGetValue(runId, out BuildRun found))
                found = latestByOwner.TryGetValue(owner, out BuildRun latest) && latest.Id == runId ? latest : null;

            return found?.Owner == owner ? found : null;
        }
    }

    /// <summary>Most recent run for the conversation owner, running or finished.</summary>
    public BuildRun LatestFor(ConversationOwner owner)
    {
        lock (gate) return latestByOwner.GetValueOrDefault(owner);
    }

    /// <summary>Whether the run remains in the active map.</summary>
    public bool IsHeld(Guid runId) { lock (gate) return active.ContainsKey(runId); }

    /// <summary>
    /// Attempts to reserve owner and workspace residency admission; returns false with the blocking
    /// snapshot when owner/workspace residency is already occupied. Admission ordering is registered
    /// afterwards by Accept.
    /// </summary>
    public bool TryReserve(BuildRun run, out BuildRunSnapshot busy)
    {
        ArgumentNullException.ThrowIfNull(run);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closing, this);
            // The owner check runs first so that a blocked caller gets the owner's own run as the
            // busy snapshot. A workspace conflict from another owner reports null instead.
            if (owners.TryGetValue(run.Owner, out BuildRun current)) { busy = current.Snapshot; return false; }

            if (workspaces.ContainsKey(run.Workspace)) { busy = null; return false; }

            // All three maps are filled under one lock, so a run is either fully reserved or not
            // at all. Release removes it from the same three maps.
            owners.Add(run.Owner, run); workspaces.Add(run.Workspace, run); active.Add(run.Id, run);
            busy = null; return true;
        }
    }

    /// <summary>Registers admission ordering before work begins.</summary>
    public void Accept(BuildRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // The sequence only increases, so a later Accept always sorts ahead in Running. For
        // example, runs accepted as 4 and then 5 are listed 5 first, then 4.
        lock (gate) { run.AdmissionSequence = ++sequence; latestByOwner[run.Owner] = run; }
        Publish();
    }

    /// <summary>Starts the workflow coroutine without coupling shutdown to the run.</summary>
    public void Start(BuildRun run, Func<BuildRun, Task> body)
    {
        ArgumentNullException.ThrowIfNull(run); ArgumentNullException.ThrowIfNull(body);
        // The task is started with no cancellation token, so shutdown never skips the body.
        // Stopping is left to the run itself through StopToken.
        _ = Task.Run(async () =>
        {
            try { await body(run).ConfigureAwait(false); }
            catch (Exception ex)
            {
                if (logger is not null)
                    using (run.LogScope(logger)) RunFailed(logger, run.Id, ex.Message, ex);

                run.Complete("failed", $"The run ended with an unexpected error: {ex.Message}", true);
                // Passing settled as true releases the owner and workspace so that a new run can
                // be admitted after a failure.
                Finish(run, true);
            }
        }, CancellationToken.None);
    }

    /// <summary>Updates latest run and optionally frees owner and workspace residency reservation.</summary>
    public void Finish(BuildRun run, bool settled)
    {
        ArgumentNullException.ThrowIfNull(run);
        // latestBySession is set only when a run finishes, so Latest reports a finished or
        // settling run rather than a newly accepted one.
        lock (gate) latestBySession[run.SessionId] = run;
        if (settled) Release(run);
        else Publish();
    }

    /// <summary>Notifies observers that the run changed without affecting residency.</summary>
    public void Publish(BuildRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        Publish();
    }

    /// <summary>Removes the run from residency maps and disposes its process exactly once.</summary>
    public void Release(BuildRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        lock (gate)
        {
            // A slot is removed only if it still holds this run. This keeps a second Release, or a
            // stale run, from freeing a slot that a newer run holds.
            if (owners.GetValueOrDefault(run.Owner) == run) owners.Remove(run.Owner);

            if (workspaces.GetValueOrDefault(run.Workspace) == run) workspaces.Remove(run.Workspace);

            active.Remove(run.Id);
        }
        run.Released(); Publish();
    }

    /// <summary>
    /// Requests cancellation of a run, waits for process deactivation, and reports whether the stop
    /// request actually recorded something first.
    /// </summary>
    public async Task<BuildCancelResult> CancelAsync(BuildRun run, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);

        // RequestStop reports whether this call recorded the stop first. Observers are notified
        // only then, so repeated cancels do not republish.
        bool requested = run.RequestStop("cancelled by request");
        if (requested) Publish();
        try { await run.Ended.WaitAsync(DrainLimit, cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { } // deactivation never arrived; report what is known so far
        BuildRunSnapshot snapshot = run.Snapshot;
        // Settled is reported only when the run has ended and also settled within the wait. After
        // a timeout it is false, and State shows whatever the run reached.
        return new BuildCancelResult(requested, snapshot.State, run.Ended.IsCompleted && run.Settled);
    }

    /// <summary>
    /// Bounded wait that returns whatever snapshot state exists at the cutoff. Timing out is not an
    /// error for the caller; the run keeps going and the result says exactly where it stood.
    /// </summary>
    public static async Task<BuildRunSnapshot> WaitAsync(BuildRun run, TimeSpan wait, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A zero or negative wait skips waiting and returns the current snapshot at once.
        if (wait > TimeSpan.Zero)
            try { await run.Ended.WaitAsync(wait, cancellationToken).ConfigureAwait(false); }
            catch (TimeoutException) { } // the run continues; the snapshot says how far it has got

        return run.Snapshot;
    }

    /// <summary>Opens or reuses the data store directory used by a conversation owner's builds.</summary>
    public async Task<BuildRunStore> StoreAsync(ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        // This fast path avoids the semaphore once a store exists. The check is repeated under the
        // semaphore because another caller may have opened it while this one waited.
        lock (gate) if (stores.TryGetValue(owner, out BuildRunStore ready)) return ready;

        // The semaphore, not the lock, serializes opening, since a lock cannot be held across the
        // await. Only one store open runs at a time, across all owners.
        await opening.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (gate) if (stores.TryGetValue(owner, out BuildRunStore opened)) return opened;

            BuildRunStore created = await BuildRunStore.OpenAsync(
                dataStore, owner, cancellationToken).ConfigureAwait(false);

            lock (gate) stores[owner] = created;
            return created;
        }
        finally
        {
            opening.Release();
        }
    }

    private void Publish()
    {
        // A handler that throws one of these exceptions must not break the run task or shutdown
        // that raised the change. Any other exception still propagates.
        try { Changed?.Invoke(); }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException) { }
    }

    /// <summary>
    /// Stops natural exits, cancels running workflows, gives running work a bounded grace, and logs
    /// any run whose exit could not be observed. Termination and deactivation belong to the run.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        BuildRun[] pending;
        // Setting closing under the same lock as the snapshot means TryReserve throws from now on.
        // No run can join the active map after pending is taken.
        lock (gate) { closing = true; pending = [.. active.Values]; }

        // Cancelling the linked source signals every run through StopToken before the bounded wait
        // starts.
        await stop.CancelAsync().ConfigureAwait(false);
        try { await Task.WhenAll(pending.Select(run => run.Completion.Task)).WaitAsync(DrainLimit, CancellationToken.None).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            if (logger is not null)
                foreach (BuildRun run in pending.Where(run => !run.Completion.Task.IsCompleted))
                    using (run.LogScope(logger)) Unsettled(logger, run.Id, run.Request.Target, run.Workspace, null);
            // On timeout the method returns without disposing the token source and semaphore,
            // because straggling runs may still observe StopToken.
            return;
        }
        stop.Dispose(); opening.Dispose();
    }
}
