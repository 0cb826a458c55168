using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

// Background workers share worker-backed StoredSession storage with orchestrated
// communication. SessionManager keeps one live worker runtime here and reuses the
// session runtime tool, permission, and event paths around it.
public sealed partial class SessionManager
{
    /// <summary>
    /// Stops one worker in two phases. Under the workflow gate it records the stop and captures the
    /// worker's execution, slot and acquisition handles. After the gate is released it cancels them
    /// and waits for settlement. Missing workers and owners surface as KeyNotFoundException, which
    /// StopWorkerResourceAsync maps to Unknown.
    /// </summary>
    private async Task<BackgroundWorkerSnapshot> StopWorkerCoreAsync(
        Guid workerId,
        WorkerCommandAuthority? authority,
        WorkerViewStop? view,
        CancellationToken cancellationToken)
    {
        using var command = BeginCommand();
        OwnedWorkerExecution? executionToStop = null;
        OwnedWorkspaceAcquisition? acquisitionToStop = null;
        ScheduledWorker? scheduledToStop = null;
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        StoredSession worker;
        BackgroundWorkerSnapshot committed;
        Action? notification;
        try
        {
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            // Retried until a read-and-commit pass succeeds without a
            // SessionStoreConcurrencyException. Each pass rereads the worker and rechecks
            // authority, view and prompt ownership against the fresh revision.
            while (true)
            {
                worker = await store.ReadWorkerAsync(workerId, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException("The worker does not exist.");
                RequireWorkerAuthority(authority, worker);
                if (view is not null)
                {
                    RequireWorkerView(view, worker);
                }

                // Stop is deliberately an owner mailbox command: edit and prompt mutation also run there,
                // so two independently checked truths cannot interleave through the session file.
                ResolveProjectId(worker.ProjectId, worker.Worker.OriginatingSessionId);
                RequirePromptOwner(worker.Worker.OriginatingSessionId,
                    PromptControlFor(worker.Worker.OriginatingSessionId));
                try
                {
                    // A worker is an ordinary runtime owner below its session. Stop that owner's activity
                    // first so its execution can observe fresh cancellation and settle before one commit
                    // records the direct worker and every still-queued descendant under a new epoch.
                    await SetSessionStatusAsync(
                        new ConversationOwner(workerId), SessionStatus.Stopped, cancellationToken).ConfigureAwait(false);
                    // A last turn that never started and has no outcome would otherwise stay
                    // pending forever. It is recorded as Cancelled at the revision just read, so a
                    // concurrent writer raises the concurrency exception and forces another pass.
                    if (!worker.Worker.Turns[^1].Started.HasValue && worker.Worker.Turns[^1].Outcome is null)
                    {
                        var cancelled = await store.CompleteWorkerAsync(
                            new WorkerCompletion(worker.Id, worker.Revision, InputRunOutcome.Cancelled,
                                "Background worker cancelled before execution.", null, null),
                            cancellationToken).ConfigureAwait(false);
                        worker = ObserveQueue(cancelled);
                    }
                    // Only the local copy is marked Stopped so that snapshot and notification
                    // reflect the stop. The durable status was written by SetSessionStatusAsync
                    // above.
                    worker = worker with { Status = SessionStatus.Stopped };
                    notification = PrepareWorkerNotification(worker);
                    break;
                }
                catch (SessionStoreConcurrencyException)
                {
                    // Execution accounting advanced between the reads. Reclassify from disk instead of
                    // manufacturing sibling truth from the lifecycle snapshot alone.
                }
            }

            // The handles are taken out of the worker tables while the workflow gate is still
            // held. A later worker reusing this identity therefore cannot be caught by the
            // cancellations issued below.
            if (worker.Status == SessionStatus.Stopped)
            {
                // Snapshot closure is part of the same worker-settlement decision. This covers a worker
                // that has accounting but no plugin slot, while its final lifecycle change is still
                // pending; it cannot wait for that unrelated pump to spawn first.
                executionToStop = workers.Execution(worker.Id);
                scheduledToStop = workers.Slot(worker.Id);
                // CloseAcquisition detaches the acquisition here, and
                // SettleStoppedAcquisitionAsync removes it from the table afterwards.
                acquisitionToStop = workers.CloseAcquisition(worker.Id);
            }
            using (roster.Gate.EnterScope())
            {
                // The snapshot is built under the roster gate so it matches the in-memory worker
                // tables at the moment of the stop decision.
                committed = WorkerSnapshotFor(worker)
                    ?? throw new KeyNotFoundException("The worker owner is unavailable.");
            }
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
        // Cancellation runs outside the workflow gate. Callbacks registered on these tokens may
        // need that gate to settle and would deadlock if it were still held.
        if (scheduledToStop is not null)
        {
            ObserveCancellationAsync(scheduledToStop.Cancellation.CancelAsync());
        }
        if (executionToStop is not null)
        {
            ObserveCancellationAsync(executionToStop.Cancellation.CancelAsync());
        }
        if (acquisitionToStop is not null)
        {
            // Fire-and-forget. Acquisition settlement may outlive this call, and its failure is
            // not reported to the stopping caller.
            _ = SettleStoppedAcquisitionAsync(worker.Id, acquisitionToStop);
        }

        // A caller-supplied cancellation may orphan the synchronous wait, but it must not cancel the
        // worker settlement itself. executionToStop was captured under its owner gate so a later worker
        // with the same identity cannot inherit this cancellation.
        await ForWorkerAsync(workerId, CancellationToken.None).ConfigureAwait(false);
        // The parent pump is woken only for a worker whose last turn has an outcome that is
        // delivered on completion. It is skipped during shutdown, when the pump is being torn
        // down.
        if (worker.Worker.Turns[^1].Outcome is not null && worker.Worker.OutcomeDelivery == WorkerOutcomeDelivery.Completion && !lifetime.ShuttingDown)
        {
            // A delayed parent pump must not miss the committed terminal signal. Wake it at both edges of
            // execution settlement; its guarded relay claim and paid-outcome recheck keep redundant wakes
            // idempotent while this narrow window closes.
            await WakePromptPumpAsync(worker.Worker.OriginatingSessionId, PromptControlFor(worker.Worker.OriginatingSessionId))
                .ConfigureAwait(false);
        }
        // Notifications run last, after settlement and outside every gate, so observers see the
        // settled state.
        notification?.Invoke();
        Raise(null, null);
        return committed;
    }

    // The stopped acquisition is disposed (its attempt cancelled and awaited, its resources released)
    // and leaves the worker table whether that succeeded or failed.
    private async Task SettleStoppedAcquisitionAsync(Guid workerId, OwnedWorkspaceAcquisition acquisition)
    {
        try
        {
            await acquisition.Operation.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            workers.ForgetAcquisition(workerId, acquisition, lifecycleSettled: true);
        }
    }

    /// <summary>
    /// Maps a worker stop onto a resource-level result. Stopped means no tracked resources remain,
    /// Unavailable means some are still held, and SessionMissing means the worker was not found.
    /// </summary>
    private async Task<BackgroundStopResult> StopWorkerResourceAsync(
        Guid workerId,
        CancellationToken cancellationToken)
    {
        try
        {
            await StopBackgroundWorkerAsync(workerId, null, cancellationToken).ConfigureAwait(false);
            // HasResources is sampled after the stop returns. Resources that are still settling
            // asynchronously therefore report Requested rather than Exited.
            return new BackgroundStopResult(workers.HasResources(workerId)
                ? BackgroundStopStatus.Requested
                : BackgroundStopStatus.Exited, null);
        }
        catch (KeyNotFoundException)
        {
            return new BackgroundStopResult(BackgroundStopStatus.Unknown, "The worker is unavailable.");
        }
    }

    /// <summary>
    /// Checks the start under the workflow gate. The gate is then released: the worker's workspace
    /// is cut and the worker planned and created outside it, and CreateBackgroundWorkerAsync repeats
    /// its own guards before it commits.
    /// </summary>
    internal async Task<Guid> StartBackgroundWorkerAsync(
        string pluginId,
        BackgroundWorkerRequest request,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
    {
        WorkerCreationPlanner planner;
        Guid workerId;
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            // The planner is read once into a local, so the rest of this call uses one consistent
            // instance even if the field changes.
            planner = workerPlanner!;
            if (planner is null)
            {
                throw new InvalidOperationException("The background worker creation service is not configured.");
            }
            // Cheap preconditions fail the caller immediately; none of them reserves repository resources
            // or runnable capacity.
            RequireWorkerStartAuthority(authority, pluginId, request);
            RequireWorkerFamilyEnabled(pluginId);
            // The identity is created before the workspace path is resolved because the path is
            // derived from it.
            workerId = Guid.NewGuid();
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
        // A worker that names no workspace gets one cut from its origin's repositories (none when the
        // origin has none).
        var workspace = request.Workspace is null
            ? await ProvisionWorkerWorkspaceAsync(request.OriginatingSessionId, workerId, cancellationToken)
                .ConfigureAwait(false)
            : null;
        return await CreateBackgroundWorkerAsync(
            pluginId, workspace, workerId, request, planner, authority, cancellationToken)
            .ConfigureAwait(false);
    }

    // Builder Submission cannot drop or weaken its caller-named RW split-brain mount. Builder and Browser
    // sandboxes still do not inherit the parent's OS sandbox scope.
    private static ExecutionPolicy WithWorkerFolder(ExecutionPolicy policy, string folder)
        => policy with
        {
            WritableRoots = policy.Mode == PermissionMode.Builder
                ? [.. policy.WritableRoots, folder]
                : policy.WritableRoots,
            ReadableRoots = policy.ReadableRoots is null ? null : [.. policy.ReadableRoots, folder],
        };

    internal async Task<StoredSession> ExecuteWorkerAsync(
        Guid workerId,
        long expectedRevision,
        Guid runId,
        CancellationToken cancellationToken = default)
    {
        // An empty run identity is rejected because it would be indistinguishable from an unset
        // one in fencing and intervention matching.
        if (runId == Guid.Empty)
        {
            throw new ArgumentException("A run identity cannot be empty.", nameof(runId));
        }
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Action notification;
        SessionWorkers.WorkerActivity activity;
        OwnedWorkerExecution owned;
        try
        {
            if (nativeSessionFactory is null)
            {
                throw new InvalidOperationException("The worker runtime factory is not configured.");
            }
            var worker = await ReadWorkerForStageAsync(
                    workerId, expectedRevision, runId, "execution", cancellationToken)
                .ConfigureAwait(false);
            // Execution needs an Activating, Idle, Queued or Stopped worker whose workspace acquisition is already
            // Confirmed. Preparing or released workspaces are refused.
            if (worker.Status is not (SessionStatus.Activating or SessionStatus.Idle or SessionStatus.Queued or SessionStatus.Stopped) ||
                worker.Worker!.Workspace.Acquisition != WorkerWorkspaceAcquisitionState.Confirmed)
            {
                throw new InvalidOperationException("Worker execution requires admitted work with an acquired workspace.");
            }
            // A worker owns at most one live execution. A second call is refused rather than
            // queued.
            if (workers.HasExecution(workerId))
            {
                throw new InvalidOperationException("The worker already owns an execution.");
            }
            var lifecycle = await RequireSessionLifecycleAsync(
                new ConversationOwner(workerId), cancellationToken).ConfigureAwait(false);
            // Stop suspends worker communication without promising outcome redelivery. Only real recovered
            // claims keep a stopped worker eligible to bind its restored mailbox into a fresh turn epoch.
            IReadOnlyList<StoredPromptClaim> communicationClaims =
                workers.Slot(workerId)?.CommunicationClaims ?? [];
            // A stopped lifecycle may run only when the slot carries recovered communication
            // claims. With no claims, a stopped worker is refused.
            if (lifecycle.Status == SessionStatus.Stopped && communicationClaims.Count == 0)
            {
                throw new InvalidOperationException("The session is stopped.");
            }
            owned = new OwnedWorkerExecution(worker, runId) { CommunicationClaims = communicationClaims };
            // Registration happens under the roster gate so that fence and stop scans see the
            // execution before it starts running.
            using (roster.Gate.EnterScope()) workers.AddExecution(owned);
            notification = PrepareWorkerNotification(worker);
            activity = workers.BeginActivity();
            // The execution starts in the background while the gate is held. The caller waits for
            // its result only after the gate is released, because settlement itself needs the
            // gate.
            StartWorkerActivity(() => RunOwnedWorkerAsync(owned));
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
        using (activity)
        {
            notification();
            // The result is the committed worker produced by settlement, not the snapshot read
            // here.
            return await owned.Settled.Task.ConfigureAwait(false);
        }
    }

    // Reads a worker for one stage of its scheduled run: the worker must still be at the revision the
    // run last saw, and its slot must belong to that run.
    private async Task<StoredSession> ReadWorkerForStageAsync(
        Guid workerId, long expectedRevision, Guid runId, string stage, CancellationToken cancellationToken)
    {
        var worker = await store.ReadWorkerAsync(workerId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The worker does not exist.");
        if (worker.Revision != expectedRevision)
        {
            throw new SessionStoreConcurrencyException($"The worker changed before its {stage} stage.");
        }
        if (workers.Slot(workerId)?.RunId != runId)
        {
            throw new InvalidOperationException($"The worker's {stage} stage does not belong to its scheduled run.");
        }
        return worker;
    }

    /// <summary>
    /// Finalization is serialized per execution. Without retry, a result whose earlier commit
    /// attempt failed is refused instead of being committed again.
    /// </summary>
    private async Task<StoredSession> FinalizeWorkerExecutionAsync(OwnedWorkerExecution owned, bool retry)
    {
        await owned.Finalization.WaitAsync().ConfigureAwait(false);
        try
        {
            if (owned.Runtime is { } runtime)
            {
                await CloseAsync(runtime, true).ConfigureAwait(false);
            }
            await owned.Cancellation.DisposeAsync().ConfigureAwait(false);
            if (owned.CommunicationClaims.Count != 0 && owned.Committed is null)
            {
                if (!retry && owned.TurnSettleAttempted)
                {
                    throw new InvalidOperationException(
                        "Worker reply persistence failed; its result is retained without replay.", owned.Failure);
                }
                owned.TurnSettleAttempted = true;
                await CommitPromptAsync(owned.Worker.Id, owned.CommunicationClaims, owned.Result, owned)
                    .ConfigureAwait(false);
                owned.Committed = await store.ReadWorkerAsync(owned.Worker.Id).ConfigureAwait(false);
            }
            if (owned.Committed is null)
            {
                if (!retry && owned.Completion is not null)
                {
                    throw new InvalidOperationException(
                        "Worker completion failed; its result is retained without replay.", owned.Failure);
                }
                await CommitWorkerExecutionAsync(owned, requireIdle: true).ConfigureAwait(false);
                // A first commit that requires idle and leaves nothing committed is followed by
                // one attempt without the idle requirement.
                if (owned.Committed is null)
                {
                    await CommitWorkerExecutionAsync(owned, requireIdle: false).ConfigureAwait(false);
                }
            }
            if (owned.CommunicationClaims.Count == 0)
            {
                await FinishWorkerTaskStatusAsync(owned.Worker.Id).ConfigureAwait(false);
            }
            StoredSession committed = await store.ReadWorkerAsync(owned.Worker.Id).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker disappeared before settlement.");
            owned.Committed = committed;
            ChangeScopeOwners(() => roster.RememberSession(committed));
            return committed;
        }
        finally
        {
            owned.Finalization.Release();
        }
    }

    /// <summary>
    /// Closes every live execution in scope. Each is marked Closing under the roster gate before it
    /// is cancelled, so its own notification and forget steps defer to this fence.
    /// </summary>
    private async Task FenceWorkerExecutionsAsync(
        List<Action> notifications,
        Guid? sessionId = null,
        Guid? projectId = null,
        Guid? workerId = null)
    {
        OwnedWorkerExecution[] executions;
        using (roster.Gate.EnterScope())
        {
            executions = workers.ExecutionsWhere(worker => InWorkerScope(worker, sessionId, projectId, workerId));
            foreach (var execution in executions)
            {
                execution.Closing = true;
            }
        }
        await Task.WhenAll(executions.Select(async owned =>
        {
            await owned.Cancellation.CancelAsync().ConfigureAwait(false);
            try
            {
                // Execution failures are ignored here because FinalizeWorkerExecutionAsync with
                // retry settles any leftover state.
                await owned.Settled.Task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The finalization below settles whatever the execution left behind.
            }
            var settled = await FinalizeWorkerExecutionAsync(owned, retry: true).ConfigureAwait(false);
            var notification = PrepareWorkerCompletionNotification(owned, settled, lifecycleSettled: true);
            if (notification is not null)
            {
                // The per-execution lambdas run concurrently, so the shared list is locked.
                lock (notifications)
                {
                    notifications.Add(notification);
                }
            }
            ForgetWorkerExecution(owned, lifecycleSettled: true);
        })).ConfigureAwait(false);
    }

    private Action? PrepareWorkerCompletionNotification(
        OwnedWorkerExecution owned,
        StoredSession settled,
        bool lifecycleSettled)
    {
        using (roster.Gate.EnterScope())
        {
            // && binds tighter than ||. A completion notifies only once, and a closing execution
            // notifies only from the lifecycle-settled path.
            if (owned.CompletionObserved || owned.Closing && !lifecycleSettled)
            {
                return null;
            }
            owned.CompletionObserved = true;
            return PrepareWorkerNotification(settled);
        }
    }

    private void ForgetWorkerExecution(OwnedWorkerExecution owned, bool lifecycleSettled = false)
    {
        using (roster.Gate.EnterScope())
        {
            if (owned.Closing && !lifecycleSettled)
            {
                return;
            }
            workers.ForgetExecution(owned);
        }
    }

    /// <summary>
    /// Runs in two gated phases separated by maintenance. A stopped worker releases its slot and
    /// returns early; any other worker runs maintenance, then is archived and releases its slot.
    /// </summary>
    private async Task CompleteScheduledWorkerAsync(ScheduledWorker scheduled)
    {
        OwnedWorkerMaintenance? maintenance = null;
        Action? pausedNotification = null;
        await lifetime.WorkflowGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Release-if-idle state and terminal/idle queue movement are one owner-consistency edge. Claim
            // if-idle may run between a terminal write and this callback; settling after it would free an
            // admission-owned slot by this worker's identity.
            if (!OwnsWorkerSlot(scheduled) || WorkerHasResources(scheduled.Worker.Id))
            {
                return;
            }
            StoredSession worker = await store.ReadWorkerAsync(scheduled.Worker.Id).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker disappeared before archival.");
            if (worker.Status == SessionStatus.Stopped)
            {
                await ReleaseWorkerSlotAsync(scheduled, true).ConfigureAwait(false);
                worker = await store.ReadWorkerAsync(worker.Id).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException("The worker disappeared before slot release.");
                pausedNotification = PrepareWorkerNotification(worker);
            }
            else
            {
                var runId = Guid.NewGuid();
                // The plugin retirement timeout is the grace period for workspace maintenance.
                var grace = await settings.ReadPluginRetirementTimeoutAsync().ConfigureAwait(false);
                maintenance = BeginWorkerMaintenanceUnderGate(worker, runId, grace);
            }
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
        if (pausedNotification is not null)
        {
            pausedNotification();
            return;
        }
        if (maintenance is not null)
        {
            await maintenance.Settled.ConfigureAwait(false);
        }
        Action? notification = null;
        await lifetime.WorkflowGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked because the gate was released while maintenance ran.
            if (!OwnsWorkerSlot(scheduled) || WorkerHasResources(scheduled.Worker.Id))
            {
                return;
            }
            StoredSession worker = await store.ReadWorkerAsync(scheduled.Worker.Id).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker disappeared before archival.");
            await CheckpointWorkerActiveTimeAsync(worker.Id).ConfigureAwait(false);
            worker = await store.ReadWorkerAsync(worker.Id).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker disappeared before archival.");
            // A stopped worker is left unarchived; only its slot is released.
            StoredSession settled = worker.Status == SessionStatus.Stopped
                ? worker
                : await store.ArchiveWorkerAsync(worker.Id, worker.Revision).ConfigureAwait(false);
            notification = PrepareWorkerNotification(settled);
            await ReleaseWorkerSlotAsync(scheduled, false).ConfigureAwait(false);
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
        notification?.Invoke();
    }

    /// <summary>
    /// Settles and archives each worker started from the session. An unfinished turn without
    /// resources is completed as an Error, maintenance is then awaited, and the worker is archived
    /// at its latest revision.
    /// </summary>
    private async Task ArchiveSessionWorkersAsync(
        Guid sessionId,
        List<Action> notifications,
        CancellationToken cancellationToken)
    {
        var grace = await settings.ReadPluginRetirementTimeoutAsync(cancellationToken).ConfigureAwait(false);
        // Worker-backed sessions are never exposed as ordinary sessions, but their lifetime is still owned by
        // the recoverable session being archived. Settle pending input and release maintenance resources
        // before the worker row joins its parent's archived family.
        var workerRows = (await store.ListAllSessionsAsync(cancellationToken).ConfigureAwait(false))
            .Where(candidate => candidate.Worker is not null &&
                candidate.Worker.OriginatingSessionId == sessionId);
        foreach (var candidate in workerRows)
        {
            StoredSession worker = await store.ReadWorkerAsync(candidate.Id, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker disappeared before archival.");
            if (worker.Worker!.Turns[^1].Outcome is null && !WorkerHasResources(worker.Id))
            {
                (StoredSession completed, bool changed) = await CompleteWorkerOnceAsync(worker.Id, current =>
                    current.Worker!.Turns[^1].Outcome is null
                        ? new WorkerCompletion(current.Id, current.Revision, InputRunOutcome.Error,
                            "Background worker interrupted.",
                            "The turn ended without a result and was settled when its session was archived.", null)
                        : null).ConfigureAwait(false);
                if (changed)
                {
                    notifications.Add(PrepareWorkerNotification(completed));
                    worker = completed;
                }
            }

            OwnedWorkerMaintenance? maintenance = BeginWorkerMaintenanceUnderGate(
                worker, Guid.NewGuid(), grace);
            if (maintenance is not null)
            {
                await maintenance.Settled.ConfigureAwait(false);
            }
            worker = await store.ReadWorkerAsync(worker.Id, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker disappeared before archival.");
            notifications.Add(PrepareWorkerNotification(
                await store.ArchiveWorkerAsync(worker.Id, worker.Revision, cancellationToken).ConfigureAwait(false)));
        }
    }

    // A parent owner that stops, archives, deletes its project, or detects a split brain first finishes
    // already-running worker-maintenance attempts. A faulted attempt then receives one fresh run.
    private OwnedWorkerMaintenance? BeginWorkerMaintenanceUnderGate(
        StoredSession worker,
        Guid runId,
        TimeSpan grace)
    {
        // Maintenance is skipped when there is no planner, the last turn has no outcome, or the
        // workspace is already removed.
        if (workerPlanner is null || worker.Worker?.Turns[^1].Outcome is null
            || worker.Worker.Workspace.Cleanup == WorkerWorkspaceCleanupState.Removed)
        {
            return null;
        }
        OwnedWorkerMaintenance owned;
        using (roster.Gate.EnterScope())
        {
            if (workers.Maintenance(worker.Id) is { } current)
            {
                // An existing attempt is reused. A faulted one is restarted in place, so callers
                // await the fresh Settled task.
                if (current.Settled.IsFaulted)
                {
                    RunWorkerMaintenanceAttempt(current);
                }
                return current;
            }
            owned = new OwnedWorkerMaintenance(worker, new WorkerWorkspaceMaintenanceRun(
                store, worker, runId, fileScopes, policies.Writer, processProvider, workerPlanner.Git, grace));
            workers.AddMaintenance(owned);
        }
        RunWorkerMaintenanceAttempt(owned);
        return owned;
    }

    /// <summary>
    /// Replaces Settled with a new task, so earlier awaiters keep the old result while new ones see
    /// this attempt.
    /// </summary>
    private Task RunWorkerMaintenanceAttempt(OwnedWorkerMaintenance owned)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        owned.Settled = completion.Task;
        StartWorkerActivity(() => RunWorkerMaintenanceAsync(owned, completion));
        return completion.Task;
    }

    private async Task RunWorkerMaintenanceAsync(
        OwnedWorkerMaintenance owned,
        TaskCompletionSource completion)
    {
        Action? notification = null;
        try
        {
            var cleanup = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            StoredSession? recorded = null;
            // Maintenance runs on the mutation queue. Whether the workspace path is still claimed
            // decides how the operation treats it.
            Enqueue(async () =>
            {
                bool reserved = await IsWorkspaceClaimedAsync(
                        ToolPaths.Real(owned.Worker.Worker!.Workspace.IntendedPath), [], CancellationToken.None)
                    .ConfigureAwait(false);
                recorded = await owned.Operation.ExecuteAsync(reserved).ConfigureAwait(false);
            }, static _ => { }, cleanup);
            await cleanup.Task.ConfigureAwait(false);
            await owned.Operation.DisposeAsync().ConfigureAwait(false);
            notification = PrepareWorkerNotification(recorded!);
            workers.ForgetMaintenance(owned);
            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            // On failure the maintenance stays registered, so the next Begin or fence call retries
            // it.
            completion.TrySetException(ex);
            ReportWorkerSchedulingFailure(owned.Worker.Id, owned.Worker.Worker!.OriginatingSessionId, ex);
            return;
        }
        notification?.Invoke();
        Raise(null, null);
    }

    private async Task FenceWorkerMaintenanceAsync(
        Guid? sessionId,
        Guid? projectId,
        Guid? workerId = null)
    {
        IReadOnlyList<OwnedWorkerMaintenance> maintenance =
            workers.MaintenanceWhere(worker => InWorkerScope(worker, sessionId, projectId, workerId));
        await Task.WhenAll(maintenance.Select(async owner =>
        {
            try
            {
                await owner.Settled.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A faulted attempt is rerun once and awaited. A second failure propagates out of
                // WhenAll.
                await RunWorkerMaintenanceAttempt(owner).ConfigureAwait(false);
            }
        })).ConfigureAwait(false);
    }
}
