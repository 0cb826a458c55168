using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The EXECUTION-scoped side of <see cref="SessionManager"/>'s per-session state — the subset that is
/// meaningful only for a live runtime, or only to the worker draining one: the open set and its owner,
/// the per-session controls and bounded queues, the in-flight start handles, the
/// pending primary restarts, and the turn-side one-shot guards.
/// <para>
/// This keeps its own gate and callers never wait under it for session or plugin work.
/// </para>
/// </summary>
internal sealed class SessionExecutions
{
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, IAgentSession> open = new();
    private readonly Dictionary<IAgentSession, IAsyncDisposable> subscriptions = new();
    private readonly Dictionary<Guid, Guid> projects = new();
    private readonly Dictionary<Guid, PromptControl> controls = new();
    private readonly Dictionary<Guid, SessionQueueSnapshot> queues = new();
    private readonly Dictionary<Guid, TaskCompletionSource> starting = new();
    private readonly HashSet<Guid> primaryRestarts = [];
    private readonly HashSet<Guid> namingAttempts = [];
    private readonly HashSet<Guid> statisticsBusy = [];
    private readonly HashSet<Guid> reportedCompactions = [];

    // ---------------------------------------------------------------- open set

    /// <summary>Snapshot of the open runtimes (drain, settle, flush and reachability walks).</summary>
    internal List<IAgentSession> Open() { lock (gate) return [.. open.Values]; }

    internal bool AnyOpen { get { lock (gate) return open.Count > 0; } }

    /// <summary>
    /// Whether THIS object is the one registered as open — identity, not just presence: a torn-down
    /// predecessor may be replaced by a re-opened runtime under the same id.
    /// </summary>
    internal bool IsOpen(IAgentSession session) { lock (gate) return Holds(open, session); }

    /// <summary>
    /// The OPEN runtime for an id, if any, without minting per-session state.
    /// </summary>
    internal IAgentSession? Runtime(Guid sessionId) { lock (gate) return open.GetValueOrDefault(sessionId); }

    internal void Own(IAgentSession session)
    {
        lock (gate)
        {
            // One open runtime per id; a second open must wait until the first is closed.
            if (open.ContainsKey(session.Id))
                throw new InvalidOperationException(
                    $"Conversation {session.Id:D} already has an open runtime.");
            open.Add(session.Id, session);
        }
    }

    /// <summary>
    /// Records the event subscription on its handle — only while this object still holds the open
    /// slot, so a subscription for a superseded or already-closed runtime is never recorded — together
    /// with the project the participant stays registered under.
    /// </summary>
    internal void Attach(IAgentSession session, IAsyncDisposable changes, Guid projectId)
    {
        lock (gate)
        {
            if (!Holds(open, session))
                throw new InvalidOperationException(
                    $"Conversation {session.Id:D} does not hold this runtime.");
            // Recorded under the same lock as the identity check, so a Close racing this call
            // either sees the subscription or prevents it from being stored.
            subscriptions[session] = changes;
            projects[session.Id] = projectId;
        }
    }

    /// <summary>
    /// Frees the open slot for <paramref name="session" /> when — and only when — THIS object still
    /// holds it. Identity matters: a superseded worker reaching this check after its slot has been
    /// handed to a re-opened runtime must not evict the live successor, so a fresh open cannot slip
    /// in between an "absence" check and this removal either (the check and the removal are the
    /// same lock). Extracts the event subscription so the caller can release it outside the lock.
    /// </summary>
    internal bool Close(IAgentSession session, out IAsyncDisposable? changes)
    {
        lock (gate)
        {
            changes = null;
            if (!Holds(open, session))
                return false; // already freed or re-opened by someone else
            open.Remove(session.Id);
            // The subscription is handed back rather than disposed here, since disposal may do
            // async work that must not run under the gate.
            subscriptions.Remove(session, out changes);
            projects.Remove(session.Id);
            return true;
        }
    }

    /// <summary>
    /// The open participant's project, read under this one gate with no registry read. Null when
    /// this runtime does not hold the open slot or has no recorded project.
    /// </summary>
    internal Guid? ProjectOf(IAgentSession session)
    {
        lock (gate)
        {
            return Holds(open, session) && projects.TryGetValue(session.Id, out var project)
                ? project
                : null;
        }
    }

    private static bool Holds(Dictionary<Guid, IAgentSession> open, IAgentSession session) =>
        open.TryGetValue(session.Id, out var held) && ReferenceEquals(held, session);

    /// <summary>The project recorded for an attached runtime, read by id without an identity check;
    /// null when none is recorded.</summary>
    internal Guid? AttachedProject(Guid sessionId)
    {
        // Unlike ProjectOf, this may return the project of whatever runtime currently holds the
        // id.
        lock (gate) return projects.TryGetValue(sessionId, out var project) ? project : null;
    }

    // ---------------------------------------------------------------- per-session controls

    internal PromptControl Control(Guid sessionId)
    {
        lock (gate)
        {
            // Creates the control on first use; every later call for the id returns the same
            // instance.
            if (!controls.TryGetValue(sessionId, out var control))
                controls.Add(sessionId, control = new PromptControl(sessionId));
            return control;
        }
    }

    internal PromptControl? ExistingControl(Guid sessionId)
    {
        lock (gate) return controls.GetValueOrDefault(sessionId);
    }

    internal KeyValuePair<Guid, PromptControl>[] Controls()
    {
        lock (gate) return [.. controls];
    }

    internal bool AnyControls { get { lock (gate) return controls.Count > 0; } }

