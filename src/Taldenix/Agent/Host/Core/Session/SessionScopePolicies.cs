/*
 * Keeps a session's per-scope file and execution policies published to a shared HostScopeAuthority
 * through a writer attached at construction, and coordinates process-start reservations, admission
 * tickets and process-change monitoring. Files publishes a scope the first time it is asked for,
 * and Publish recomputes every published scope, dropping those whose snapshot is gone.
 * ObserveAsync creates a single shared change subscription. Each change or scheduling request
 * marks the state dirty and runs at most one reconciliation loop, which resumes the observed
 * scopes. Callbacks are counted as activities so that drains and handoffs can wait for them, and
 * CloseMonitoringAsync must run before WaitForClosedDrainAsync.
 */
using System.Collections.Concurrent;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Ingress-side host scope policy that remains the writer across store replacement.</summary>
internal sealed class SessionScopePolicies
{
    /// <summary>
    /// Guards every mutable field below except tickets, which is a concurrent dictionary used
    /// without this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Scopes registered through ObserveAsync; each reconciliation pass resumes a copy of this set.
    /// </summary>
    private readonly HashSet<HostScopeTarget> observed = [];
    /// <summary>
    /// Scopes this writer keeps refreshed; seeded in the constructor from every scope the authority
    /// already holds.
    /// </summary>
    private readonly HashSet<HostScopeTarget> published;
    // Each reservation is its own entry: two starts in one scope under one policy are equal
    // records, and the first to settle would otherwise end the other's admission.
    private readonly HashSet<PendingStart> pending = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Admissions from Issue, keyed by a random Guid, read and removed without taking gate.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IProcessStartAdmission> tickets = [];
    /// <summary>
    /// Chain of activities entered on the current async flow; ThrowIfDrainReentrant walks it to
    /// catch a callback that waits for its own drain.
    /// </summary>
    private readonly AsyncLocal<PolicyActivity?> context = new();
    /// <summary>
    /// closed stops scope publication and monitoringClosed stops observation, reconciliation and
    /// handoffs; each is set independently.
    /// </summary>
    private bool closed, monitoringClosed;
    private IScopePolicyEffects? effects;
    /// <summary>
    /// Created on the first ObserveAsync and shared by every later observer.
    /// </summary>
    private Task<IChangeSubscription>? subscription;
    /// <summary>
    /// Set by each scheduling request, so a running pass loops again rather than a second pass
    /// starting.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// The single running reconciliation loop, or null when idle.
    /// </summary>
    private Task? pass;
    /// <summary>
    /// Completed by CloseMonitoringAsync once the subscription is disposed; a faulted one is
    /// replaced so a retry can succeed.
    /// </summary>
    private TaskCompletionSource closure = NewCompletion();
    /// <summary>
    /// Number of PolicyActivity instances not yet disposed.
    /// </summary>
    private int entered;
    /// <summary>
    /// Created on demand by a drain that finds activities still running; completed when the count
    /// reaches zero.
    /// </summary>
    private TaskCompletionSource? drained;
    /// <summary>
    /// At most one handoff is observed at a time.
    /// </summary>
    private HandoffObservation? handoff;

    internal SessionScopePolicies(
        HostScopeAuthority authority,
        ICommandSandboxProvider processes,
        CoreSettings settings,
        PersonalPermissionRules rules,
        AgentReadScope reads)
    {
        Authority = authority;
        this.processes = processes;
        this.settings = settings;
        this.rules = rules;
        this.reads = reads;
        Writer = authority.Attach();
        // Every scope already in the authority becomes part of this instance's published set, so
        // Publish refreshes or removes it.
        published = [.. authority.Capture().Scopes.Keys];
    }

    internal HostScopeAuthority Authority { get; }
    internal HostScopeAuthority.Writer Writer { get; }
    internal bool IsReplacementWriter => Writer.IsReplacement;
    internal bool Closed { get { lock (gate) return closed; } }
    private readonly ICommandSandboxProvider processes;
    private readonly CoreSettings settings;
    private readonly PersonalPermissionRules rules;
    private readonly AgentReadScope reads;

    internal IFileScope? Files(ScopeFacts facts, HostScopeTarget target)
    {
        lock (gate)
        {
            // After Close no snapshot is taken, so the method returns null and publishes nothing.
            var snapshot = closed ? null : facts.FileSnapshot(target);
            if (snapshot is null) return null;
            // Only the first request for a target publishes it; later requests return the scope
            // already held by the authority, and Publish refreshes it.
            if (published.Add(target)) Writer.Publish(new Dictionary<HostScopeTarget, HostScopeAuthorityValue> { [target] = ScopeValue(facts, target, snapshot) }, []);
            return Authority.GetScope(target);
        }
    }

