/*
 * Runs a session's prompt queue. Each public queue command takes the session's PromptControl gate
 * through RunQueueCommandAsync, which checks that the session may still own queued work, runs the
 * step, releases the gate and raises a change. Every store snapshot goes through ObserveQueue,
 * which records it with executions and wakes waiting owners when a new snapshot is kept for a
 * known session. Finished runs build up on the control until TakeIdleAsync hands them to
 * continuation handlers once the queue holds nothing eligible, held, paused or waiting on a
 * question. StartPromptPump keeps at most one pump task per control, and starts none until
 * RecoverQueuesOnceAsync has marked the queues recovered.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;
using SdkStatus = Taldenix.Agent.Sdk.SessionStatus;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier,
    ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Records a finished run on the control. Its inputs are the claimed inputs converted by
    /// RunInputFor, followed by the inputs returned under this run id.
    /// </summary>
    private void RecordSettledRun(
        PromptControl control, Guid runId, SessionRunResult result,
        IReadOnlyList<StoredPromptClaim> claims, DateTimeOffset started)
    {
        // The returned inputs are copied out before they are removed, so the removal below cannot
        // empty the copy.
        var returned = control.Returned
            .Where(item => item.Id == runId).Select(item => item.Input).ToArray();
        // The returned entries for this run are dropped even when the control is closed, so they
        // do not outlive the run.
        control.Returned.RemoveAll(item => item.Id == runId);
        if (control.Closed) return;
        // OfType keeps only actual RunInput results, so a claim whose conversion yields null adds
        // nothing.
        var reruned = claims.Select(claim => RunInputFor(claim.Input)).OfType<RunInput>().ToList();
        reruned.AddRange(returned);
        var inputs = reruned.ToArray();
        // The end time comes from the injected clock. Settled keeps growing until TakeIdleAsync
        // copies and clears it.
        control.Settled.Add(new SettledRun(
            runId, result.Outcome, inputs, started, clock.GetUtcNow(),
            result.Activity));
    }
    /// <summary>Builds the idle notice for the continuation handlers
    /// when nothing is held for edit, eligible, paused or waiting on a
    /// question, and hands over the runs settled since the last
    /// notice.</summary>
    private async Task<ConversationIdle?> TakeIdleAsync(
        PromptControl control, StoredSession owner,
        StoredPromptQueueSnapshot queue)
    {
        if (!Continuations.HasHandlers || control.Held.Count > 0
            || queue.NextEligible != null || queue.Paused
            || queue.QuestionHeld) return null;
        // Awaited work is read with no cancellation, so a notice is never built from a partial
        // read.
        var awaited = await AwaitedWorkAsync(
            owner, CancellationToken.None).ConfigureAwait(false);
        // Clearing AskAgain makes a later TakeWorkerIdleAsync call with asked set return null
        // until something sets AskAgain again.
        control.AskAgain = false;
        // The spread copies Settled into a new collection, so the Clear below leaves the notice's
        // runs intact.
        var idle = new ConversationIdle(
            new ConversationOwner(owner.Id), owner.ProjectId, owner.Kind,
            [.. control.Settled], awaited);
        control.Settled.Clear();
        return idle;
    }
    /// <summary>
    /// Reads the owner's attention under the roster gate. It returns false when there is no
    /// attention record or no open question.
    /// </summary>
    private bool AwaitsPerson(Guid ownerId)
    {
        lock (roster.Gate)
            return observations.Attention(ownerId)?.OpenQuestion ?? false;
    }
    /// <summary>
    /// Asks the handlers once. With no feature id or input, it returns no work and passes on the
    /// handler's KeepWaiting.
    /// </summary>
    private async Task<AskedContinuation> AskContinuationAsync(ConversationIdle idle)
    {
        var answer = await Continuations.AskAsync(idle).ConfigureAwait(false);
        if (answer is not { FeatureId: { } featureId, Input: { } raw })
            return new AskedContinuation(null, answer.KeepWaiting);
        try
        {
            // The raw input is wrapped as owned and converted for the queue. Both parts of the
            // result travel with the feature id.
            var carried = await ConvertForQueueAsync(
                OwnedInput(raw), CancellationToken.None).ConfigureAwait(false);
            return new AskedContinuation(
                (featureId, carried.Item1, carried.Item2), false);
        }
        catch (Exception error)
        {
            logger.Warning(
                "Continuation input of {FeatureId} for {OwnerId} was not queued: {Shape}",
                featureId, idle.Owner.Id, ExceptionLogText.Shape(error));
            // A conversion failure is logged and reported as no work with KeepWaiting false, so it
            // never reaches the caller.
            return new AskedContinuation(null, false);
        }
    }
    /// <summary>
    /// Builds an idle notice for a worker without a finish response. It returns null when no
    /// handlers exist.
    /// </summary>
    private async Task<ConversationIdle?> TakeWorkerIdleAsync(
        PromptControl control, OwnedWorkerExecution worker, bool asked)
    {
        if (worker.FinishResponse != null || !Continuations.HasHandlers)
            return null;
        await control.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The && binds first: the check means (asked and AskAgain not set) or closed, shutting
            // down, or admission held.
            if (asked && !control.AskAgain || control.Closed ||
                lifetime.ShuttingDown || AdmissionHeld) return null;
            // A fresh queue is read and observed under the gate, so the eligibility test in
            // TakeIdleAsync sees the current state.
            var queue = await store.ReadQueueAsync(
                new ConversationOwner(worker.Worker.Id)).ConfigureAwait(false);
            ObserveQueue(worker.Worker.Id, queue);
            return await TakeIdleAsync(control, worker.Worker, queue)
                .ConfigureAwait(false);
        }
        finally { ReleasePromptControl(control); }
    }
    /// <summary>Records each attachment's selected source path, or
    /// writes its data to the promised snapshot path and records that,
    /// noting any directory created on the way.</summary>
    private static async Task<IReadOnlyList<PreparedAttachmentPreview>> AttachSourcesAsync(
        IReadOnlyList<Taldenix.Agent.Sdk.Inference.LlmAttachment> attached,
        IReadOnlyList<PreparedAttachmentPreview> previews,
        IReadOnlyList<UserAttachmentSource>? sources,
        List<string> written, CancellationToken cancellationToken)
    {
        // Without any sources the previews are returned unchanged, so no file is written.
        if (sources is not { Count: > 0 }) return previews;
        var sourced = new List<PreparedAttachmentPreview>(previews.Count);
        foreach (var prepared in previews)
        {
            // Sources are matched by position. A preview whose position lies past the end of the
            // list gets no source.
            var exact = prepared.Position < sources.Count
                ? sources[prepared.Position] : null;
            var selected = exact?.SelectedPath;
            // A selected path takes precedence, and nothing is written for it. The recorded path
            // is passed through ToolPaths.Real.
            if (selected is { Length: > 0 })
            {
                sourced.Add(prepared with
                {
                    Preview = prepared.Preview with { SourcePath = ToolPaths.Real(selected) }
                });
                continue;
            }
            var promised = exact?.SnapshotPath;
            if (promised is { Length: > 0 })
            {
                // The attachment data is looked up by the same position, so attached must line up
                // with the previews.
                var attachment = attached[prepared.Position];
                var parent = Path.GetDirectoryName(promised)!;
                if (!Directory.Exists(parent))
                {
                    // Only a directory this call creates is added to written. A directory that
                    // already existed is not added.
                    Directory.CreateDirectory(parent);
                    written.Add(parent);
                }
                await AtomicFile.WriteAsync(
                    promised, attachment.Data, true, cancellationToken: cancellationToken);
                sourced.Add(prepared with
                {
                    Preview = prepared.Preview with { SnapshotPath = promised }
                });
            }
            else sourced.Add(prepared);
        }
        return sourced;
    }
    /// <summary>
    /// Reads and observes the stored queue. It returns the snapshot executions keeps, which may be
    /// one remembered earlier rather than the one just read.
    /// </summary>
    public async Task<SessionQueueSnapshot> ReadQueueAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        await EnsureReadableConversationAsync(
            new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
        var queue = await store.ReadQueueAsync(
            new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
        // Cancellation is checked again after the store read, so a cancelled call does not observe
        // the snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        ResolveProjectId(null, sessionId);
        return ObserveQueue(sessionId, queue);
    }
    /// <summary>
    /// Same checks as ReadQueueAsync, but the waiting prompts are returned directly and no snapshot
    /// is observed.
    /// </summary>
    public async Task<IReadOnlyList<WaitingPrompt>> ReadWaitingPromptsAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        await EnsureReadableConversationAsync(
            new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
        var prompts = await store.ReadWaitingPromptsAsync(
            new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        ResolveProjectId(null, sessionId);
        return prompts;
    }
    /// <summary>
    /// Records the queue carried by a store change and hands back the change's own value.
    /// </summary>
    private T ObserveQueue<T>(StoredQueueChange<T> change)
    {
        ObserveQueue(change.Owner.Id, change.Queue);
        return change.Value;
    }
    private SessionQueueSnapshot ObserveQueue(Guid sessionId, StoredPromptQueueSnapshot queue)
    {
        var change = QueueSnapshotFor(queue);
        lock (roster.Gate)
        {
            // During shutdown, or for a session not in the roster, the snapshot is still recorded
            // but no waiting owners are woken; nor are they for a revision already remembered (a
            // snapshot's reread), as a lifecycle wakes them only when it moved.
            var known = !lifetime.ShuttingDown && roster.Sessions.ContainsKey(sessionId);
            // executions decides which snapshot to keep. Owners are woken only when it kept the
            // new object for a known session.
            var next = executions.ObserveQueue(sessionId, change, known);
            if (known && ReferenceEquals(next, change)) WakeAwaitingOwners(sessionId);
            return next;
        }
    }
    internal SessionQueueSnapshot ObservedQueue(Guid sessionId)
        => executions.Queue(sessionId);
    /// <summary>
    /// The leading flag is always false. A claimed item takes the run id of the attempt whose
    /// ClaimId matches its claim. For example, attempts (A,R1),(B,R2) with claim B give R2. Single
    /// throws if no attempt matches or more than one does.
    /// </summary>
    private static SessionQueueSnapshot QueueSnapshotFor(StoredPromptQueueSnapshot queue)
        => new(
            false, queue.Revision,
            Array.AsReadOnly(queue.Items.Select(item => new PromptSnapshot(
                item.Input.Id, item.Input.Sequence, item.State,
                item.ClaimId is { } claim
                    ? item.Input.Attempts.Single(attempt => attempt.ClaimId == claim).RunId
                    : null,
                item.Input.Diagnostic)).ToArray()));
    /// <summary>
    /// Under the queue gate, the lifecycle is saved as Active with ProjectStopOwnerId cleared
    /// before the queue itself is stopped.
    /// </summary>
    public async Task<SessionStopResult> StopAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        return await RunQueueCommandAsync(sessionId, async control =>
        {
            var current = await RequireSessionLifecycleAsync(
                new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
            await SaveSessionLifecycleAsync(current with
            {
                Status = SdkStatus.Active,
                ProjectStopOwnerId = null
            }, cancellationToken).ConfigureAwait(false);
            return await StopSessionCoreAsync(sessionId, control, cancellationToken)
                .ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }
    private async Task<SessionStopResult> StopSessionCoreAsync(
        Guid sessionId, PromptControl control, CancellationToken cancellationToken)
    {
        var stopped = await StopPromptQueueCoreAsync(sessionId, control, cancellationToken)
            .ConfigureAwait(false);
        // A running control, or a stop that reports busy, gives AlreadyStopped. Otherwise the
        // result is Stopped.
        return new SessionStopResult(
            control.Running || stopped?.Busy == true
                ? SessionStopStatus.AlreadyStopped : SessionStopStatus.Stopped);
    }
    /// <summary>
    /// The step does nothing, so the call only runs the ownership check under the gate, which
    /// throws for an ineligible session. With raise false, no change is raised.
    /// </summary>
    public async Task ResumeQueueAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        await RunQueueCommandAsync(sessionId, _ => Task.FromResult(true),
            cancellationToken, raise: false).ConfigureAwait(false);
    }
    public async Task ClearQueueAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        await RunQueueCommandAsync(sessionId, async control =>
        {
            var snapshot = await store.ClearPendingAsync(
                new ConversationOwner(sessionId), SessionPayloads.Omission(codec),
                cancellationToken).ConfigureAwait(false);
            var change = ObserveQueue(sessionId, snapshot);
            // Held edits are dropped along with the pending prompts, and the pump is started again
            // since nothing is held any more.
            if (control.Held.Count > 0)
            {
                control.Held.Clear();
                StartPromptPump(sessionId, control);
            }
            return change;
        }, cancellationToken).ConfigureAwait(false);
    }
    public async Task RemovePromptAsync(
        Guid sessionId, Guid promptId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        await RunQueueCommandAsync(sessionId, async control =>
        {
            var snapshot = await store.RemovePendingAsync(
                new ConversationOwner(sessionId), promptId, SessionPayloads.Omission(codec),
                cancellationToken).ConfigureAwait(false);
            var change = ObserveQueue(sessionId, snapshot);
            // The pump is started only when the removed prompt was held for edit.
            if (control.Held.Remove(promptId)) StartPromptPump(sessionId, control);
            return change;
        }, cancellationToken).ConfigureAwait(false);
    }
    public async Task CancelQueuedEditAsync(
        Guid sessionId, Guid promptId, Guid editId,
        CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        // ExistingControl does not create a control, so a session without one returns at once.
        // This path makes no ownership check.
        var control = executions.ExistingControl(sessionId);
        if (control is null) return;
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The hold is released only when it still belongs to this edit id, so cancelling a
            // stale edit leaves a newer hold in place.
            if (control.Held.TryGetValue(promptId, out var held) && held == editId)
            {
                control.Held.Remove(promptId);
                StartPromptPump(sessionId, control);
            }
        }
        finally { ReleasePromptControl(control); }
    }
    public async Task ReconcilePromptAsync(
        Guid sessionId, Guid promptId, PromptResolution resolution,
        CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        await RunQueueCommandAsync(sessionId, async control =>
        {
            var snapshot = await store.ReconcileInputAsync(
                new ConversationOwner(sessionId), promptId, resolution,
                SessionPayloads.Omission(codec), cancellationToken).ConfigureAwait(false);
            var change = ObserveQueue(sessionId, snapshot);
            // The pump is started after every reconciliation, whatever the resolution.
            StartPromptPump(sessionId, control);
            return change;
        }, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Waits for the control's gate, checks ownership, then runs the step. The finally releases the
    /// gate and, when raise is set, raises a session change even if the check or the step threw.
    /// </summary>
    private async Task<T> RunQueueCommandAsync<T>(Guid sessionId,
        Func<PromptControl, Task<T>> step, CancellationToken cancellationToken,
        bool raise = true)
    {
        var control = PromptControlFor(sessionId);
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequirePromptOwner(sessionId, control);
            return await step(control).ConfigureAwait(false);
        }
        finally
        {
            ReleasePromptControl(control);
            if (raise) Raise(session: sessionId);
        }
    }
    /// <summary>
    /// The released source is completed in the finally, so a waiter is freed even if the release or
    /// the raise throws.
    /// </summary>
    private void ReleaseAdmission(PromptControl control,
        TaskCompletionSource? released, bool raise = false)
    {
        try
        {
            ReleasePromptControl(control);
            if (raise) Raise(session: control.SessionId);
        }
        finally { released?.TrySetResult(); }
    }
    internal Task WaitForStartAsync(Guid sessionId) => executions.Started(sessionId);
    /// <summary>
    /// The pump task is read under the gate but awaited after releasing it, so the pump can take
    /// the gate while it finishes.
    /// </summary>
    internal async Task WaitForPromptPumpAsync(Guid sessionId)
    {
        var control = PromptControlFor(sessionId);
        await control.Gate.WaitAsync().ConfigureAwait(false);
        Task? pump;
        try { pump = control.Pump; }
        finally { ReleasePromptControl(control); }
        await (pump ?? Task.CompletedTask).ConfigureAwait(false);
    }
    private PromptControl PromptControlFor(Guid sessionId) => executions.Control(sessionId);
    private StoredSession RequirePromptOwner(Guid sessionId, PromptControl control)
    {
        // Shutdown throws ObjectDisposedException. Any other failed check throws
        // InvalidOperationException, worded by whether the project is closing.
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        if (!IsPromptOwner(sessionId, control, out var owner, out var closing))
            throw new InvalidOperationException(
                closing ? "The project is closing." : "The session is not available for queued execution.");
        return owner;
    }
    /// <summary>A queue operation must test the complete owner fact:
    /// the host is live, this control is not closed, the session is
    /// present and not archived, its project is still in the live
    /// composition, and that project is not closing.</summary>
    private bool IsPromptOwner(Guid sessionId, PromptControl control,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out StoredSession? record,
        out bool closing)
    {
        record = null;
        closing = false;
        // Cheap checks come first. The closing test is read under the roster gate only after the
        // session and its project are found.
        if (lifetime.ShuttingDown || control.Closed ||
            !roster.Sessions.TryGetValue(sessionId, out var found) || found.Archived ||
            !Projects.Any(project => project.Id == found.ProjectId))
            return false;
        lock (roster.Gate) closing = lifetime.IsClosing(found.ProjectId);
        if (closing) return false;
        record = found;
        return true;
    }
    /// <summary>
    /// Adapts a result-less action to the generic form by returning true.
    /// </summary>
    private Task RunOwnerLifecycleAsync(Func<List<Action>, Task> action,
        CancellationToken token, bool allowDisposed = false)
        => RunOwnerLifecycleAsync<bool>(async notifications =>
        {
            await action(notifications).ConfigureAwait(false);
            return true;
        }, token, allowDisposed);
    private async Task<T> RunOwnerLifecycleAsync<T>(Func<List<Action>, Task<T>> action,
        CancellationToken token, bool allowDisposed = false)
    {
        // allowDisposed lets the command start during shutdown and also skips the
        // ObjectDisposedException check below.
        using var _ = BeginCommand(allowDisposed);
        var notifications = new List<Action>();
        await lifetime.WorkflowGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown && !allowDisposed, this);
            return await action(notifications).ConfigureAwait(false);
        }
        finally
        {
            Action notify;
            // Managed notifications are prepared while the workflow gate is still held. The gate
            // is released even if preparing throws.
            try { notify = await PrepareManagedNotificationsAsync().ConfigureAwait(false); }
            finally { lifetime.WorkflowGate.Release(); }
            // The notifications the action queued run after the gate is released, followed by the
            // prepared managed notification.
            foreach (var invoke in notifications) invoke();
            notify();
        }
    }
    private async Task ReopenPromptOwnerAsync(Guid sessionId, Guid? clearId = null)
    {
        var control = PromptControlFor(sessionId);
        await control.Gate.WaitAsync().ConfigureAwait(false);
        try { ReopenPromptOwnerCore(sessionId, control, clearId); }
        finally { ReleasePromptControl(control); }
    }
    private async Task WakePromptPumpAsync(Guid sessionId, PromptControl control)
    {
        await control.Gate.WaitAsync().ConfigureAwait(false);
        try { StartPromptPump(sessionId, control); }
        finally { ReleasePromptControl(control); }
    }
    /// <summary>
    /// Recovers the stored queues once per host. A caller that finds them already recovered returns
    /// from inside the try, so the finally still prepares notifications and releases the recovery
    /// gate.
    /// </summary>
    private async Task RecoverQueuesOnceAsync(CancellationToken cancellationToken)
    {
        var recoveredHere = false;
        await lifetime.RecoveryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Action notify;
        try
        {
            if (!lifetime.QueuesRecovered)
            {
                await ReportUnresolvedCompactionsAsync(cancellationToken)
                    .ConfigureAwait(false);
                var recovered = await store.RecoverQueuesAsync(
                    SessionPayloads.Omission(codec), cancellationToken).ConfigureAwait(false);
                // Every recovered snapshot is observed before MarkQueuesRecovered, and
                // StartPromptPump refuses to start any pump until that mark is set.
                foreach (var queue in recovered)
                    ObserveQueue(queue.Key.Id, queue.Value);
                lifetime.MarkQueuesRecovered(true);
                recoveredHere = true;
            }
            else return;
        }
        finally
        {
            try { notify = await PrepareManagedNotificationsAsync().ConfigureAwait(false); }
            finally { lifetime.RecoveryGate.Release(); }
            notify();
        }
        // Settings observation and resumption run after the recovery gate is released, and only
        // for the caller that did the recovery.
        await ObserveCoreSettingsAsync(cancellationToken).ConfigureAwait(false);
        if (recoveredHere)
            await PrepareSessionResumptionAsync(StartupResumeNote(), cancellationToken)
                .ConfigureAwait(false);
    }
    private void StartPromptPump(Guid sessionId, PromptControl control)
    {
        // Worker sessions never get a pump here. Their execution is woken and the worker scheduler
        // is prompted instead.
        if (roster.Sessions.GetValueOrDefault(sessionId) is { Kind: ConversationKind.Worker })
        {
            workers.Execution(sessionId)?.Wake();
            WakeWorkerScheduler();
            return;
        }
        lock (roster.Gate)
        {
            // Checked under the roster gate, so two callers cannot both see Pump as null and start
            // two pumps.
            if (AdmissionHeld || !lifetime.QueuesRecovered || control.Pump != null ||
                control.Closed || lifetime.ShuttingDown ||
                OpenSession(sessionId)?.Busy == true ||
                !IsPromptOwner(sessionId, control, out _, out _)) return;
            // The pass itself is PumpPromptsAsync, which clears Pump on every exit under the gate;
            // a failure is logged and ends the pump. It runs on the thread pool, so a pass that
            // ends at once cannot clear Pump before it is set below.
            var task = SessionExecutionContext.StartWithoutFlow(() => Task.Run(async () =>
            {
                try
                {
                    await PumpPromptsAsync(sessionId, control).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    logger.Warning(
                        "Queued prompt execution failed for session {SessionId}: {Shape}",
                        sessionId, ExceptionLogText.Shape(error));
                    // Pump is cleared only if this control is still the session's current control,
                    // so a replacement control keeps its own pump.
                    lock (roster.Gate)
                        if (ReferenceEquals(executions.ExistingControl(sessionId), control))
                            control.Pump = null;
                }
            }));
            control.Pump = task;
        }
    }
}
