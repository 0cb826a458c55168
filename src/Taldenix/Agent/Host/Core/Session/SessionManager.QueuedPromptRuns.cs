/*
 * Runs claimed queued prompts through a native session and writes their acknowledgement and
 * completion back to the store. It also controls per-session prompt gates with deferred change
 * notifications, shuts down and suspends scheduling, routes plugin responses to subscribers, and
 * reads roster data. A run starts in BeginClaimedRunAsync, which marks the session running and
 * creates the run's cancellation source. RunQueuedPromptAsync hands the claims to the session,
 * with AcknowledgePromptAsync and CommitPromptAsync as callbacks. Shutdown closes every control,
 * fences and aborts open sessions, then waits for admission, pumps and worker activity after
 * releasing the workflow gate.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Serilog;
using System.Threading.Channels;
using Taldenix.Inference.Common;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
    : ICoreSessions,
      IAsyncDisposable,
      Taldenix.Agent.Host.Core.IChangeNotifier,
      Taldenix.Agent.Sdk.ISessionManager,
      IToolReturnSource
{
    /// <summary>
    /// Reads the stored lifecycle and marks the session Running, sets the control to running and
    /// returns a fresh cancellation source that is also stored on the control. The source is linked
    /// to the worker's token when a worker is given. StopPromptQueueCoreAsync cancels the source
    /// stored here.
    /// </summary>
    private async Task<CancellationTokenSource> BeginClaimedRunAsync(
        Guid sessionId,
        PromptControl control,
        OwnedWorkerExecution worker)
    {
        StoredSessionLifecycle current = await RequireSessionLifecycleAsync(
                new ConversationOwner(sessionId), CancellationToken.None)
            .ConfigureAwait(false);
        // An archived session keeps its Archived status, so starting a run does not bring it back
        // into the active list.
        if (current.Status != SessionStatus.Archived)
        {
            await SaveSessionLifecycleAsync(
                    current with { Status = SessionStatus.Running }, CancellationToken.None)
                .ConfigureAwait(false);
        }

        control.Running = true;
        return control.Cancellation = worker is null
            ? new CancellationTokenSource()
            : CancellationTokenSource.CreateLinkedTokenSource(worker.Cancellation.Token);
    }

    private async Task RemoveContinuationAsync(Guid sessionId, Guid promptId)
    {
        // Deletes one pending prompt from the stored queue and publishes the snapshot the store
        // returns.
        StoredPromptQueueSnapshot snapshot = await store.RemovePendingAsync(
            new ConversationOwner(sessionId),
            promptId,
            SessionPayloads.Omission(codec),
            CancellationToken.None).ConfigureAwait(false);
        ObserveQueue(sessionId, snapshot);
    }

    /// <summary>
    /// completionAttempted records whether the session entered the completion callback. If
    /// PromptAsync throws before that, the error becomes a Failed result with Unknown acceptance,
    /// and it is committed below so the claims are resolved and the run is closed. If it throws
    /// after the callback started, the exception is rethrown instead, so the same run is not
    /// committed a second time. claims must be non-empty, because claims[0] supplies the run id.
    /// </summary>
    private async Task<SessionRunResult> RunQueuedPromptAsync(
        Guid sessionId,
        PromptControl control,
        NativeSession session,
        IReadOnlyList<StoredPromptClaim> claims,
        CancellationToken cancellationToken,
        OwnedWorkerExecution? worker = null)
    {
        bool completionAttempted = false;
        SessionRunResult result;
        try
        {
            // Each claim becomes one prompt part, in claim order. The first claim's RunId stands
            // for the whole batch.
            result = await session.PromptAsync(
                claims.Select(PromptPart).ToArray(),
                acknowledgement => AcknowledgePromptAsync(
                    sessionId, control, claims, acknowledgement),
                async settled =>
                {
                    completionAttempted = true;
                    return await CommitPromptAsync(
                        sessionId, claims, settled, worker).ConfigureAwait(false);
                },
                claims[0].RunId,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            result = new SessionRunResult(
                InputAcceptance.Unknown,
                InputRunOutcome.Failed,
                error.Message);
            // The commit was already attempted, so the caller sees the original failure instead of
            // a second commit.
            if (completionAttempted) throw;
        }

        if (!completionAttempted)
            await CommitPromptAsync(sessionId, claims, result, worker).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Only the Image binary kind maps to an image attachment, and every other kind becomes a
    /// document. The text, origin and prompt id are copied straight from the stored input.
    /// </summary>
    private static SessionPromptPart PromptPart(StoredPromptClaim claim) => new(
        claim.Input.Input.Text,
        claim.Input.Input.Attachments.Select(file => new Attachment(
            file.FileName,
            null,
            file.Kind == LlmBinaryKind.Image ? AttachmentKind.Image : AttachmentKind.Document,
            file.Data)).ToArray(),
        claim.Input.Origin,
        claim.Input.Id);

    /// <summary>
    /// Settles a finished run. A completion diagnostic throws before the store is touched, so no
    /// claim is resolved. Otherwise the claims are resolved with their acceptance, then the run is
    /// completed with its outcome, lifecycle, settled context and usage. The lifecycle is re-read
    /// afterwards, so observers get the state as stored after completion.
    /// </summary>
    private async Task<StoredExecutionContext> CommitPromptAsync(
        Guid sessionId,
        IReadOnlyList<StoredPromptClaim> claims,
        SessionRunResult result,
        OwnedWorkerExecution? worker = null)
    {
        if (result.CompletionDiagnostic is { } diagnostic)
            throw new InvalidOperationException(diagnostic);
        if (result.Acceptance == InputAcceptance.Rejected)
        {
            // Writes one warning per rejected claim; the diagnostic text itself is kept out of the
            // log.
            foreach (StoredPromptClaim claim in claims)
                Log.Warning(
                    "Session {SessionId} refused prompt {PromptId} ({Outcome}); the reason is not logged",
                    sessionId,
                    claim.Input.Id,
                    result.Outcome);
        }

        // The turn id is passed only for Accepted and the diagnostic only for Rejected. An Unknown
        // acceptance passes neither.
        StoredPromptQueueSnapshot snapshot = await store.ResolveClaimsAsync(
                new ConversationOwner(sessionId), claims,
                result.Acceptance,
                result.Acceptance == InputAcceptance.Accepted ? result.LlmTurnId : null,
                result.Acceptance == InputAcceptance.Rejected
                    ? result.Diagnostic
                    : null,
                CancellationToken.None).ConfigureAwait(false);
        ObserveQueue(sessionId, snapshot);
        StoredSessionLifecycle current = await RequireSessionLifecycleAsync(
                new ConversationOwner(sessionId), CancellationToken.None)
            .ConfigureAwait(false);
        // Only a run without a worker returns the session to Idle. For example, Running becomes
        // Idle, while Archived stays Archived. A worker-owned run keeps whatever status is stored.
        if (worker is null && current.Status != SessionStatus.Archived)
            current = current with { Status = SessionStatus.Idle };
        StoredQueueChange<StoredExecutionContext> change = await store.CompleteRunAsync(
                new ConversationOwner(sessionId),
                claims[0].RunId,
                result.Outcome,
                SessionPayloads.Omission(codec),
                current,
                result.SettledContext,
                null,
                result.Usage,
                CancellationToken.None).ConfigureAwait(false);
        StoredExecutionContext context = ObserveQueue(change);
        StoredSessionLifecycle settled = await RequireSessionLifecycleAsync(
            new ConversationOwner(sessionId), CancellationToken.None).ConfigureAwait(false);
        ObserveSessionLifecycle(settled);
        return context;
    }

    /// <summary>
    /// Reports the store error for the session and logs it. The queue is not restarted here, and
    /// the returned task is already complete.
    /// </summary>
    private Task FailPromptPumpAsync(Guid sessionId, Exception error)
    {
        ReportStoreError(sessionId, error.Message);
        Log.Error(error, "Session {SessionId} queue stopped without retry", sessionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Acknowledgement callback for a submission the session accepted. The control gate serializes
    /// the claim update with other control changes. The claims are marked Accepted with the
    /// acknowledged turn id. On failure the error is reported and rethrown to the session.
    /// </summary>
    private async ValueTask AcknowledgePromptAsync(
        Guid sessionId,
        PromptControl control,
        IReadOnlyList<StoredPromptClaim> claims,
        SessionSubmissionAcknowledgement acknowledgement)
    {
        await control.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            StoredPromptQueueSnapshot snapshot = await store.ResolveClaimsAsync(
                    new ConversationOwner(sessionId),
                    claims,
                    InputAcceptance.Accepted,
                    acknowledgement.LlmTurnId,
                    null,
                    CancellationToken.None).ConfigureAwait(false);
            ObserveQueue(sessionId, snapshot);
        }
        catch (Exception error)
        {
            await FailPromptPumpAsync(sessionId, error).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Releasing the gate may also raise a notification deferred while it was held. A
            // change is then raised regardless of success.
            ReleasePromptControl(control);
            Raise(null, sessionId);
        }
    }

    /// <summary>
    /// Under the control gate, this closes the queue, drops the pending model preparation and the
    /// held, settled and returned collections, and triggers cancellation. The pump task is captured
    /// under the gate and awaited only after release, so the wait does not hold the gate. Deferred
    /// notifications are appended to the caller's list instead of being raised.
    /// </summary>
    private async Task<NativeSession?> FencePromptQueueAsync(
        Guid sessionId,
        List<Action> notifications)
    {
        PromptControl control = PromptControlFor(sessionId);
        await control.Gate.WaitAsync().ConfigureAwait(false);
        NativeSession? stopped;
        Task pump;
        try
        {
            control.Closed = true;
            control.PendingModelPreparation = null;
            control.Held.Clear();
            control.Settled.Clear();
            control.Returned.Clear();
            stopped = await StopPromptQueueCoreAsync(
                sessionId, control, CancellationToken.None).ConfigureAwait(false);
            pump = control.Pump ?? Task.CompletedTask;
        }
        finally
        {
            ReleasePromptControl(control, notifications);
        }

        await pump.ConfigureAwait(false);
        return stopped;
    }

    /// <summary>
    /// Starts cancellation without awaiting it: idle model preparation, the run's cancellation
    /// source, and an abort of the open session. Each task goes to ObserveCancellationAsync. The
    /// method returns the session open at the second lookup, or null.
    /// </summary>
    private Task<NativeSession?> StopPromptQueueCoreAsync(
        Guid sessionId,
        PromptControl control,
        CancellationToken cancellationToken)
    {
        if (OpenSession(sessionId) is { } loading)
            ObserveCancellationAsync(loading.CancelIdleModelPreparationAsync());
        if (control.Cancellation is { } cancellation)
            ObserveCancellationAsync(cancellation.CancelAsync());
        NativeSession? session = OpenSession(sessionId);
        if (session is not null)
            ObserveCancellationAsync(session.AbortAsync(CancellationToken.None));
        return Task.FromResult(session);
    }

    private void RaiseSessionChange(Guid sessionId)
    {
        // A busy control owns ordering for its cooperative release callback.
        if (executions.ExistingControl(sessionId) is { } busy)
        {
            // The pending flag is checked and set under the same lock ReleasePromptControl uses
            // when it releases. So either the gate is still held and the release sees the flag, or
            // the gate is free and the change is raised here; none is lost.
            lock (busy.NotificationGuard)
            {
                if (busy.Gate.CurrentCount == 0)
                {
                    busy.NotificationPending = true;
                    return;
                }
            }
        }

        Raise(null, sessionId);
    }

    /// <summary>
    /// Releases the gate and takes the pending flag in one locked step, so several deferred changes
    /// collapse into a single raise. With a list, the raise is queued for the caller to run later.
    /// The list is locked because it may be shared.
    /// </summary>
    private void ReleasePromptControl(
        PromptControl control,
        List<Action>? notifications = null)
    {
        bool pending;
        lock (control.NotificationGuard)
        {
            control.Gate.Release();
            pending = control.NotificationPending;
            control.NotificationPending = false;
        }

        if (!pending)
            return;
        if (notifications is null)
        {
            Raise(null, control.SessionId);
            return;
        }

        lock (notifications)
        {
            notifications.Add(() => Raise(null, control.SessionId));
        }
    }

    internal void BindCoreProvider() => coreProvider = true;

    /// <summary>
    /// True for a lifetime still marked as candidate. Also true for a core provider or replacement
    /// writer that has not yet been activated.
    /// </summary>
    internal bool IsUnpublishedCoreCandidate =>
        lifetime.Candidate ||
        ((coreProvider || policies.IsReplacementWriter) &&
         !lifetime.Activated);

    // A retirement-only shutdown may complete through candidate shutdown.
    private bool PreserveScopeAuthority =>
        lifetime.RetiringForReplacement || IsUnpublishedCoreCandidate;

    internal void CompleteActivation() => lifetime.CompleteActivation();

    /// <summary>
    /// Only an unpublished candidate may be discarded. Discarding shuts the manager down and then
    /// disposes the policy writer.
    /// </summary>
    internal Task DiscardReplacementAsync()
    {
        if (!IsUnpublishedCoreCandidate)
        {
            throw new InvalidOperationException(
                "Only an unpublished core candidate can be discarded.");
        }

        return RetireReplacementAsync();
    }

    private async Task RetireReplacementAsync()
    {
        await ShutdownAsync(CancellationToken.None).ConfigureAwait(false);
        policies.Writer.Dispose();
    }

    internal Task ShutdownAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The reentrancy checks run before the async body starts, so they throw straight to the
        // caller instead of faulting the returned task.
        ThrowIfEventDrainReentrant();
        ThrowIfProcessPolicyDrainReentrant();
        return ShutdownCoreAsync();
        async Task ShutdownCoreAsync()
        {
            await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                NativeSession[] sessions;
                using (roster.Gate.EnterScope())
                {
                    // A repeated shutdown returns here, and the finally releases the workflow
                    // gate. It then skips the pump waits and the response drain.
                    if (lifetime.ShuttingDown) return;
                    managerStatus = SessionManagerStatus.Halting;
                    lifetime.MarkShuttingDown();
                    // Closing every control under the roster gate stops queues from taking new
                    // work once shutdown is marked.
                    foreach (KeyValuePair<Guid, PromptControl> pair in executions.Controls())
                        pair.Value.Closed = true;
                    // When scope authority is preserved (a replacement takes over), nothing is fenced.
                    sessions = PreserveScopeAuthority ? [] : [.. executions.Open().OfType<NativeSession>()];
                }
                // All queues are fenced before any session is aborted.
                foreach (NativeSession session in sessions)
                    await FencePromptQueueAsync(session.Id, []).ConfigureAwait(false);
                foreach (NativeSession session in sessions)
                    await session.AbortAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                lifetime.WorkflowGate.Release();
            }

            try
            {
                // A worker admission pass already started, and the pumps, are awaited after the
                // workflow gate is released, because they may need that gate to finish. Pump
                // errors are logged, but cancellation propagates.
                await workers.AdmissionPass.ConfigureAwait(false);
                await Task.WhenAll(executions.Controls().Select(pair => pair.Value.Pump ?? Task.CompletedTask))
                    .ConfigureAwait(false);
                await Task.WhenAll(workers.ActivityCompletions()).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                Log.Error(error, "Session passes stopped with an error during shutdown");
            }

            // Response feeds are drained last, after the pumps and activities have finished or
            // failed.
            await observations.DrainAllResponsesAsync(cancellationToken).ConfigureAwait(false);
        }

    }

    /// <summary>
    /// The project is resolved and the feed fetched under the roster gate. The subscription itself
    /// is made outside the lock. Each response passes through PluginResponseDispatcher.Capture
    /// before the callback sees it.
    /// </summary>
    public async ValueTask<IPluginRegistration> SubscribeResponsesAsync(
        Guid sessionId,
        Func<PluginResponse, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();
        ChangeFeed<PluginResponse> feed;
        using (roster.Gate.EnterScope())
        {
            ResolveProjectId(null, sessionId);
            feed = observations.ResponseFeed(sessionId);
        }

        return await feed.SubscribeAsync(
            (response, token) => callback(PluginResponseDispatcher.Capture(response), token),
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<IPluginRegistration> SubscribeAllResponsesAsync(
        Func<PluginResponse, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();
        using (roster.Gate.EnterScope())
        {
            // A subscription to all responses is refused once shutdown has begun.
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        }

        return await observations.AllResponses.SubscribeAsync(
            (response, token) => callback(PluginResponseDispatcher.Capture(response), token),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The receive check and feed lookup happen under the roster gate, and sending happens outside
    /// it. A response goes to its session feed, if one exists, and then to the all-responses feed;
    /// neither send is awaited.
    /// </summary>
    private void OnResponseReceived(object? sender, PluginResponse response)
    {
        ChangeFeed<PluginResponse>? feed;
        using (roster.Gate.EnterScope())
        {
            if (!CanReceiveResponse(response.SessionId))
                return;
            feed = observations.ExistingResponseFeed(response.SessionId);
        }

        if (feed is not null)
            feed.SendAsync(response, response.SessionId);
        observations.AllResponses.SendAsync(response, response.SessionId);
    }

    /// <summary>
    /// False during shutdown, for a session missing from the roster, or for one that is not live.
    /// </summary>
    private bool CanReceiveResponse(Guid sessionId) =>
        !lifetime.ShuttingDown &&
        roster.Sessions.TryGetValue(sessionId, out StoredSession session) &&
        IsLiveSession(session);

    /// <summary>
    /// Drops the feeds of sessions that can no longer receive responses.
    /// </summary>
    private void PruneResponseSubscriptions()
    {
        using (roster.Gate.EnterScope())
        {
            observations.PruneResponseFeeds(CanReceiveResponse);
        }
    }

    /// <summary>
    /// Projects are sorted by Id, and sessions keep store order. Queues are read one session at a
    /// time. A duplicate session id would make Dictionary.Add throw.
    /// </summary>
    private async Task<RosterData> ReadRosterDataAsync(CancellationToken cancellationToken)
    {
        Project[] projectsFromStore = await ReadProjectsAsync(cancellationToken, false).ConfigureAwait(false);
        Project[] projects = projectsFromStore.OrderBy(project => project.Id).ToArray();

        IReadOnlyList<StoredSession> sessionsFromStore = await store.ListActiveSessionsAsync(cancellationToken)
            .ConfigureAwait(false);
        StoredSession[] ordered = sessionsFromStore.ToArray();
        Dictionary<Guid, StoredPromptQueueSnapshot> queues = new();
        foreach (StoredSession session in ordered)
            queues.Add(session.Id, await store.ReadQueueAsync(new ConversationOwner(session.Id), cancellationToken)
                .ConfigureAwait(false));
        return new RosterData(projects, ordered, queues);
    }

    /// <summary>
    /// The listing includes archived sessions, but only archived rows replace the project's
    /// archived set, under the roster gate.
    /// </summary>
    private async Task LoadArchivedRowsAsync(Guid projectId, CancellationToken cancellationToken)
    {
        IReadOnlyList<StoredSession> rows = await store.ListSessionsAsync(
            projectId,
            true,
            ConversationKind.Session,
            cancellationToken).ConfigureAwait(false);
        using (roster.Gate.EnterScope())
        {
            roster.ReplaceArchivedRows(
                projectId, rows.Where(session => session.Archived));
        }
    }

    /// <summary>
    /// Only one suspension may exist, and a second call throws. A Ready status becomes Halting, and
    /// other statuses are left alone. After the workflow gate is released, each control gate is
    /// taken briefly to capture its pump. The admission pass and pumps then feed the suspension's
    /// Completion. Any failure here, such as cancellation while waiting on a gate, disposes the
    /// suspension and rethrows.
    /// </summary>
    internal async Task<SchedulingSuspension> SuspendSchedulingAsync(
        CancellationToken cancellationToken = default)
    {
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        SchedulingSuspension suspended;
        KeyValuePair<Guid, PromptControl>[] controls;
        Task admission;
        try
        {
            using (roster.Gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
                if (schedulingSuspension is not null)
                {
                    throw new InvalidOperationException(
                        "Session scheduling is already suspended.");
                }

                if (managerStatus == SessionManagerStatus.Ready)
                    managerStatus = SessionManagerStatus.Halting;
                suspended = schedulingSuspension = new(this);
                controls = executions.Controls();
                admission = workers.AdmissionPass;
            }
        }
        finally { lifetime.WorkflowGate.Release(); }
        try
        {
            // The gate prevents a new prompt or project worker; retained execution settles first.
            var pending = new List<Task> { admission };
            foreach (KeyValuePair<Guid, PromptControl> pair in controls)
            {
                await pair.Value.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (pair.Value.Pump is { } pump) pending.Add(pump);
                }
                finally { ReleasePromptControl(pair.Value); }
            }
            suspended.Completion = DrainWorkerActivitiesAsync(
                suspended, Task.WhenAll(pending));
            return suspended;
        }
        catch
        {
            await suspended.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Clears the suspension only while it is still the current one, so a stale or repeated resume
    /// does nothing. The manager status is not restored here.
    /// </summary>
    private async Task ResumeSchedulingAsync(SchedulingSuspension suspended)
    {
        await lifetime.WorkflowGate.WaitAsync().ConfigureAwait(false);
        try
        {
            using (roster.Gate.EnterScope())
            {
                if (!ReferenceEquals(schedulingSuspension, suspended)) return;
                schedulingSuspension = null;
            }
        }
        finally { lifetime.WorkflowGate.Release(); }
    }

    /// <summary>
    /// Lists snapshots for a project without a single-session filter.
    /// </summary>
    public Task<IReadOnlyList<SessionSnapshot>> ListSessionsAsync(
        Guid projectId, bool showArchived = false, ConversationKind? kind = null,
        CancellationToken cancellationToken = default) =>
        ReadSessionSnapshotsAsync(projectId, showArchived, null, kind, cancellationToken);

    /// <summary>
    /// Throws KeyNotFoundException when the project cannot be resolved, and
    /// InvalidOperationException when no snapshot comes back. SingleOrDefault also throws if more
    /// than one does.
    /// </summary>
    internal async Task<SessionSnapshot> ReadSessionSnapshotAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        Guid projectId = ResolveProjectId(null, sessionId) ??
                         throw new KeyNotFoundException("The session project is unavailable.");
        IReadOnlyList<SessionSnapshot> snapshots = await ReadSessionSnapshotsAsync(
                projectId, false, sessionId, null, cancellationToken)
            .ConfigureAwait(false);
        return snapshots.SingleOrDefault() ??
               throw new InvalidOperationException("The session is no longer available.");
    }
}
