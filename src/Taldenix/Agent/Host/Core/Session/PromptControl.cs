using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The threads-and-race half of session routing: the per-session run gate, the notification
/// guard, the single-pump flag, and the queue plus held-mailbox state the pump drains. Kept
/// separate from the live session so the routing invariants are reviewable on their own.
/// </summary>
internal sealed class PromptControl
{
    /// <summary>
    /// Backs Closed so a pump on another thread that has just claimed the gate reads the latest
    /// value rather than a cached one.
    /// </summary>
    private volatile bool closed;

    public PromptControl(Guid sessionId)
    {
        SessionId = sessionId;
        // Initial and maximum count of one make the gate a mutex: a second run waits until the
        // first releases it.
        Gate = new SemaphoreSlim(1, 1);
        NotificationGuard = new object();
        // Keyed by recipient id; each value is the reservation token for that recipient's current
        // sender, so one recipient has at most one held entry.
        Held = new Dictionary<Guid, Guid>();
        // Created empty here and never replaced, so callers share one list for the life of the
        // control and must coordinate their own access to it.
        Settled = new List<SettledRun>();
        // Like Settled, created once and kept; entries pair an input's id with the input itself so
        // returned work keeps its identity when queued again.
        Returned = new List<(Guid Id, RunInput Input)>();
    }

    public Guid SessionId { get; }

    /// <summary>One prompt run at a time per session; work in a session queues behind it.</summary>
    public SemaphoreSlim Gate { get; }

    /// <summary>
    /// Guards <see cref="NotificationPending"/>, the one bit of state a notifying thread and
    /// the pump share that neither the run gate nor the conversation store protects.
    /// </summary>
    public object NotificationGuard { get; }

    /// <summary>
    /// A generic signal to look around: notices arrived, or a mailed task settled mid-run. The
    /// guarded set stops a second signaler from racing the first: only one starts a
    /// pump.
    /// </summary>
    public bool NotificationPending { get; set; }

    /// <summary>The session's one pump task: null until mail starts the first one, reaped when it ends.</summary>
    public Task? Pump { get; set; }

    /// <summary>
    /// The in-flight workspace preparation/acquisition task, distinct from <see cref="Pump"/>,
    /// which only spans a claimed run. Cancellation and close wait on this task alongside the
    /// pump: a task parked in workspace acquisition (the service driving a remote sandbox's
    /// setup) would otherwise outlive the session and let its later write aim at a slot the
    /// session has since freed.
    /// </summary>
    public Task? WorkspacePreparation { get; set; }
    /// <summary>
    /// Separate from Cancellation so stopping workspace preparation does not depend on a run having
    /// claimed the gate.
    /// </summary>
    public CancellationTokenSource? WorkspaceCancellation { get; set; }

    /// <summary>
    /// Set when the session closes. A pump already queued on <see cref="Gate"/> checks this
    /// after claiming it and stops, so closing a session cannot start a run against state it
    /// is about to drop.
    /// </summary>
    public bool Closed
    {
        // Reads and writes go straight to the volatile field, so a close set on one thread is seen
        // by a pump checking it on another without taking the gate.
        get => closed;
        set => closed = value;
    }

    /// <summary>True from claiming the gate until the prompt returns, so cancel knows a run is in flight.</summary>
    public bool Running { get; set; }

    /// <summary>When the current run claimed the gate: the cancel endpoint reports it to the caller.</summary>
    public DateTimeOffset? RunStarted { get; set; }

    /// <summary>
    /// The sandbox-authoritative snapshot a background run materialized just before its first
    /// model inference. Kept outside <see cref="SessionRuntime"/>'s turn-scoped workspace slots so
    /// queued routing never binds command and file commands. The pump that captured it also
    /// activates it atomically with the started model turn before releasing <see cref="Gate"/>.
    /// </summary>
    public (StoredSession Session, ManagedView<SessionSnapshot> Snapshot)? PendingModelPreparation { get; set; }

    /// <summary>
    /// Cancels the current run: aborts the in-flight model inference and stops prompt
    /// repetition. Swapped out per run so a stale token never cancels a later one.
    /// </summary>
    public CancellationTokenSource? Cancellation { get; set; }

    /// <summary>
    /// Held recipients and the runtime's reservation token for their current sender. A
    /// durable claim CAS removes the whole entry before any softly interrupted model turn
    /// receives its cooperative cancellation, while stale senders cannot take it later.
    /// </summary>
    public Dictionary<Guid, Guid> Held { get; }

    /// <summary>Delivered runs that finished while the pump had no leased inputs to return.</summary>
    public List<SettledRun> Settled { get; }

    /// <summary>Held inputs returned as ordinary queued work when no delivered peer remains.</summary>
    public List<(Guid Id, RunInput Input)> Returned { get; }

    /// <summary>
    /// Latches once a softly settled run's shared completion has shown this session
    /// someone is still waiting, so the rest of its delivery streams sit preempt-capable
    /// instead of consuming their own grace windows. Reset per prompt: a fresh human turn
    /// re-earns a waiter before those streams soften again.
    /// </summary>
    public bool AskAgain { get; set; }

    /// <summary>The current run has been told to stop and has not ended yet.</summary>
    public bool Stopping => Cancellation?.IsCancellationRequested == true;

    /// <summary>Waits for the pump's work, whatever its outcome, so nothing it writes lands after this returns.</summary>
    public async Task DrainAppendsAwaitedAsync()
    {
        if (Pump is { } pump)
        {
            try { await pump.ConfigureAwait(false); }
            catch (Exception) { }
        }
    }
}