    internal Action Publish(ScopeFacts facts)
    {
        lock (gate)
        {
            // With nothing published, the returned action does nothing and the writer is not
            // called.
            if (published.Count == 0) return static () => { };
            var values = new Dictionary<HostScopeTarget, HostScopeAuthorityValue>();
            var remove = new List<HostScopeTarget>();
            foreach (var id in published)
            {
                // After Close every snapshot counts as missing, so all published scopes are
                // removed in one commit. Example: published {A, B} with B's snapshot null gives
                // values {A} and remove [B].
                var snapshot = closed ? null : facts.FileSnapshot(id);
                if (snapshot is null) remove.Add(id);
                else values.Add(id, ScopeValue(facts, id, snapshot));
            }
            published.ExceptWith(remove);
            return Writer.Commit(values, remove);
        }
    }

    /// <summary>
    /// Worker targets take their policy from facts; other kinds resolve it from the snapshot's mode
    /// and roots.
    /// </summary>
    private static HostScopeAuthorityValue ScopeValue(ScopeFacts facts, HostScopeTarget target, FileScopeSnapshot snapshot) =>
        new(
            snapshot,
            target.Kind == HostScopeKind.Worker
                ? facts.WorkerPolicy(target.Id)
                : ExecutionPolicyResolver.Resolve(snapshot.Mode, snapshot.Roots))
        {
            AttachedReads = [.. facts.AttachedReads(target)]
        };

    internal bool Close()
    {
        lock (gate)
        {
            // Only the first call returns true, so a caller can tell whether it performed the
            // close.
            if (closed) return false;
            closed = true;
            return true;
        }
    }

    internal Task StartMonitoringAsync() => Authority.StartProcessMonitoringAsync(
        processes, reads, settings);

    internal PendingStart Reserve(HostScopeTarget scope, ExecutionPolicy policy, string? storePluginId)
    {
        var start = new PendingStart(scope, policy, storePluginId);
        lock (gate) pending.Add(start);
        return start;
    }

    internal bool IsPending(PendingStart start) { lock (gate) return pending.Contains(start); }
    internal bool Settle(PendingStart start) { lock (gate) return pending.Remove(start); }

    internal bool HasIncompatiblePendingStart(ScopeFacts facts, HostScopeTarget scope, ExecutionPolicy policy, string hostInstallDrivers)
    {
        // A pending start conflicts when it is in the same scope and facts.Covers returns false
        // for the requested policy against that start's policy; an empty set never conflicts.
        lock (gate) return pending.Any(start => start.Scope == scope &&
            !facts.Covers(policy, start.Policy, scope, start.StorePluginId, processes.BuildStepsRunAtFullAccess, hostInstallDrivers));
    }

    internal Guid Issue(IProcessStartAdmission admission)
    {
        var id = Guid.NewGuid();
        tickets[id] = admission;
        return id;
    }

    /// <summary>
    /// An unknown id, or one already removed by EndTicket, throws ObjectDisposedException.
    /// </summary>
    internal IProcessStartAdmission Ticket(Guid id) => tickets.TryGetValue(id, out var ticket)
        ? ticket : throw new ObjectDisposedException(nameof(ProcessStartTicket));

    /// <summary>
    /// Returns null for an unknown or already removed id, so only one caller receives each
    /// admission.
    /// </summary>
    internal IProcessStartAdmission? EndTicket(Guid id)
        => tickets.TryRemove(id, out var ticket) ? ticket : null;

    internal async Task ObserveAsync(HostScopeTarget scope, bool shuttingDown, IScopePolicyEffects effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        await StartMonitoringAsync().ConfigureAwait(false);
        Task<IChangeSubscription> current;
        bool added;
        lock (gate)
        {
            // Throws once monitoring is closed or when the caller is shutting down.
            ObjectDisposedException.ThrowIf(monitoringClosed || shuttingDown, this);
            // Only the first effects instance is kept; effects passed by later observers are
            // ignored.
            this.effects ??= effects;
            current = subscription ?? (subscription = Authority.SubscribeProcessChangesAsync(
                ScopedProcessChangedAsync).AsTask());
            added = observed.Add(scope);
        }
        await current.ConfigureAwait(false);
        // Only a newly observed scope schedules reconciliation; observing the same scope twice
        // does not.
        if (added) ScheduleReconciliation();
    }

    private async ValueTask ScopedProcessChangedAsync(
        long revision, CancellationToken cancellationToken)
    {
        PolicyActivity activity;
        IScopePolicyEffects effects;
        lock (gate)
        {
            // Changes that arrive after CloseMonitoringAsync, or before any observer has supplied
            // effects, are ignored.
            if (monitoringClosed || this.effects is not { } current) return;
            handoff?.Invalidate($"a process in a watched scope changed at enforcement revision {revision}");
            // Counting the activity under the lock makes drains and handoffs wait until
            // PublishAsync has finished.
            activity = BeginActivityUnderLock();
            effects = current;
        }
        using (activity)
        {
            // Entering the context lets a drain started inside PublishAsync be rejected as
            // reentrant instead of waiting on itself.
            activity.EnterContext();
            ScheduleReconciliation();
            await effects.PublishAsync().ConfigureAwait(false);
        }
    }

