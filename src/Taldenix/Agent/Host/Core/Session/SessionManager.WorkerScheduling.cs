/*
 * Background worker support for the session manager: it reads worker connection options, publishes
 * worker change events, builds worker snapshots, drives the admission scheduler, completes workers
 * that never ran, and fences or stops workers by scope or plugin. Two locks coordinate it. The
 * synchronous roster.Gate guards the session roster and every WorkerSnapshotFor call. The async
 * lifetime.WorkflowGate serialises commands against configuration and scheduler changes. Worker
 * notifications follow a two-step pattern: PrepareWorkerNotification takes a snapshot under
 * roster.Gate and returns an action, which the caller invokes later to raise the event outside its
 * locks.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// The catalog calls run before the workflow gate is taken, so the slow listings do not hold
    /// it. Inside the gate, the authority and the inference view are checked again, so the result
    /// never mixes connections from two configurations.
    /// </summary>
    public async Task<WorkerOptionsSnapshot> ReadWorkerOptionsAsync(
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand(false, false);
        if (authority is not null) RequireWorkerSource(authority);
        var catalog = this.modelCatalog ?? throw new InvalidOperationException("Worker model discovery is not configured.");
        if (this.inferenceView is not { Availability: InferenceAvailability.Active, Current: { } observed })
            throw new InvalidOperationException("Inference is not available for worker discovery.");
        if (observed.ConnectionStoreError is { } configurationError) throw new InvalidOperationException(configurationError);

        var models = await catalog.ListAsync(cancellationToken).ConfigureAwait(false);
        var metadata = await catalog.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The authority is checked again because its worker source may have changed during the
            // awaits before the gate was held.
            if (authority is not null) RequireWorkerSource(authority);
            if (this.inferenceView.Availability is not InferenceAvailability.Active || !ReferenceEquals(this.inferenceView.Current, observed))
                throw new InvalidOperationException("Inference configuration changed during worker discovery. Read the options again.");
            // Occupancy is read under the gate, so it matches the revalidated view used to
            // describe each connection.
            var occupied = this.workers.OccupiedByConnection();
            // Every observed connection is described; one that cannot take a worker now is offered
            // as unavailable, with its diagnostic.
            var connections = observed.Connections
                .Select(row => DescribeConnection(row, observed, metadata, models, occupied))
                .ToArray();
            // The timestamp uses the injected time provider when there is one, otherwise the
            // system clock.
            return new(this.timeProvider?.GetUtcNow() ?? TimeProvider.System.GetUtcNow(), observed.Generation.GenerationId,
                observed.Revision, connections);
        }
        finally { lifetime.WorkflowGate.Release(); }
    }

    /// <summary>
    /// Callbacks receive the BackgroundWorkerEvent values raised by RaiseWorkerNotificationAsync.
    /// </summary>
    public async ValueTask<IPluginRegistration> SubscribeWorkersAsync(
        Func<BackgroundWorkerEvent, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await this.observations.WorkerChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Records the worker in the roster cache and takes its snapshot under roster.Gate, then
    /// returns an action for the caller to invoke after leaving its locks. The action does nothing
    /// if the manager was shutting down at preparation, or if the originating session was missing
    /// or archived. Otherwise it starts the raise without awaiting it.
    /// </summary>
    private Action? PrepareWorkerNotification(StoredSession worker)
    {
        BackgroundWorkerSnapshot? snapshot;
        using (roster.Gate.EnterScope())
        {
            roster.RememberSession(worker);
            snapshot = lifetime.ShuttingDown ? null : WorkerSnapshotFor(worker);
        }
        return () => { if (snapshot is not null) _ = RaiseWorkerNotificationAsync(snapshot); };
    }

    /// <summary>
    /// The originating session is rechecked because time has passed since the snapshot was taken.
    /// Managed notifications are prepared and invoked before the worker event is sent; an
    /// ObjectDisposedException there ends the raise silently.
    /// </summary>
    private async Task RaiseWorkerNotificationAsync(BackgroundWorkerSnapshot snapshot)
    {
        using (roster.Gate.EnterScope())
            if (lifetime.ShuttingDown || !roster.Sessions.TryGetValue(snapshot.OriginatingSessionId, out var session) || session.Archived) return;
        try { (await PrepareManagedNotificationsAsync().ConfigureAwait(false)).Invoke(); }
        catch (ObjectDisposedException) { return; }
        this.observations.WorkerChanges.SendAsync(new BackgroundWorkerEvent(snapshot), null);
    }

    /// <summary>
    /// Drops runtime changes from an execution that is closing, already committed, or no longer the
    /// worker's current execution, so a stale execution cannot publish over a newer one. The
    /// roster's cached session is preferred over the owner's copy.
    /// </summary>
    private async ValueTask WorkerRuntimeChangedAsync(OwnedWorkerExecution owner, CancellationToken cancellationToken)
    {
        BackgroundWorkerSnapshot? snapshot;
        using (roster.Gate.EnterScope())
        {
            if (lifetime.ShuttingDown || owner.Closing || owner.Committed is not null || !this.workers.IsCurrentExecution(owner)) return;
            snapshot = WorkerSnapshotFor(roster.Sessions.GetValueOrDefault(owner.Worker.Id) ?? owner.Worker);
        }
        if (snapshot?.Runtime is not null) await RaiseWorkerNotificationAsync(snapshot).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the worker from the durable store. When an authority is given, the workflow gate is
    /// held for the whole read and the worker source is verified. Without an authority no gate is
    /// taken. Returns null when the worker does not exist or its originating session is missing or
    /// archived.
    /// </summary>
    public async Task<BackgroundWorkerSnapshot?> GetBackgroundWorkerAsync(
        Guid workerId,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand(false, false);
        if (workerId == Guid.Empty) throw new ArgumentException("A worker identity cannot be empty.", nameof(workerId));
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        // The wait here and the release in the finally block use the same authority condition, so
        // the two must change together.
        if (authority is not null) await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (authority is not null) RequireWorkerSource(authority);
            var durable = await this.store.ReadWorkerAsync(workerId, cancellationToken).ConfigureAwait(false);
            if (durable is not null) RequireWorkerAuthority(authority, durable, true);
            // WorkerSnapshotFor reads roster.Sessions, so the snapshot is built under roster.Gate;
            // shutdown and cancellation are rechecked once it is held.
            using var cacheLease = this.roster.Gate.EnterScope();
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            cancellationToken.ThrowIfCancellationRequested();
            return durable is null ? null : WorkerSnapshotFor(durable);
        }
        finally { if (authority is not null) lifetime.WorkflowGate.Release(); }
    }

    /// <summary>
    /// Persists the elapsed time since slot admission against the worker's last turn. It is skipped
    /// when there is no slot or the slot holds communication claims. It uses CancellationToken.None
    /// so a caller's cancellation cannot abandon the checkpoint, and it expects the last turn to
    /// have a Started value.
    /// </summary>
    private async Task CheckpointWorkerActiveTimeAsync(Guid workerId)
    {
        var slot = this.workers.Slot(workerId);
        if (slot is null || slot.CommunicationClaims.Count is not 0) return;
        var turn = slot.Worker.Worker.Turns[^1];
        await this.store.RecordWorkerActiveTimeAsync(workerId, turn.Number, turn.Started!.Value,
            this.clock.GetElapsedTime(slot.AdmittedTimestamp), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Callers must hold roster.Gate. Turns are copied, and the last turn's ActiveTime is replaced
    /// with live elapsed time when the worker is unarchived and has a claim-free slot whose last
    /// turn number matches. Example: stored last turn 3 and slot last turn 3 gives live time; a
    /// slot still on turn 2 leaves the stored value. Roots and WritableRoots are copied into new
    /// read-only arrays.
    /// </summary>
    private BackgroundWorkerSnapshot? WorkerSnapshotFor(StoredSession worker)
    {
        if (!roster.Sessions.TryGetValue(worker.Worker.OriginatingSessionId, out var session) || session.Archived) return null;
        var executor = OpenSession(worker.Id);
        var turns = worker.Worker.Turns.ToArray();
        if (!worker.Archived && this.workers.Slot(worker.Id) is { CommunicationClaims.Count: 0, Worker.Worker.Turns: { } workerTurns } activeSlot &&
            workerTurns[^1].Number == worker.Worker.Turns[^1].Number)
            turns[^1] = turns[^1] with { ActiveTime = this.clock.GetElapsedTime(activeSlot.AdmittedTimestamp) };
        return new(worker.Id, worker.ProjectId, worker.Worker.OriginatingSessionId, worker.Worker.OwnerPluginId, worker.Worker.Task,
            worker.Title, worker.Worker.Instructions, worker.Model, worker.Worker.Files with { Roots = Array.AsReadOnly(worker.Worker.Files.Roots.ToArray()) },
            worker.Worker.Policy with { WritableRoots = Array.AsReadOnly(worker.Worker.Policy.WritableRoots.ToArray()) }, worker.Status, worker.Revision,
            worker.Created, Array.AsReadOnly(turns), executor?.RuntimeSnapshot, worker.Worker.Workspace, worker.Worker.OutcomeDelivery,
            worker.Worker.Turns[^1].Outcome?.Diagnostic)
            { Archived = worker.Archived };
    }
    /// <summary>
    /// Exposes the scheduler's current admission pass as a task callers can await.
    /// </summary>
    internal Task WorkerAdmissionPass => this.workers.AdmissionPass;

    /// <summary>
    /// Under roster.Gate, does nothing while admission is held, during shutdown, before queues are
    /// recovered, or when the native session factory or planner is absent. Otherwise it asks the
    /// scheduler to run PumpWorkersAsync. Releasing a slot and enabling a plugin family both call
    /// this.
    /// </summary>
    private void WakeWorkerScheduler()
    {
        using (roster.Gate.EnterScope())
            if (AdmissionHeld || lifetime.ShuttingDown || !lifetime.QueuesRecovered || this.nativeSessionFactory is null || workerPlanner is null) return;
            else workers.Wake(PumpWorkersAsync);
    }

    /// <summary>
    /// Subscribes to settings changes and, when an inference view exists, to inference changes.
    /// When the scheduler declines to keep a new subscription, that subscription is closed rather
    /// than left open.
    /// </summary>
    private async Task ObserveCoreSettingsAsync(CancellationToken cancellationToken)
    {
        if (!this.workers.ObservesSettings)
        {
            var subscription = RegisterBackgroundSource(await settings.SubscribeAsync(CoreSettingChangedAsync, cancellationToken).ConfigureAwait(false));
            if (!this.workers.KeepSettingsSubscription(subscription)) await CloseBackgroundSourceAsync(subscription).ConfigureAwait(false);
        }
        if (this.inferenceView is not null && !this.workers.ObservesInference)
        {
            // An inference change wakes the scheduler first, then refreshes the model lists of
            // open sessions.
            var subscription = RegisterBackgroundSource((IChangeSubscription)await this.inferenceView.Changes.SubscribeChangesAsync(async token =>
            {
                WakeWorkerScheduler();
                await RefreshOpenSessionModelsAsync(token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false));
            if (!this.workers.KeepInferenceSubscription(subscription)) await CloseBackgroundSourceAsync(subscription).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Open native sessions are captured under roster.Gate, and the rest runs outside it. With no
    /// catalog, known is null and every existing selection counts as valid. A session gets a new
    /// model only if it is not a worker, not workspace-blocked, and has no selection or one on an
    /// unknown connection; for example, a selection on "a" with known {"b"} is reapplied.
    /// </summary>
    private async Task RefreshOpenSessionModelsAsync(CancellationToken cancellationToken)
    {
        NativeSession[] open;
        using (roster.Gate.EnterScope())
            open = this.executions.Open().OfType<NativeSession>().ToArray();
        var known = this.modelCatalog is null ? null : (await this.modelCatalog.ListConnectionsAsync(cancellationToken).ConfigureAwait(false)).Select(static connection => connection.ConnectionId).ToHashSet(StringComparer.Ordinal);
        await Task.WhenAll(open.Select(async session =>
        {
            try
            {
                var models = await session.RefreshModelsAsync(cancellationToken).ConfigureAwait(false) ?? [];
                StoredSession? durable;
                using (roster.Gate.EnterScope()) durable = roster.Sessions.GetValueOrDefault(session.Id);
                if (durable is null || durable.WorkspaceBlocked || durable.Kind is ConversationKind.Worker) return;
                if (durable.Model is not { } selection || known is not null && !known.Contains(selection.Route.ConnectionId))
                    await ApplyModelAsync(session, durable, models, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException or OperationCanceledException)
            { Serilog.Log.Debug(exception, "Session {SessionId} kept its model list after a connection change", session.Id); }
        })).ConfigureAwait(false);
    }

    private ValueTask CoreSettingChangedAsync(PluginSettingChanged change, CancellationToken cancellationToken)
    {
        // Only project-scoped changes whose key is one of CoreSettings.ProjectKeys are routed
        // onward; all others are ignored.
        if (change.Context.ProjectId is { } projectId && CoreSettings.ProjectKeys.Contains(change.Key)) ProjectSettingChanged(projectId);
        return ValueTask.CompletedTask;
    }
    private async Task SavePreferenceAsync(string key, string value, CancellationToken cancellationToken)
    {
        // This is a read-modify-write of the whole settings object with no lock held here.
        var current = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        current.Set(key, value);
        await settings.SaveAsync(current, cancellationToken).ConfigureAwait(false);
    }

    private bool WorkerHasResources(Guid id) => this.workers.HasResources(id);
    private bool OwnsWorkerSlot(ScheduledWorker scheduled) => this.workers.OwnsSlot(scheduled);

    /// <summary>
    /// Handles a scheduled worker that never executed. With communication claims, the prompt is
    /// committed with unknown acceptance, as Cancelled if the slot's token was cancelled and Failed
    /// otherwise, and the worker is reread. Without claims, the worker is completed once. It counts
    /// as cancelled if the token was cancelled or its status is Active, and it notifies only when
    /// the store changed.
    /// </summary>
    private async Task<(StoredSession Worker, Action? Notifications)> FinishUnexecutedWorkerAsync(ScheduledWorker scheduled, string diagnostic)
    {
        if (scheduled.CommunicationClaims.Count is not 0)
        {
            await CommitPromptAsync(new ConversationOwner(scheduled.Worker.Id).Id, scheduled.CommunicationClaims,
                new SessionRunResult(InputAcceptance.Unknown,
                    scheduled.Cancellation.Token.IsCancellationRequested ? InputRunOutcome.Cancelled : InputRunOutcome.Failed,
                    diagnostic), null).ConfigureAwait(false);
            var reread = await this.store.ReadWorkerAsync(scheduled.Worker.Id, cancellationToken: default).ConfigureAwait(false);
            return (reread!, PrepareWorkerNotification(reread!));
        }
        var (worker, notify) = await CompleteWorkerOnceAsync(scheduled.Worker.Id, current =>
        {
            // A last turn that already has an outcome yields no plan, so a completion recorded
            // elsewhere is never overwritten.
            if (current.Worker.Turns[^1].Outcome is not null) return null;
            var cancelled = scheduled.Cancellation.Token.IsCancellationRequested || current.Status is SessionStatus.Active;
            return new WorkerCompletion(current.Id, current.Revision,
                cancelled ? InputRunOutcome.Cancelled : InputRunOutcome.Failed,
                cancelled ? "Background worker cancelled before execution." : "Background worker could not start.", diagnostic, null);
        }).ConfigureAwait(false);
        return (worker, notify ? PrepareWorkerNotification(worker) : null);
    }

    /// <summary>
    /// Optimistic concurrency loop: read, let the callback plan a completion at that revision, then
    /// commit. A SessionStoreConcurrencyException retries with a fresh read. Changed is false when
    /// the callback returns no plan or the worker is missing; in the missing case Worker is null.
    /// After a commit, the result is reread, falling back to the session the completion returned.
    /// </summary>
    private async Task<(StoredSession Worker, bool Changed)> CompleteWorkerOnceAsync(Guid workerId,
        Func<StoredSession, WorkerCompletion?> completion)
    {
        while (true)
        {
            var current = await this.store.ReadWorkerAsync(workerId, CancellationToken.None).ConfigureAwait(false);
            if (current is null || completion(current) is not { } plan) return (current!, false);
            try
            {
                var completed = ObserveQueue(await this.store.CompleteWorkerAsync(plan, CancellationToken.None).ConfigureAwait(false));
                await FinishWorkerTaskStatusAsync(workerId).ConfigureAwait(false);
                return (await this.store.ReadWorkerAsync(workerId, default).ConfigureAwait(false) ?? completed, true);
            }
            catch (SessionStoreConcurrencyException) { }
        }
    }

    /// <summary>
    /// A null filter matches everything, so passing no filters selects every worker.
    /// </summary>
    private static bool InWorkerScope(StoredSession worker, Guid? sessionId, Guid? projectId, Guid? workerId) =>
        (sessionId is null || worker.Worker.OriginatingSessionId == sessionId)
        && (projectId is null || worker.ProjectId == projectId)
        && (workerId is null || worker.Id == workerId);

    /// <summary>
    /// The order matters. Active time is checkpointed while the slot still exists, because
    /// CheckpointWorkerActiveTimeAsync looks the slot up. The slot is then released, its
    /// cancellation source disposed and Released signalled, and the scheduler is woken so freed
    /// capacity can be admitted.
    /// </summary>
    private async Task ReleaseWorkerSlotAsync(ScheduledWorker scheduled, bool checkpointActiveTime = true)
    {
        if (checkpointActiveTime) await CheckpointWorkerActiveTimeAsync(scheduled.Worker.Id).ConfigureAwait(false);
        this.workers.ReleaseSlot(scheduled);
        await scheduled.Cancellation.DisposeAsync().ConfigureAwait(false);
        scheduled.Released.TrySetResult();
        WakeWorkerScheduler();
    }

    /// <summary>
    /// Matching slots are cancelled first, then workspace acquisitions and executions are fenced.
    /// Each slot then completes its cancelled acquisition, adding a notification when one is
    /// returned, and is released; maintenance is fenced last. Notifications are collected for the
    /// caller to invoke.
    /// </summary>
    private async Task FenceScheduledWorkersAsync(List<Action> notifications, Guid? sessionId = null, Guid? projectId = null, Guid? workerId = null)
    {
        var affected = this.workers.SlotsWhere(worker => InWorkerScope(worker, sessionId, projectId, workerId));
        await Task.WhenAll(affected.Select(slot => slot.Cancellation.CancelAsync())).ConfigureAwait(false);
        await FenceWorkspaceAcquisitionsAsync(notifications, sessionId, projectId, workerId).ConfigureAwait(false);
        await FenceWorkerExecutionsAsync(notifications, sessionId, projectId, workerId).ConfigureAwait(false);
        foreach (var slot in affected)
        {
            var notification = await CompleteCancelledAcquisitionAsync(slot.Worker.Id).ConfigureAwait(false);
            if (notification is not null) notifications.Add(PrepareWorkerNotification(notification));
            await ReleaseWorkerSlotAsync(slot).ConfigureAwait(false);
        }
        await FenceWorkerMaintenanceAsync(sessionId, projectId, workerId).ConfigureAwait(false);
    }

    /// <summary>
    /// The enabled flag is set under the workflow gate. When disabling, the plugin's Pending and
    /// Active workers are listed under the gate.
    /// </summary>
    internal async Task SetPluginFamilyEnabledAsync(string pluginId, bool enabled, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand(false, false);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        IReadOnlyList<StoredSession> entered = [];
        await this.lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            this.workers.SetFamilyEnabled(pluginId, enabled);
            if (!enabled)
            {
                entered = await this.store.ListWorkersAsync(new BackgroundWorkerQuery(pluginId, Statuses: new HashSet<SessionStatus>
                {
                    SessionStatus.Pending, SessionStatus.Active
                }), CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally { this.lifetime.WorkflowGate.Release(); }
        // Workers are stopped after the gate is released. Each is stopped only if
        // GetBackgroundWorkerAsync still returns a snapshot for it.
        await Task.WhenAll(entered.Select(async worker =>
        {
            if (await GetBackgroundWorkerAsync(worker.Id, authority: null, CancellationToken.None).ConfigureAwait(false) is not null)
                await StopBackgroundWorkerAsync(worker.Id, authority: null, CancellationToken.None).ConfigureAwait(false);
        })).ConfigureAwait(false);
        if (enabled) WakeWorkerScheduler();
        // Human-question sessions for the plugin are touched and their attention refreshed whether
        // the family was enabled or disabled.
        foreach (var session in await this.store.TouchHumanQuestionSessionsAsync(pluginId, CancellationToken.None).ConfigureAwait(false))
            await RefreshQuestionAttentionAsync(session, CancellationToken.None).ConfigureAwait(false);
    }

}
