/*
 * Completes steering prompts, builds tool-run facts for workers and sessions, forwards viewport
 * and setting edits to the open session runtime, and runs background-worker commands. Shared
 * roster state is read only inside roster.Gate scopes. Persisted worker facts come from the store
 * and are re-read after writes, so snapshots and notifications carry the stored revision. Restore,
 * transcript read, delete and continue check the caller's worker authority before acting.
 * Lifecycle steps collect notification actions in a list rather than firing them inline. Worker
 * activities start outside the caller's execution flow and are later awaited by the drain before a
 * scheduling handoff.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Taldenix.Inference;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Durable session, project, permission, and effect owner.
/// </summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Sends a claimed steering prompt through the admission, then resolves the stored claim with
    /// the outcome under the prompt control gate. On every path the admission is disposed, queued
    /// notifications run and a session change is raised.
    /// </summary>
    private async Task<SteerResult> CompleteSteeringAsync(
        Guid sessionId, PromptControl control,
        NativeSession.SteeringAdmission admission, StoredPromptClaim claim, Task released)
    {
        // ReleasePromptControl fills this list, and it is only run in the outer finally, after the
        // gate is released, so no observer callback runs while the gate is held.
        List<Action> notifications = [];
        try
        {
            SteerResult result =
                await admission.SendAsync(claim.Input, released).ConfigureAwait(false);
            // Only Started and Closed are named, so any other SteerStatus, including one added
            // later, counts as Rejected and is logged as a refusal.
            InputAcceptance acceptance = result.Status switch
            {
                SteerStatus.Started => InputAcceptance.Accepted,
                SteerStatus.Closed => InputAcceptance.Unknown,
                _ => InputAcceptance.Rejected
            };
            // Runtime diagnostics can contain model, provider, or request
            // details. It is therefore available to the model-visible tool
            // result but deliberately not copied into host logs.
            if (acceptance == InputAcceptance.Rejected) Serilog.Log.Warning(
                "Session {SessionId} refused steering prompt {PromptId} ({Status}); the reason is not logged",
                sessionId, claim.Input.Id, result.Status);
            // The gate is taken only after the runtime send completes, so the send is not
            // serialized with other prompt-control work; claim resolution and the display record
            // happen under it.
            await control.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                try
                {
                    // Example: a Closed result resolves the claim as Unknown with neither turn id
                    // nor reason; only an Accepted claim is linked to admission.TurnId, and only a
                    // Rejected claim stores result.Diagnostic as its reason.
                    StoredPromptQueueSnapshot snapshot =
                        await store.ResolveClaimsAsync(new(sessionId), [claim], acceptance,
                            llmTurnId: acceptance == InputAcceptance.Accepted ? admission.TurnId : null,
                            reason: acceptance == InputAcceptance.Rejected ? result.Diagnostic : null)
                        .ConfigureAwait(false);
                    // The queue snapshot is published before the display entry is written, so the
                    // queue view shows the resolution even if the display write below fails.
                    ObserveQueue(sessionId, snapshot);
                    if (acceptance == InputAcceptance.Accepted)
                        try { await admission.RecordDisplayAsync(claim.Input).ConfigureAwait(false); }
                        catch (Exception e)
                        {
                            // The claim is already stored as accepted and is not rolled back; the
                            // pump is failed and the runtime's result is returned with its
                            // Diagnostic replaced instead of throwing.
                            await FailPromptPumpAsync(sessionId, e).ConfigureAwait(false);
                            return result with
                            {
                                Diagnostic = "Steering was accepted, but its display entry could not be saved: " + e.Message
                            };
                        }
                    return result;
                }
                catch (Exception e)
                {
                    // When resolving or observing the claim throws, the store's view of the prompt
                    // is uncertain, so the pump is failed and Closed is reported whatever status
                    // the runtime returned.
                    await FailPromptPumpAsync(sessionId, e).ConfigureAwait(false);
                    return new(SteerStatus.Closed,
                        "Steering acknowledgement could not be persisted: " + e.Message);
                }
            }
            finally { ReleasePromptControl(control, notifications); }
        }
        finally
        {
            // Runs on every path, including a throw from SendAsync before the gate is taken, in
            // which case notifications is still empty and only Raise has an effect.
            await admission.DisposeAsync().ConfigureAwait(false);
            foreach (Action notify in notifications) notify();
            Raise(session: sessionId);
        }
    }

    /// <summary>
    /// Checks under the roster gate that the stored revision still equals expectedRevision and that
    /// the worker is Activating, Idle or Queued with a Confirmed workspace acquisition. The file
    /// scope is resolved before the gate and snapshotted after it, so neither await happens while
    /// the lock is held.
    /// </summary>
    internal async Task<ToolRunFacts> PrepareWorkerToolRunAsync(
        Guid workerId, long expectedRevision, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        IFileScope scope = await ForWorkerAsync(workerId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The worker file scope is unavailable.");
        StoredSession worker;
        using (roster.Gate.EnterScope())
        {
            // Checked again inside the gate because ForWorkerAsync awaits, and shutdown may begin
            // in between.
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            cancellationToken.ThrowIfCancellationRequested();
            worker = roster.Sessions[workerId];
            // Example: a caller that read revision 4 while the worker is now at revision 5 gets
            // SessionStoreConcurrencyException and must re-read before preparing again.
            if (worker.Revision != expectedRevision)
                throw new SessionStoreConcurrencyException(
                    "The worker changed before run preparation.");
            if (worker.Status is not (SessionStatus.Activating or SessionStatus.Idle or SessionStatus.Queued)
                || worker.Worker.Workspace.Acquisition
                    != WorkerWorkspaceAcquisitionState.Confirmed)
                throw new InvalidOperationException(
                    "Worker run preparation requires an acquired workspace and admitted work.");
        }
        FileScopeSnapshot fileSnapshot = await scope.GetSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        // The originating session id fills the third and fourth positions and the worker id the
        // fifth; the scope target is Worker kind keyed by the worker id.
        return new(new(workerId), worker.ProjectId, worker.Worker.OriginatingSessionId,
            worker.Worker.OriginatingSessionId, workerId,
            new(HostScopeKind.Worker, workerId),
            fileSnapshot, worker.Worker.Policy);
    }

    /// <summary>
    /// Requires a readable conversation, then lets AdmitProcessScopeAsync supply the file snapshot
    /// and policy to the factory. The factory copies the session's current rules and throws if the
    /// session is not open at that moment.
    /// </summary>
    internal async Task<ToolRunFacts> PrepareSessionToolRunAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        ConversationOwner owner = new(sessionId);
        await EnsureReadableConversationAsync(owner, cancellationToken).ConfigureAwait(false);
        HostScopeTarget scope = new(HostScopeKind.Session, sessionId);
        // The fourth and fifth positions, which the worker path fills with the originating session
        // id and worker id, are null here, and the session id stands in the third.
        return await AdmitProcessScopeAsync<ToolRunFacts>(scope,
            (_, fileSnapshot, policy) => new(
                owner, roster.Sessions[sessionId].ProjectId, sessionId, null, null, scope,
                fileSnapshot, policy)
            {
                Rules = [.. (OpenSession(sessionId)
                    ?? throw new InvalidOperationException("The session is not open.")).Rules]
            }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The live session runtime, or null while archived or pending.</summary>
    private NativeSession? OpenSession(Guid sessionId)
        => executions.Runtime(sessionId) as NativeSession;

    /// <summary>
    /// Used by commands that must reach the live runtime; unlike the readers below, it throws
    /// instead of returning a neutral value.
    /// </summary>
    private NativeSession RequireOpen(Guid sessionId)
        => OpenSession(sessionId)
            ?? throw new InvalidOperationException($"Session {sessionId} is not open.");

    /// <summary>
    /// Returns 0 without touching storage when the session is archived or pending, so a closed
    /// session reports nothing more to load.
    /// </summary>
    public Task<int> LoadOlderMessagesAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
        => OpenSession(sessionId) is { } session
            ? session.LoadOlderMessagesAsync(cancellationToken)
            : Task.FromResult(0);

    /// <summary>
    /// Core-only retention repair for a merely open viewport. It marks
    /// replaced history released locally; committed turns stay on disk.
    /// </summary>
    public Task<int> ReleaseOlderMessagesAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        // The release runs synchronously on the runtime and is wrapped in a completed task; a
        // closed session reports 0 released.
        return Task.FromResult(OpenSession(sessionId) is { } session
            ? session.ReleaseOlderMessages()
            : 0);
    }

    /// <summary>
    /// Throws InvalidOperationException when the session is not open rather than dropping the
    /// command.
    /// </summary>
    public Task RecordCommandAsync(
        Guid sessionId, string text, CancellationToken cancellationToken = default)
        => RequireOpen(sessionId).RecordCommandAsync(text, cancellationToken);
    public async Task<AttachmentPreview> ReadAttachmentPreviewAsync(
        ConversationOwner owner, Guid holderId, Guid previewId, CancellationToken cancellationToken = default)
    {
        // The store is read only after EnsureReadableConversationAsync has completed for the same
        // owner.
        await EnsureReadableConversationAsync(owner, cancellationToken).ConfigureAwait(false);
        return await store.ReadAttachmentPreviewAsync(owner, holderId, previewId, cancellationToken)
            .ConfigureAwait(false);
    }
    public async Task<IReadOnlyList<ChatMessage>> ReadAllMessagesAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        ConversationOwner owner = new(sessionId);
        await EnsureReadableConversationAsync(owner, cancellationToken).ConfigureAwait(false);
        // Reads every stored turn from the store rather than the runtime's loaded window, so no
        // open runtime is needed and turns not yet loaded by LoadOlderMessagesAsync are included.
        return await store.ReadTurnsAsync(owner, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each setting edit runs the pending check before requiring an open session, so the pending
    /// refusal comes first when both conditions hold.
    /// </summary>
    public Task SetModelAsync(Guid sessionId, ModelChoice choice,
        CancellationToken cancellationToken = default)
    { RefuseEditWhilePending(sessionId); return RequireOpen(sessionId).SetModelAsync(choice, cancellationToken); }
    /// <summary>
    /// The SDK level is converted with InferenceMirror.ToLibrary before reaching the runtime, which
    /// takes the library's type.
    /// </summary>
    public Task SetThinkingLevelAsync(Guid sessionId, LlmReasoningLevel? level,
        CancellationToken cancellationToken = default)
    { RefuseEditWhilePending(sessionId); return RequireOpen(sessionId).SetThinkingLevelAsync(InferenceMirror.ToLibrary(level), cancellationToken); }
    public Task SetServiceTierAsync(Guid sessionId, LlmServiceTier? tier,
        CancellationToken cancellationToken = default)
    { RefuseEditWhilePending(sessionId); return RequireOpen(sessionId).SetServiceTierAsync(InferenceMirror.ToLibrary(tier), cancellationToken); }
    public Task SetModeAsync(Guid sessionId, PermissionMode mode,
        CancellationToken cancellationToken = default)
    {
        // The mode is read when the next request is built; editing it
        // while one is pending would change that request under a prompt
        // already awaiting it.
        RefuseEditWhilePending(sessionId);
        return RequireOpen(sessionId).SetModeAsync(mode, cancellationToken);
    }
    public Task SetRuntimeBackgroundWorkAsync(
        Guid sessionId, bool allowed, CancellationToken cancellationToken = default)
    {
        // Background-work permission is refused while a prompt is pending, like the mode and model
        // edits above.
        RefuseEditWhilePending(sessionId);
        return RequireOpen(sessionId).SetRuntimeBackgroundWorkAsync(allowed, cancellationToken);
    }

    // ---- Background work ---------------------------------------------

    private void StartWorkerActivity(Func<Task> operation)
    {
        // Worker activities are not children of their caller. Keeping them
        // under the worker drain prevents the initiating call's completion
        // or cancellation from owning the later work.
        SessionWorkers.WorkerActivity activity = workers.BeginActivity();
        // StartWithoutFlow keeps the caller's execution context out of the task. The activity is
        // disposed when operation finishes or throws, which ends it under the worker drain.
        SessionExecutionContext.StartWithoutFlow(() => Task.Run(async () =>
        {
            using (activity) await operation().ConfigureAwait(false);
        }));
    }

    /// <summary>
    /// Waits for the dispatch, then repeatedly collects all worker activity completions under the
    /// roster gate and awaits them until none remain; activities started during a wait are caught
    /// by the next pass. It throws if the suspension was replaced, or if no activities remain but
    /// workers are not settled.
    /// </summary>
    private async Task DrainWorkerActivitiesAsync(SchedulingSuspension suspension, Task dispatch)
    {
        await dispatch.ConfigureAwait(false);
        while (true)
        {
            Task[] completions;
            using (roster.Gate.EnterScope())
            {
                if (!ReferenceEquals(schedulingSuspension, suspension))
                    throw new InvalidOperationException("Scheduling resumed before worker drain completed.");
                completions = workers.ActivityCompletions();
                if (completions.Length == 0)
                {
                    if (!workers.Settled)
                        throw new InvalidOperationException(
                            "Worker resources or completion state require reconciliation before handoff. Retry after reconciliation.");
                    break;
                }
            }
            // Awaited outside the gate, so activities that take roster.Gate while finishing are
            // not blocked by this loop.
            await Task.WhenAll(completions).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Requires a plugin id, a source whose conversation run is still current, and a source
    /// conversation that is not a Project. An owner id missing from the roster passes the project
    /// check because GetValueOrDefault yields null.
    /// </summary>
    private void RequireWorkerSource(WorkerCommandAuthority authority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentException.ThrowIfNullOrWhiteSpace(authority.PluginId);
        ArgumentNullException.ThrowIfNull(authority.Source);
        if (!IsCurrentCommunicationSource(authority.Source))
            throw new InvalidOperationException("The captured conversation run is no longer active.");
        if (roster.Sessions.GetValueOrDefault(authority.Source.Owner.Id)?.Kind
                == ConversationKind.Project)
            throw new InvalidOperationException(
                "Projects delegate through Sessions. Worker controls belong to the originating ordinary Session.");
    }

    /// <summary>
    /// A null authority skips every check. Otherwise the plugin id must match the worker's owner
    /// ordinally, and the source must be the originating session or, with allowSelf, the worker
    /// itself. Example: a worker reading its own transcript passes, but the same authority deleting
    /// itself fails because parent and self are both false.
    /// </summary>
    private void RequireWorkerAuthority(
        WorkerCommandAuthority? authority, StoredSession worker, bool allowSelf = false)
    {
        if (authority is null) return;
        RequireWorkerSource(authority);
        bool parent = authority.Source.Owner == new ConversationOwner(worker.Worker.OriginatingSessionId);
        bool self = allowSelf && authority.Source.Owner == new ConversationOwner(worker.Id);
        if (parent && roster.Sessions.GetValueOrDefault(authority.Source.Owner.Id)?.Kind
                == ConversationKind.Project)
            throw new InvalidOperationException(
                "Projects delegate through Sessions. Worker controls belong to the originating ordinary Session.");
        // && binds tighter than ||, so this throws when the plugin differs, or when the source is
        // neither parent nor permitted self.
        if (!StringComparer.Ordinal.Equals(authority.PluginId, worker.Worker.OwnerPluginId)
            || !parent && !self)
            throw new InvalidOperationException(
                "Only the creating feature and originating parent may control this worker. Workers may read or finish only themselves.");
    }

    /// <summary>
    /// The originating-session project check runs even for a null authority; the source, name and
    /// model requirements apply only when an authority is given.
    /// </summary>
    private void RequireWorkerStartAuthority(WorkerCommandAuthority? authority, string pluginId,
        BackgroundWorkerRequest request)
    {
        if (roster.Sessions.GetValueOrDefault(request.OriginatingSessionId)?.Kind
                == ConversationKind.Project)
            throw new InvalidOperationException(
                "Projects delegate through Sessions. Worker controls belong to the originating ordinary Session.");
        if (authority is null) return;
        RequireWorkerSource(authority);
        // The source must be the requested originating session itself, so one session cannot start
        // a worker on behalf of another.
        if (authority.PluginId != pluginId
            || roster.Sessions.GetValueOrDefault(authority.Source.Owner.Id)?.Kind
                == ConversationKind.Project
            || authority.Source.Owner.Id != request.OriginatingSessionId)
            throw new InvalidOperationException(
                "Projects delegate through Sessions. Worker controls belong to the originating ordinary Session.");
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Name);
        if (request.Model is null)
            throw new ArgumentException(
                "Model-facing worker start requires an explicit connection/model route.",
                nameof(request));
    }

    /// <summary>Restores an archived worker while retaining all stored facts.</summary>
    public Task<BackgroundWorkerSnapshot> RestoreBackgroundWorkerAsync(Guid workerId,
        WorkerCommandAuthority authority, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authority);
        // A worker that is not archived is only authorized and returned as a snapshot, so
        // repeating the call on a live worker changes nothing.
        return RunOwnerLifecycleAsync(async notifications =>
        {
            StoredSession stored = await store.ReadWorkerAsync(workerId, cancellationToken)
                .ConfigureAwait(false) ?? throw new KeyNotFoundException("The worker does not exist.");
            RequireWorkerAuthority(authority, stored);
            if (stored.Archived)
            {
                await store.RestoreSessionAsync(workerId, cancellationToken).ConfigureAwait(false);
                // Re-read after restoring so RememberSession and the notification use the stored
                // facts after restoration, not the archived copy.
                stored = await store.ReadWorkerAsync(workerId, cancellationToken).ConfigureAwait(false);
                RememberSession(stored, false);
                notifications.Add(PrepareWorkerNotification(stored));
            }
            // The snapshot is built under the roster gate; a null result means the parent is
            // missing and is reported as KeyNotFoundException.
            using (roster.Gate.EnterScope())
                return WorkerSnapshotFor(stored)
                    ?? throw new KeyNotFoundException("The worker's parent does not exist.");
        }, cancellationToken, false);
    }

    /// <summary>Reads a bounded, read-only page of one worker's transcript.</summary>
    public async Task<TranscriptResult> ReadBackgroundWorkerTranscriptAsync(
        Guid workerId, TranscriptPage page, WorkerCommandAuthority authority,
        CancellationToken cancellationToken = default)
    {
        using SessionsLifetime.CommandActivity command = BeginCommand();
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(page);
        // Holding lifetime.WorkflowGate for the read and authority check serializes it with
        // ContinueBackgroundWorkerAsync, which takes the same gate.
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            StoredSession stored = await store.ReadWorkerAsync(workerId, cancellationToken)
                .ConfigureAwait(false) ?? throw new KeyNotFoundException("The worker does not exist.");
            // allowSelf lets a worker read its own transcript in addition to its originating
            // parent.
            RequireWorkerAuthority(authority, stored, allowSelf: true);
            return SessionPayloads.ToSdk(codec, await store.ReadTranscriptAsync(
                new(workerId), page, toolFeature: null, cancellationToken: cancellationToken).ConfigureAwait(false));
        }
        finally { lifetime.WorkflowGate.Release(); }
    }

    /// <summary>
    /// Deletes a worker owned by <paramref name="pluginId"/>.
    /// </summary>
    internal async Task DeleteBackgroundWorkerAsync(string pluginId, Guid workerId,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        await RunOwnerLifecycleAsync(notifications => DeleteBackgroundWorkerCoreAsync(
            pluginId, workerId, authority, notifications, cancellationToken), cancellationToken,
            false).ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters: authorize, fence scheduled work for this id, finish any cancelled
    /// acquisition, remove the workspace, then re-read and delete. After the single cancellation
    /// check, later store calls use CancellationToken.None so a cancel cannot stop deletion
    /// partway.
    /// </summary>
    private async Task DeleteBackgroundWorkerCoreAsync(
        string pluginId, Guid workerId, WorkerCommandAuthority? authority,
        List<Action> notifications, CancellationToken cancellationToken)
    {
        StoredSession worker = await store.ReadWorkerAsync(workerId, cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException("The worker does not exist.");
        RequireWorkerAuthority(authority, worker);
        // Checked besides the authority because a null authority skips RequireWorkerAuthority,
        // while the pluginId argument is always compared.
        if (!StringComparer.Ordinal.Equals(pluginId, worker.Worker.OwnerPluginId))
            throw new InvalidOperationException("Only the creating plugin can delete this worker.");
        cancellationToken.ThrowIfCancellationRequested();
        await FenceScheduledWorkersAsync(notifications, null, null, workerId).ConfigureAwait(false);
        // Cancelled acquisition was retained only until its stored
        // reservation finished.
        StoredSession? cancelled =
            await CompleteCancelledAcquisitionAsync(workerId).ConfigureAwait(false);
        if (cancelled is not null) notifications.Add(PrepareWorkerNotification(cancelled));
        // Retire workspace work after the fence.
        await RemoveEndedWorkspacesAsync([workerId], CancellationToken.None,
            removeWorkspace: true).ConfigureAwait(false);
        // Re-read so the revision passed to DeleteWorkerAsync is the one stored after fencing and
        // workspace removal.
        worker = await store.ReadWorkerAsync(workerId, CancellationToken.None).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The worker disappeared before deletion settled.");
        // The final SDK snapshot supplies the lifecycle's stable label and
        // metadata for observers. Read it under the same scope rule as every
        // other presentation of the roster-owned worker.
        BackgroundWorkerSnapshot? removed;
        // Captured before the store deletion and before ForgetSession removes the worker from the
        // roster.
        using (roster.Gate.EnterScope()) removed = WorkerSnapshotFor(worker);
        await store.DeleteWorkerAsync(workerId, worker.Revision, pluginId, CancellationToken.None)
            .ConfigureAwait(false);
        ChangeScopeOwners(() => roster.ForgetSession(workerId));
        // The removal event is sent only when a snapshot could be built, that is, when the
        // worker's parent was still known.
        if (removed is not null)
            notifications.Add(() => observations.WorkerChanges.SendAsync(
                new BackgroundWorkerEvent(removed, Removed: true)));
        // Queued after the removal event, so background resources are refreshed once the event has
        // been sent.
        notifications.Add(RefreshBackgroundResources);
    }

    /// <summary>
    /// Starts a new bounded turn in a stopped worker's retained conversation.
    /// Only its creating plugin may continue it; the prompt becomes the next
    /// user message and every subsequent observer update belongs to the same worker record.
    /// </summary>
    internal async Task ContinueBackgroundWorkerAsync(string pluginId, Guid workerId,
        string prompt, WorkerCommandAuthority? authority = null,
        IReadOnlyList<string>? attachmentPaths = null,
        CancellationToken cancellationToken = default)
    {
        using SessionsLifetime.CommandActivity command = BeginCommand();
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        // Each pass takes WorkflowGate and revalidates the worker. It then either continues the
        // worker and leaves the loop, or releases the gate, waits for pending owner settlements
        // and tries again with a fresh read.
        Action notifyCreate;
        while (true)
        {
            await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            Task[] settlements;
            try
            {
                ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
                StoredSession worker = await store
                    .ReadWorkerAsync(workerId, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException("The worker does not exist.");
                RequireWorkerAuthority(authority, worker);
                if (!StringComparer.Ordinal.Equals(pluginId, worker.Worker.OwnerPluginId))
                    throw new InvalidOperationException(
                        "Only the creating plugin can continue this worker.");
                IReadOnlyList<BackgroundWorkerTurn> retainedTurns = worker.Worker.Turns;
                // Reads the latest retained turn; a null Outcome means that turn has not settled
                // yet.
                if (retainedTurns[^1].Outcome is null)
                    throw new InvalidOperationException(
                        "The previous worker turn must settle before accepting another prompt.");
                RequirePromptOwner(worker.Worker.OriginatingSessionId,
                    PromptControlFor(worker.Worker.OriginatingSessionId));
                RequireWorkerFamilyEnabled(pluginId);
                settlements = workers.OwnerSettlements(workerId);
                if (settlements.Length == 0)
                {
                    IReadOnlyList<Guid> attachments = await DelegatedAttachmentsAsync(
                        worker.Worker.OriginatingSessionId, attachmentPaths,
                        cancellationToken).ConfigureAwait(false);
                    // Example: a worker read at revision 7 is continued with revision 7; the store
                    // records the prompt and attachments, the status is then set to Working, and
                    // the worker is re-read so the notification carries both.
                    StoredSession updated = await store.ContinueWorkerAsync(workerId,
                        worker.Revision, pluginId, prompt, attachments,
                        cancellationToken).ConfigureAwait(false);
                    await SetSessionStatusAsync(new(workerId), SessionStatus.Working,
                        CancellationToken.None).ConfigureAwait(false);
                    updated = await store.ReadWorkerAsync(workerId, CancellationToken.None)
                        .ConfigureAwait(false);
                    notifyCreate = PrepareWorkerNotification(updated);
                    break;
                }
            }
            finally { lifetime.WorkflowGate.Release(); }
            // Waited outside the gate so settlements that need WorkflowGate can finish; the next
            // pass re-reads the worker because it may have changed meanwhile.
            foreach (Task all in settlements) await all.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        // The notification, change raise and scheduler wake happen only after the gate is
        // released; the wake lets the scheduler pick up the worker now marked Working.
        notifyCreate();
        Raise();
        WakeWorkerScheduler();
    }

    /// <summary>
    /// Requests that an active worker stop.
    /// </summary>
    public Task<BackgroundWorkerSnapshot> StopBackgroundWorkerAsync(Guid workerId,
        WorkerCommandAuthority? authority = null, CancellationToken cancellationToken = default)
        => StopWorkerCoreAsync(workerId, authority, view: null,
            cancellationToken: cancellationToken);
}
