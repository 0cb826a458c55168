using System.Collections.Concurrent;
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Owns the agent sessions for the running process.
/// </summary>
/// <remarks>
/// <para>
/// Every collaborator shares one peer-level <see cref="SessionsLifetime"/> and a domain surface: executions and
/// shutdown in <see cref="Sessions.SessionExecutions"/>, the roster and selection in <see cref="Sessions.SessionRoster"/>,
/// prompt ownership in <see cref="Sessions.SessionScopePolicies"/>, and working-state fences for destructive operations
/// and upgrades. Public operations enter a command activity before a shutdown, upgrade, or replacement fence can be
/// accepted; a fence closes that gate, waits for earlier activity, and only then performs the exclusive work.
/// </para>
/// <para>
/// The manager never holds
/// <see cref="Sessions.SessionRoster.Gate"/> while awaiting native work or another gate.
/// </para>
/// </remarks>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    // Worker admission checks these again inside its exact scheduling transaction.
    private void RequireWorkerFamilyEnabled(string pluginId)
    {
        if (workers.IsFamilyDisabled(pluginId))
        {
            throw new InvalidOperationException("This plugin family is disabled for worker admission.");
        }
    }

    private void ReportWorkerSchedulingFailure(Guid? workerId, Guid? sessionId, Exception error)
    {
        var details = LiveDiagnostics.ExceptionText(error);
        Serilog.Log.Error(
            "Worker {WorkerId} scheduling requires reconciliation ({ErrorDetails})",
            workerId,
            details);
        if (sessionId is not { } owner)
        {
            return;
        }

        ReportStoreError(
            owner,
            "Worker scheduling requires reconciliation; it failed " + ExceptionLogText.Cause(error));
        Raise();
    }

    // This is only a bounded observation. It never fences workflow/compaction work and never retains a reference to a
    // durable worker document while enumerating roster children. A reader that wins a JSON revision between those two
    // phases is a valid snapshot by its own revision and advances that worker's Loaded generation instead of truncating.
    public async Task<WorkerListViewSnapshot> ReadWorkerListViewAsync(
        Guid parentId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        if (parentId == Guid.Empty)
        {
            throw new ArgumentException("A parent identity cannot be empty.", nameof(parentId));
        }

        // The workflow gate is held across the store reads and the roster capture so the listed
        // workers, their queues and the loaded-slot comparison belong to one observation; it is
        // released in the finally even when a read throws or the token is cancelled.
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        var found = await store.ListWorkersAsync(
                new(OriginatingSessionId: parentId, Statuses: Enum.GetValues<SessionStatus>().ToHashSet()),
                cancellationToken)
            .ConfigureAwait(false);
        // Only unarchived workers waiting for their parent have their queue read, so the number of
        // extra store reads is bounded by those workers rather than by the whole list.
        var questionHeld = new HashSet<Guid>();
        foreach (var worker in found.Where(
            worker => !worker.Archived && worker.Status == SessionStatus.WaitingForParent))
        {
            var queue = await store.ReadQueueAsync(new(worker.Id), cancellationToken)
                .ConfigureAwait(false);
            if (queue.QuestionHeld)
            {
                questionHeld.Add(worker.Id);
            }
        }

        // The roster gate is entered only after every awaited read has finished, because the
        // manager never holds it while awaiting.
        using (roster.Gate.EnterScope())
        {
            // Rows are ordered by creation time, with the Id breaking ties, so two snapshots of
            // the same workers list them in the same order. A worker whose snapshot cannot be
            // built is dropped by OfType rather than shown as an empty row.
            var rows = found
                .OrderBy(worker => worker.Created)
                .ThenBy(worker => worker.Id)
                .Select(worker => WorkerSnapshotFor(worker) is not { } row
                    ? null
                    : new WorkerListViewRow(
                        row,
                        workers.Slot(worker.Id) is { } slot
                            && slot.Worker.Worker.Turns[^1].Number
                                == worker.Worker.Turns[^1].Number)
                    {
                        QuestionHeld = questionHeld.Contains(worker.Id),
                    })
                .OfType<WorkerListViewRow>()
                .ToArray();
            // The publication sequence is incremented under the roster gate, so each snapshot from
            // this publisher carries a strictly increasing number.
            return new WorkerListViewSnapshot(
                workerViewPublisherId,
                ++workerViewPublicationSequence,
                clock.GetUtcNow(),
                Array.AsReadOnly(rows));
        }
        }
        finally { lifetime.WorkflowGate.Release(); }
    }

    // One command/workflow transaction composes immutable worker metadata, an immutable selected page, and a captured
    // loaded revision. The caller proves its complete retained snapshot and never rebuilds an identity from a trimmed
    // slice. Stop remains exact-Worker and Retry remains absent for every worker.
    public async Task<WorkerViewSnapshot> ReadWorkerViewAsync(
        Guid workerId,
        TranscriptPage page,
        CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        ArgumentNullException.ThrowIfNull(page);
        // Only an unfiltered newest-first page of 1 to ChatHistoryPage entries is accepted; a zero
        // or negative limit, an oldest-first page, or a tool filter is rejected before any gate is
        // taken.
        if (page.Limit is < 1 or > ChatHistoryPage || !page.NewestFirst
            || page.ToolId is not null)
        {
            throw new ArgumentException(
                "Worker viewing requires an unfiltered newest-first page of 1–200 entries.", nameof(page));
        }

        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        // A missing worker surfaces as KeyNotFoundException. A worker whose parent snapshot cannot
        // be built is reported the same way further down.
        var worker = await store.ReadWorkerAsync(workerId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The worker does not exist.");
        var owner = new ConversationOwner(worker.Id);
        var history = await store.ReadTranscriptAsync(
            owner,
            page,
            toolFeature: null,
            cancellationToken).ConfigureAwait(false);
        var context = await store.ReadConversationContextAsync(owner, cancellationToken).ConfigureAwait(false);
        ConversationTranscriptSnapshot? captured;
        BackgroundWorkerSnapshot immutableWorker;
        using (roster.Gate.EnterScope())
        {
            immutableWorker = WorkerSnapshotFor(worker)
                ?? throw new KeyNotFoundException("The worker's parent does not exist.");
            // The captured immutable page/queue above are paired with this revision; this capture never re-reads JSON.
            captured = OpenSession(workerId)?.CaptureTranscript();
        }

        // This increments the same publication sequence as the list view, so list and detail
        // snapshots share one ordering for this publisher.
        return new WorkerViewSnapshot(
            workerViewPublisherId,
            ++workerViewPublicationSequence,
            immutableWorker,
            Array.AsReadOnly(history.Entries.OrderBy(entry => entry.Sequence)
                .Select(ToWorkerViewMessage).ToArray()),
            history.NextCursor,
            captured) { Questions = context.OpenQuestions };
        }
        finally { lifetime.WorkflowGate.Release(); }
    }

    // Each ordered tool line is paired by its durable call Id rather than by adjacency. A stable native Claude call
    // Id lets the renderer recognise a returning read and draw it collapsed.
    private static ChatMessage ToWorkerViewMessage(StoredTranscriptEntry entry)
    {
        // SingleOrDefault throws when an entry carries more than one tool result, so each stored
        // entry is expected to hold at most one.
        var result = entry.ToolResults.SingleOrDefault();
        return new ChatMessage(
            entry.Role,
            entry.Text,
            entry.Id,
            null,
            entry.Response?.Id,
            result?.Id,
            result is null ? null : new ChatToolResult(
                result.RunId, result.CallId, result.Result, result.OmittedContent),
            entry.Role == "tool-call"
                ? ChatToolCall.FromText(entry.Text)
                : null)
        {
            Sequence = checked((int)entry.Sequence),
            Provenance = entry.Provenance,
            Previews = entry.Previews,
        };
    }

    public async Task StopWorkerFromViewAsync(
        WorkerViewStop request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The identity and revision checks run before any gate is taken. A revision of zero is
        // accepted; only a negative one is refused.
        if (request.WorkerId == Guid.Empty || request.ParentId == Guid.Empty
            || request.ExpectedRevision < 0)
        {
            throw new ArgumentException(
                "The worker Stop has invalid identity or state.", nameof(request));
        }

        await StopWorkerCoreAsync(request.WorkerId, default, request, cancellationToken)
            .ConfigureAwait(false);
    }

    private void RequireWorkerView(WorkerViewStop request, StoredSession worker)
    {
        using (roster.Gate.EnterScope())
        {
            // Both the current selection and the worker's originating session must equal the
            // parent in the request. A control captured for a parent that is no longer selected is
            // refused even when the worker itself is unchanged.
            if (roster.Selected != request.ParentId
                || worker.Worker.OriginatingSessionId != request.ParentId)
            {
                throw new InvalidOperationException(
                    "Only a worker of the currently selected parent can be controlled. Refresh the Workers view.");
            }

            // X4 observes/proves only a successful/failed fresh read. This exact control still needs its selected
            // parent most-recent loaded-ready action epoch before either prompt-owned or worker-only cancellation.
            RequirePromptOwner(request.ParentId, PromptControlFor(request.ParentId));

            // The worker Id and revision are compared last, after the prompt-owner check, so a
            // changed worker is always reported as stale rather than controlled.
            if (worker.Id != request.WorkerId || worker.Revision != request.ExpectedRevision)
            {
                throw new InvalidOperationException(
                    "The worker changed after this control was captured. Refresh the Workers view.");
            }
        }
    }

    // Acquisition is represented by its own uncounted attempt. Once it calls the operation it cannot admit a terminal
    // transition, even if the private queue fence has not closed yet. One exact Cancel chooses either the native Stop or
    // the terminal cancellation, and Close/resume observes the attempt's settled resource/result.
    internal async Task<StoredSession> AcquireWorkerWorkspaceAsync(
        Guid workerId,
        long expectedRevision,
        Guid runId,
        ICoreGit git,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(git);
        // A negative expected revision is rejected before the workflow gate is awaited.
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        // Revalidation, interrupted recovery, and the serialized Enqueue publication use this same barrier.
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        OwnedWorkspaceAcquisition owned;
        StoredSession worker;
        SessionWorkers.WorkerActivity activity;
        try
        {
            worker = await ReadWorkerForStageAsync(
                    workerId, expectedRevision, runId, "workspace", cancellationToken)
                .ConfigureAwait(false);
            // At most one acquisition attempt may exist per worker at a time; a second attempt
            // fails while the first is still registered.
            if (workers.HasAcquisition(workerId))
            {
                throw new InvalidOperationException(
                    "The worker already owns an acquisition attempt.");
            }

            var timeout = await settings.ReadPluginRetirementTimeoutAsync(cancellationToken)
                .ConfigureAwait(false);
            var cancellation = new WorkerWorkspaceAcquisitionRun(
                store,
                worker,
                runId,
                fileScopes,
                policies.Writer,
                processProvider,
                git,
                timeout,
                FinishWorkerWorkspaceAsync);
            owned = new(worker, cancellation);
            // A later Stop against the same started worker is the unchanged uncounted terminalization path.
            workers.AddAcquisition(owned);
            activity = workers.BeginActivity();
            // The local is cleared so that, if acquisition throws, no pre-acquisition copy can be
            // returned; it is reassigned only from the operation's result.
            worker = null;
        }
        finally { lifetime.WorkflowGate.Release(); }

        using (activity)
        {
            try
            {
                // The operation is started before Entered is awaited, so the entered notification
                // fires while acquisition is still running rather than after it finishes.
                var acquisition = owned.Operation.AcquireAsync(cancellationToken);
                var entered = await owned.Operation.Entered.ConfigureAwait(false);
                if (entered is not null)
                {
                    PrepareWorkerNotification(entered)();
                }

                worker = await acquisition.ConfigureAwait(false);
            }
            finally
            {
                // Disposal, forgetting the attempt and the worker follow-up run whether
                // acquisition succeeds, fails or is cancelled, so an attempt never stays
                // registered.
                await owned.Operation.DisposeAsync().ConfigureAwait(false);
                ForgetWorkspaceAcquisition(workerId, owned);
                // Never capture ambient cancellation: an already-cancelled caller is also one of the
                // deterministic lifecycles that must record its outcome instead of leaking Running.
                await ForWorkerAsync(workerId, CancellationToken.None).ConfigureAwait(false);
            }

            // This point is reached only when acquisition returned; a throw skips the notification
            // and Raise and propagates after the cleanup above.
            PrepareWorkerNotification(worker)();
            Raise();
            return worker;
        }
    }

    // The queue actor owns publication order. Enter/hold/revalidate are observed before/after the private
    // Claude-history attempt, and the durable Starting→Running write follows with no awaited work between them.
    private async Task<StoredSession> FinishWorkerWorkspaceAsync(
        StoredSession entered, WorkerWorkspaceAcquisition observation)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        StoredSession? saved = null;
        // The write runs on the serialized queue. The method waits on the completion source and
        // not on the queued delegate, so its order relative to other queued store writes is kept.
        Enqueue(async () =>
        {
            saved = await store.FinishWorkerWorkspaceAsync(entered.Id, entered.Revision, observation, CancellationToken.None)
                .ConfigureAwait(false);
            RememberSession(saved);
        }, error => ReportStoreError(entered.Id, error), completion);

        await completion.Task.ConfigureAwait(false);
        return saved!;
    }

    // First waits for every scoped attempt's own SDK, broker, owner, and pin operations to
    // settle. Only then is a live handler's privilege retired/revoked through the one shared actor path. A byte
    // handler or open resource remains explicit Unsettled rather than being reported as settled or dropped silently.
    private async Task FenceWorkspaceAcquisitionsAsync(
        List<Action> notifications,
        Guid? sessionId = null, Guid? projectId = null, Guid? workerId = null)
    {
        OwnedWorkspaceAcquisition[] selected;
        // Closing is set for every selected attempt under the roster gate before any disposal is
        // awaited, so each one is marked before its operation is torn down.
        using (roster.Gate.EnterScope())
        {
            selected = workers.AcquisitionsWhere(worker => InWorkerScope(worker, sessionId, projectId, workerId));
            foreach (var owner in selected)
            {
                owner.Closing = true;
            }
        }

        // All selected attempts are disposed and completed concurrently, which is why appends to
        // the shared notification list are locked.
        await Task.WhenAll(selected.Select(async owner =>
        {
            await owner.Operation.DisposeAsync().ConfigureAwait(false);
            // The cancelled outcome is written only when the worker's last turn has no outcome
            // yet. A worker that already finished returns null and produces no notification, but
            // its attempt is still forgotten.
            var settled = await CompleteCancelledAcquisitionAsync(owner.Worker.Id).ConfigureAwait(false);
            if (settled is not null)
            {
                var notification = PrepareWorkerNotification(settled);
                lock (notifications)
                {
                    notifications.Add(notification);
                }
            }

            // Attempts forgotten by the fence pass lifecycleSettled true, unlike the normal
            // acquisition path, which uses the default false.
            ForgetWorkspaceAcquisition(owner.Worker.Id, owner, lifecycleSettled: true);
        })).ConfigureAwait(false);
    }

    private async Task<StoredSession?> CompleteCancelledAcquisitionAsync(Guid workerId)
    {
        // Exact worker CAS, its one owned Material delta, its own source retention rows, and its pin
        // release enter this exclusive outcome. The worker operation and different worker remain unchanged or bounded.
        var capability = await CompleteWorkerOnceAsync(
                workerId,
                worker => worker.Worker.Turns[^1].Outcome is null
                    ? new(
                        worker.Id,
                        worker.Revision,
                        InputRunOutcome.Cancelled,
                        "Background worker cancelled.",
                        "Workspace acquisition resources settled before cancellation completed.",
                        null)
                    : null)
            .ConfigureAwait(false);
        var updated = capability.Worker;
        // The losing side of the compare-and-set returns null and leaves the roster untouched;
        // only the winner records the updated worker.
        if (!capability.Changed)
        {
            return null;
        }

        using (roster.Gate.EnterScope())
        {
            roster.RememberSession(updated);
        }

        return updated;
    }

    // Remove only the uncounted acquisition owner the lease observed. A contiguous bounded trust growth is exact;
    // Unknown ownership remains Unsettled and demand-visible in the owner and its cost in the closed guard, never Settled.
    private void ForgetWorkspaceAcquisition(
        Guid workerId, OwnedWorkspaceAcquisition owner, bool lifecycleSettled = false)
    {
        workers.ForgetAcquisition(workerId, owner, lifecycleSettled);
    }


    /// <summary>Whether new prompts are currently paused behind a promised work-stop.</summary>
    public WorkStopView? CurrentWorkStop
    {
        get
        {
            OpenWorkStop? open;
            WorkStopState state;
            using (roster.Gate.EnterScope())
            {
                open = workStop;
                // State is read under the same gate as the fence reference, so the view never
                // pairs one fence's Id with another's state. Stopping is only a placeholder when
                // no fence is open, and that case returns null anyway.
                state = open?.State ?? WorkStopState.Waiting;
            }

            return open is null ? null : new(
                open.Id,
                open.Operation,
                open.Label,
                state,
                open.Sessions.Where(IsRunning).Select(OwnerTitle).ToArray(),
                open.OffersProceedNow);
        }
    }

    internal static string NewWorkPausedMessage(string label)
        => "New work is paused until " + label + " finishes.";

    private void RequireNewWorkAdmitted()
    {
        if (NewWorkRefusal() is { } refusal)
        {
            // Any open fence refuses new work, whatever its state, including Proceeding.
            throw new CoreServiceRefusedException("core.sessions", refusal);
        }
    }

    private string? NewWorkRefusal()
    {
        using (roster.Gate.EnterScope())
        {
            return workStop is { } open
                ? NewWorkPausedMessage(open.Label)
                : null;
        }
    }

    internal Task<Guid> BeginWorkStopAsync(
        WorkStopOperation operation,
        string label,
        bool offersProceedNow = true,
        Guid? requesterId = null,
        CancellationToken cancellationToken = default) =>
        RequestWorkStopAsync(operation, label, offersProceedNow, requesterId, cancellationToken);

    internal Task WaitForWorkStoppedAsync(Guid requestId, CancellationToken cancellationToken = default)
    {
        using var _ = roster.Gate.EnterScope();
        // The gate only guards the lookup; the returned wait continues after the gate is released.
        // A request Id that is not the open fence throws at once.
        return RequireWorkStop(requestId).Stopped.Task.WaitAsync(cancellationToken);
    }

    private OpenWorkStop RequireWorkStop(Guid requestId)
        => workStop is { } open && open.Id == requestId
            ? open
            : throw new InvalidOperationException("The work-stop request is not open.");

    internal Task StopRemainingWorkAsync(
        Guid requestId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        OpenWorkStop open;
        using (roster.Gate.EnterScope())
        {
            open = RequireWorkStop(requestId);
        }

        // Fence sessions are enumerated outside the roster gate from the reference captured above.
        // Cancellations and aborts are started without being awaited, so the method returns before
        // any of them complete.
        foreach (var owner in open.Sessions)
        {
            // Cooperative work first; an exact Abort then escalates only the still-live runtime and never waits for resumption.
            if (executions.ExistingControl(owner.Id) is { Cancellation: { } cancellation })
            {
                ObserveCancellationAsync(cancellation.CancelAsync());
            }

            if (RuntimeFor(owner) is { } runtime)
            {
                ObserveCancellationAsync(runtime.AbortAsync(CancellationToken.None));
            }
        }

        return Task.CompletedTask;
    }

    internal Task MarkWorkStopProceedingAsync(
        Guid requestId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (roster.Gate.EnterScope())
        {
            // The request is checked and moved to Proceeding under the gate; Raise runs after the
            // gate is released.
            RequireWorkStop(requestId).State = WorkStopState.Proceeding;
        }

        Raise();
        return Task.CompletedTask;
    }

    internal async Task EndWorkStopAsync(
        Guid requestId,
        bool completed,
        CancellationToken cancellationToken = default)
    {
        OpenWorkStop open;
        using (roster.Gate.EnterScope())
        {
            open = RequireWorkStop(requestId);
            open.State = completed ? WorkStopState.Completed : WorkStopState.Cancelled;
        }

        // A completed stop posts the resumption note to the sessions it paused; an abandoned one
        // only reopens admission.
        if (completed)
            await ResumeAfterWorkStopAsync(open).ConfigureAwait(false);
        using (roster.Gate.EnterScope())
        {
            // The fence is cleared only if it is still this request.
            if (ReferenceEquals(workStop, open))
                workStop = null;
        }

        await ReopenAdmissionAsync().ConfigureAwait(false);
        Raise();
    }

    private async Task ResumeAfterWorkStopAsync(OpenWorkStop open)
    {
        await PrepareSessionResumptionAsync(EndedWorkStopNote(open), CancellationToken.None).ConfigureAwait(false);
        using (roster.Gate.EnterScope())
        {
            // Resumption awaits store work while the fence may still be published, so it is
            // cleared here only if it is still the same request.
            if (ReferenceEquals(workStop, open))
                workStop = null;
        }

        await ActivateSchedulingAsync().ConfigureAwait(false);
        Raise();
    }

    // The restart handoff has no resumption window for the user's answer: it serializes the snapshot and
    // ends. This queue's only durable prompt follows below, BEFORE forward admission opens, observes its verdict, and
    // leaves only the resulting local removal before exit; identity is the inherited automatic progress forward-prepare.
    // First retire this immediate path's lease outside the workflow `using` as well.
    internal async Task PrepareForHandoffAsync(CancellationToken cancellationToken)
    {
        // The fence lifetime is the replaced process; nothing reopens admission after this pass, and a lease acquired
        // between the capture and the handoff answers with the unavailable-after-shutdown failure.
        Guid? requestId;
        using (roster.Gate.EnterScope())
        {
            requestId = workStop?.Id;
        }

        // An already open fence is joined rather than replaced, whatever its operation; only with
        // no fence is a plugin-upgrade fence opened for the replacement.
        requestId ??= await BeginWorkStopAsync(
                WorkStopOperation.CoreReplacement,
                "Session replacement",
                offersProceedNow: true,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        await WaitForWorkStoppedAsync(requestId.Value, cancellationToken).ConfigureAwait(false);
    }

    // Only a successfully settled unit is removed. Proceed's current ready/spawn/message tombstones drive this reopening
    // capture, while any stored prompt not represented by one of those freshly seen units stays restored on the deletion
    // failure and is restarted with forward admission rather than pre-deleted from this capture.
    internal async Task PrepareHandoffResumptionAsync()
    {
        OpenWorkStop? open;
        using (roster.Gate.EnterScope())
        {
            open = workStop;
        }

        if (open is not null)
        {
            // JoinWorkStopAttemptAsync swallows a faulted stop, so a failed attempt still
            // continues to resumption notes here.
            await JoinWorkStopAttemptAsync(open, CancellationToken.None).ConfigureAwait(false);
        }

        await PrepareSessionResumptionAsync(EndedWorkStopNote(open), CancellationToken.None).ConfigureAwait(false);
        // No waiter exists; only withdraw the still-unfenced request marker from a cancelled attempt.
        using (roster.Gate.EnterScope())
        {
            // The fence is cleared unconditionally, even if another request opened during the
            // awaits, and Closed is not completed on this path.
            workStop = null;
        }
    }

    internal static string RestartedNote(string version)
        => "Taldenix restarted and is now running version " + version + ". Continue your task from the saved context.";

    internal static string CoreSwitchNote(string label)
        => "Taldenix paused this session for a core module switch ("
            + label + ") and has resumed it. Continue your task from the saved context.";

    internal static string NotRestartedNote(string version)
        => "Taldenix paused this session and did not restart; it is still running version "
            + version + ". Continue your task from the saved context.";

    private static string RunningVersion
        => ApplicationVersion.Describe(ApplicationVersion.RunningApplication);

    private string StartupResumeNote()
    {
        var switching = upgrades?.Switch;
        // A switch counts as in progress only when its outcome is still null; otherwise, or with
        // no upgrades service, the restart note is used.
        return switching is null || switching.Outcome is not null
            ? RestartedNote(RunningVersion)
            : CoreSwitchNote(switching.Label);
    }

    private static string EndedWorkStopNote(OpenWorkStop? open)
        => open is { Operation: WorkStopOperation.CoreReplacement }
            ? CoreSwitchNote(open.Label)
            : NotRestartedNote(RunningVersion);

    // Every promptless capture is converted inside its owner's current-state compare and resumes only if promptless
    // and unselected; then the selected SDK resumes last. No progress enters a presented generation.
    // Promptless selected only when this caller opened its own Require stage; single-use Proceed/waiting Abort turns
    // never hold SDK semaphores across gate B, while repeated presented retirements do not select the consuming turn.
    private async Task PrepareSessionResumptionAsync(string note, CancellationToken cancellationToken)
    {
        // The workflow gate is never replaced with ambient cancellation because a rollback path needs it too.
        await lifetime.WorkflowGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await ResumeNamedSessionsOnceAsync(note, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
    }

    private static async Task JoinWorkStopAttemptAsync(OpenWorkStop open, CancellationToken cancellationToken)
    {
        try
        {
            // Only a fault is absorbed. Cancellation of this token, or a cancelled stop task,
            // still propagates.
            await open.Stopped.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (
            open.Stopped.Task.IsFaulted && !cancellationToken.IsCancellationRequested)
        {
            // The bracketing caller observes the attempt's failed outcome on this same task.
            _ = error;
        }
    }

    // Committing or aborting cancellation resumes scheduling unblocked. A captured attempt must be Proceeding; after a
    // cancellation race, its blocked capture and resume WORK remain absent until the originated post-capture proof and a
    // Require fence release, never by a retired-generation /sessions verdict. A newly opened fence publishes no side effect.
    // Ordering is fixed while holding both gates: selected prepared approval, then every offering's
    // exact unbracketed prepared work. This never consumes Cancel or admits a Submitted attempt.
    private void ObserveWorkStopProgress() => Raise();

    private async Task ReopenAdmissionAsync()
    {
        // X4 owns action effects and publications; its final same-identity progress is a quiet capability cleanup.
        // Promptless units of a tracked child whose initial edge has not materialised stay withheld inside
        // the invokers (their capture is bracketed once, by the pump's first accepted observation), while
        // units carrying a prompt are released on the spot. Asynchronous seams may let a Release scheduler action,
        // TurnFailed, or owner input run here; each reality's pump admits only from a still-unclaimed epoch.
        // Delivery also retires Abandoned control/sidebar tombstones left by an X2 promotability race; every other
        // pump only wakes, checks the authoritative submitted Stop, and retains submitted/cancellation authority.
        KeyValuePair<Guid, PromptControl>[] wakes;
        using (roster.Gate.EnterScope())
        {
            // B3 re-arms any stored unit whose live control lost its supervised loop. Take authority
            // for each local state at loaded/durable purity and verdict; the single capped queued Claim changes nothing.
            // A session with no runtime, or one registered by something else entirely, is left to that
            // owner rather than second-guessed, and administrative creation is never disturbed.
            foreach (var session in roster.Sessions.Values)
            {
                // Only unarchived sessions in unarchived projects with queued items get a prompt
                // control created; the rest are left without one.
                if (!session.Archived
                    && roster.Projects.Any(project => project.Id == session.ProjectId && !project.Archived)
                    && executions.Queue(session.Id)?.Items.Count > 0)
                {
                    PromptControlFor(session.Id);
                }
            }

            // Controls are snapshotted under the gate, and the pumps are woken after it is
            // released, because waking awaits.
            wakes = executions.Controls().ToArray();
        }

        await Task.WhenAll(wakes.Select(pair => WakePromptPumpAsync(pair.Key, pair.Value)))
            .ConfigureAwait(false);
        // After those authoritative attempts: every stored promptless start targeting YIELD, and every READY candidate
        // materialised while the fence held (its parent's tombstone woke its waiter, no clock required).
        WakeWorkerScheduler();
    }

    private NativeSession[] RunningRuntimes() => executions.Open().OfType<NativeSession>()
        // Only live Native SDK turns count; archive/delete refuses any promptful owner before fencing.
        .Where(static runtime => runtime.Busy)
        .ToArray();

    private NativeSession? RuntimeFor(ConversationOwner owner) => OpenSession(owner.Id);

    private bool IsRunning(ConversationOwner owner) => RuntimeFor(owner)?.Busy == true;

    // Status/diagnostics only; absent owner attribution, all withdrawal validation remains fail-closed.
    private string OwnerTitle(ConversationOwner owner)
    {
        using (roster.Gate.EnterScope())
        {
            // The stored title wins; a live runtime title, then the literal "Session", are used
            // only when the roster has no entry.
            if (roster.Sessions.TryGetValue(owner.Id, out var stored))
            {
                return stored.Title;
            }
        }

        return RuntimeFor(owner)?.Title ?? "Session";
    }

}