    /// <summary>
    /// Installs a control for a RESTORED runtime, already Closed when the durable record says so.
    /// Distinct from <see cref="Control(Guid)"/>, which mints fresh controls.
    /// </summary>
    internal void RestoreControl(Guid sessionId, bool closed) =>
        new Action(() => { lock (gate) controls.Add(sessionId, new PromptControl(sessionId) { Closed = closed }); })();

    // ---------------------------------------------------------------- queue snapshots

    /// <summary>
    /// Returns the remembered snapshot when its revision is the same or newer; otherwise returns the
    /// new snapshot and remembers it when <paramref name="keep"/> is set.
    /// </summary>
    internal SessionQueueSnapshot ObserveQueue(Guid sessionId, SessionQueueSnapshot snapshot, bool keep)
    {
        lock (gate)
        {
            // Equal revisions keep the remembered snapshot, so a replay of the same revision never
            // replaces it; an older snapshot is never returned over a newer one.
            if (queues.TryGetValue(sessionId, out var previous) && previous.Revision >= snapshot.Revision)
                return previous;
            // With keep unset a newer snapshot is returned but not remembered, so the next call
            // still compares against the older revision.
            if (keep) queues[sessionId] = snapshot;
            return snapshot;
        }
    }

    /// <summary>The last remembered queue snapshot for a session, if any.</summary>
    internal SessionQueueSnapshot? Queue(Guid sessionId)
    {
        lock (gate) return queues.GetValueOrDefault(sessionId);
    }

    internal void Forget(IEnumerable<Guid> sessionIds)
    {
        // Naming attempts are dropped with the queue memory, so a forgotten session may be named
        // again.
        lock (gate) foreach (var id in sessionIds) { queues.Remove(id); namingAttempts.Remove(id); }
    }

    /// <summary>Keeps the queue memory of the sessions this manager still holds and drops the
    /// rest.</summary>
    internal void KeepQueuesFor(Func<Guid, bool> held)
    {
        lock (gate)
            foreach (var id in queues.Keys.Where(id => !held(id)).ToArray())
                queues.Remove(id);
    }

    // ---------------------------------------------------------------- start in flight

    /// <summary>
    /// A start is in flight until it settles: a worker that already owns a RuntimeStarting handle
    /// must leave reopen mode without letting a concurrent start mint and publish a second one.
    /// </summary>
    internal void BeginStart(Guid sessionId)
    {
        lock (gate)
            starting[sessionId] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal void EndStart(Guid sessionId)
    {
        TaskCompletionSource? pending;
        lock (gate) starting.Remove(sessionId, out pending);
        // Completed after leaving the lock; a missing entry makes this a no-op.
        pending?.TrySetResult();
    }

    internal bool Starting(Guid sessionId) { lock (gate) return starting.ContainsKey(sessionId); }

    internal Task Started(Guid sessionId)
    {
        // With no start in flight the returned task is already complete, so awaiting it never
        // blocks.
        lock (gate) return starting.TryGetValue(sessionId, out var pending) ? pending.Task : Task.CompletedTask;
    }

    // ---------------------------------------------------------------- primary restarts

    internal void RequestPrimaryRestart(Guid sessionId) { lock (gate) primaryRestarts.Add(sessionId); }

    internal void CompletePrimaryRestart(Guid sessionId) { lock (gate) primaryRestarts.Remove(sessionId); }

    internal bool RestartPending(Guid sessionId) { lock (gate) return primaryRestarts.Contains(sessionId); }

    /// <summary>Copies the pending restarts under the gate so the environment-change sweep walks a stable set.</summary>
    internal Guid[] PendingRestarts() { lock (gate) return [.. primaryRestarts]; }

    // ---------------------------------------------------------------- turn-side guards

    /// <summary>Whether this is the FIRST naming attempt for the session.</summary>
    internal bool BeginNaming(Guid sessionId) { lock (gate) return namingAttempts.Add(sessionId); }

    /// <summary>Reports busy-to-idle once per busy interval; an idle report without a busy is not a completion.</summary>
    internal bool ObserveBusy(Guid sessionId, bool busy)
    {
        lock (gate)
        {
            // Remove succeeds only when a busy report came first; for example busy, idle, idle
            // reports true only for the first idle.
            var completed = !busy && statisticsBusy.Remove(sessionId);
            // Repeated busy reports keep a single entry, so they still produce only one
            // completion.
            if (busy) statisticsBusy.Add(sessionId);
            return completed;
        }
    }

    /// <summary>
    /// A compaction preparation is delivered to plugins exactly once, however many completed turns
    /// linger in the log carrying it.
    /// </summary>
    internal bool ReportCompaction(Guid preparationId) { lock (gate) return reportedCompactions.Add(preparationId); }

    // ----------------------------------------------------------------

    /// <summary>The turn-side guards and pending restarts, captured so a successor manager can restore
    /// them.</summary>
    internal Intent Capture()
    {
        // Each set is copied into arrays so the captured intent does not change as this instance
        // keeps running.
        lock (gate)
            return new Intent(
                [.. namingAttempts], [.. primaryRestarts], [.. reportedCompactions], [.. statisticsBusy]);
    }

    internal void Restore(Intent intent)
    {
        lock (gate)
        {
            // Union rather than replace, so guards already set in this instance survive a restore.
            namingAttempts.UnionWith(intent.NamingAttempts);
            primaryRestarts.UnionWith(intent.PrimaryRestarts);
            reportedCompactions.UnionWith(intent.ReportedCompactions);
            statisticsBusy.UnionWith(intent.StatisticsBusy);
        }
    }

    internal sealed record Intent(
        Guid[] NamingAttempts, Guid[] PrimaryRestarts, Guid[] ReportedCompactions, Guid[] StatisticsBusy);
}