    internal void ScheduleReconciliation([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        PolicyActivity activity;
        IScopePolicyEffects effects;
        lock (gate)
        {
            if (monitoringClosed || observed.Count == 0 || this.effects is not { } current) return;
            effects = current;
            // Marked dirty before the pass check, so a pass already running picks this request up
            // on its next iteration.
            dirty = true;
            handoff?.Invalidate(caller + " scheduled a scope reconciliation");
            if (pass is not null) return;
            activity = BeginActivityUnderLock();
            // The activity is entered inside the task, so its context belongs to the pass rather
            // than to the caller.
            pass = SessionExecutionContext.StartWithoutFlow(() => Task.Run(async () =>
            {
                using (activity)
                {
                    activity.EnterContext();
                    await ReconcileAsync(effects).ConfigureAwait(false);
                }
            }));
        }
    }

    private async Task ReconcileAsync(IScopePolicyEffects effects)
    {
        while (true)
        {
            HashSet<HostScopeTarget> scopes;
            lock (gate)
            {
                // The dirty check and the clearing of pass share one lock, so a later request
                // either sets dirty for another iteration or sees pass null and starts a new loop.
                if (!dirty)
                {
                    pass = null;
                    break;
                }
                dirty = false;
                // The copy is taken under the lock so ResumeScopesAsync works on a stable set
                // outside it.
                var copy = new HashSet<HostScopeTarget>();
                foreach (var item in observed) copy.Add(item);
                scopes = copy;
            }
            try
            {
                // Each iteration waits for the authority's own process reconciliation before
                // resuming scopes.
                await Authority.WaitForProcessReconciliationAsync().ConfigureAwait(false);
                await effects.ResumeScopesAsync(scopes).ConfigureAwait(false);
            }
            catch
            {
                // A failed pass is cleared too, so a later request starts a new one.
                lock (gate) pass = null;
                throw;
            }
        }
    }

    internal async Task WaitForReconciliationAsync()
    {
        await Authority.WaitForProcessReconciliationAsync().ConfigureAwait(false);
        Task active;
        // The pass is read after the authority's wait; when none is running, the method completes
        // immediately.
        lock (gate) active = pass ?? Task.CompletedTask;
        await active.ConfigureAwait(false);
    }

    internal async Task CloseMonitoringAsync()
    {
        Task<IChangeSubscription>? current;
        lock (gate)
        {
            monitoringClosed = true;
            // Only a faulted closure is replaced; a successful one stays completed.
            if (closure.Task.IsFaulted) closure = NewCompletion();
            current = subscription;
        }
        try
        {
            // Disposes the subscription if one was created; with none, WhenAll over no tasks
            // completes and closure succeeds.
            await Task.WhenAll(
                new[] { current }.OfType<Task<IChangeSubscription>>().Select(async source =>
                    await (await source.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false)))
                .ConfigureAwait(false);
            closure.TrySetResult();
        }
        catch (Exception exception)
        {
            // A disposal failure faults closure, so drains waiting on it see the exception.
            closure.TrySetException(exception);
            throw;
        }
    }

    private static TaskCompletionSource NewCompletion() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private PolicyActivity BeginActivityUnderLock()
    {
        // Must be called under gate; each returned activity decrements the count once, when
        // disposed.
        entered++;
        return new PolicyActivity(this);
    }

    internal Task WaitForClosedDrainAsync(
        bool preserveAuthority, CancellationToken cancellationToken = default)
    {
        // Rejects a call made from inside an active policy callback, which would otherwise wait on
        // itself.
        ThrowIfDrainReentrant();
        lock (gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!monitoringClosed) throw new InvalidOperationException(
                "Process-policy monitoring must close before its final drain.");
            // With no activity in flight, the observer part is already complete; otherwise it
            // waits on the shared drained source.
            var observers = entered == 0 ? Task.CompletedTask :
                (drained ??= NewCompletion()).Task;
            // An ordinary turn retains its review authority. Retiring the session asks its
            // authority, which remains independently owned, to drain as the final boundary.
            return DrainSourcesAsync(
                observers, subscription, preserveAuthority, cancellationToken);
        }
    }

    private async Task DrainSourcesAsync(
        Task work, Task<IChangeSubscription>? catalog,
        bool preserveAuthority, CancellationToken cancellationToken)
    {
        // Waits for CloseMonitoringAsync's outcome first, so a failed disposal surfaces here.
        await closure.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        await Task.WhenAll([.. new[] { catalog }.OfType<Task<IChangeSubscription>>().Select(
            async source => await (await source.WaitAsync(cancellationToken).ConfigureAwait(false))
                .WaitForClosedDrainAsync(cancellationToken).ConfigureAwait(false)), work])
            .WaitAsync(cancellationToken).ConfigureAwait(false);
        if (!preserveAuthority)
            await Authority.WaitForClosedProcessDrainAsync(cancellationToken).ConfigureAwait(false);
    }

    internal void ThrowIfDrainReentrant()
    {
        Authority.ThrowIfProcessDrainReentrant();
        lock (gate)
        {
            // Any undisposed activity in the current async chain means the caller is inside a
            // callback.
            for (var current = context.Value; current is not null; current = current.Parent)
                if (!current.Disposed)
                    throw new InvalidOperationException(
                        "A process-policy callback cannot wait for its own retirement.");
            // The subscription is checked only after it has been created successfully.
            if (subscription is { IsCompletedSuccessfully: true } source)
                source.Result.ThrowIfDrainReentrant();
        }
    }

    internal PolicyHandoff BeginHandoff()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(monitoringClosed, this);
            if (handoff is not null)
                throw new InvalidOperationException("Process-policy handoff is already being observed.");
            ThrowIfDrainReentrant();
            var observation = handoff = new HandoffObservation();
            // With no callback in flight, the handoff counts as drained from the start.
            if (entered == 0) observation.Drained.TrySetResult();
            return new PolicyHandoff(this, observation);
        }
    }

    private sealed class PolicyActivity(SessionScopePolicies owner) : IDisposable
    {
        internal bool Disposed { get; private set; }
        internal PolicyActivity? Parent { get; private set; }
        internal void EnterContext()
        {
            // The previous context is saved so Dispose can restore it.
            Parent = owner.context.Value;
            owner.context.Value = this;
        }
        public void Dispose()
        {
            lock (owner.gate)
            {
                if (Disposed) return;
                Disposed = true;
                // The parent is restored only while this activity is still the current one.
                if (ReferenceEquals(owner.context.Value, this)) owner.context.Value = Parent;
                // The last activity to finish completes both the drain and the handoff waits.
                if (--owner.entered == 0)
                {
                    owner.drained?.TrySetResult();
                    owner.handoff?.Drained.TrySetResult();
                }
            }
        }
    }

    internal sealed class HandoffObservation
    {
        internal string? InvalidatedBy { get; private set; }
        /// <summary>
        /// Keeps the first reason; later invalidations do not overwrite it.
        /// </summary>
        internal void Invalidate(string reason) => InvalidatedBy ??= reason;
        internal TaskCompletionSource Drained { get; } = NewCompletion();
    }

    internal sealed class PolicyHandoff : IDisposable
    {
        private readonly SessionScopePolicies owner;
        private readonly HandoffObservation observation;
        private readonly long hostRevision;
        private bool disposed;
        public PolicyHandoff(SessionScopePolicies owner, HandoffObservation observation)
        {
            this.owner = owner;
            this.observation = observation;
            // The enforcement revision at the start of the handoff; Validate fails if the
            // authority has moved past it.
            hostRevision = owner.Authority.EnforcementRevision;
        }

        internal async Task WaitForDrainAsync(CancellationToken cancellationToken)
        {
            // Checked both before and after waiting: it fails fast, and it also catches changes
            // made during the wait.
            Validate();
            await observation.Drained.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            await owner.Authority.WaitForProcessReconciliationAsync(cancellationToken)
                .ConfigureAwait(false);
            Validate();
        }

        internal void Validate()
        {
            lock (owner.gate)
            {
                ObjectDisposedException.ThrowIf(disposed || owner.monitoringClosed, this);
                var hostAdvanced = owner.Authority.EnforcementRevision;
                if (observation.InvalidatedBy is { } reason)
                    throw new InvalidOperationException(
                        "Process policy changed during handoff: " + reason + ". Retry after enforcement settles.");
                if (hostRevision != hostAdvanced)
                    throw new InvalidOperationException(
                        $"Process policy changed during handoff: host enforcement moved from revision {hostRevision} to {hostAdvanced}. Retry after enforcement settles.");
            }
        }

        public void Dispose()
        {
            lock (owner.gate)
            {
                if (disposed) return;
                disposed = true;
                // Clears the owner's handoff only while it is still this one, so BeginHandoff can
                // start another.
                if (ReferenceEquals(owner.handoff, observation)) owner.handoff = null;
            }
        }
    }

    /// <summary>
    /// Records with equal values compare equal, which is why pending compares them by reference.
    /// </summary>
    internal sealed record PendingStart(
        HostScopeTarget Scope,
        ExecutionPolicy Policy,
        string? StorePluginId);
}
