/*
 * Handles edits to a session's configuration, on-demand context compaction, communication
 * lifecycle wake-ups, transcript and history reads, and the explicit ICoreSessions members. An
 * update flows from UpdateSessionAsync through ApplySessionUpdateAsync into SaveSessionEditAsync,
 * which merges and saves the record and notifies views. FinishSessionEditAsync then prepares the
 * new model under the session's prompt gate, and SessionEditResultAsync reads the result back.
 * Preparation that cannot run yet is parked on the prompt control and later retried by
 * ResumePendingModelPreparationAsync. Roster state is read under roster.Gate, per-session work
 * under the prompt control's gate, and long runtime work is awaited only after admission is
 * released.
 */
using Taldenix.Agent.Host.Core.Agent.Tools;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Common.Workspaces;
using Taldenix.Agent.Sdk;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Owns the service-lifetime open-session roster and accepts application-initiated
/// input on resident sessions.
/// </summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier,
    ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Runs `action` inside an owner lifecycle, then settles communication. Before the action it
    /// records every open question on the affected owners and which outside sources must be woken.
    /// Afterwards, even on failure, it republishes those questions and refreshes the woken queues.
    /// `affected` is evaluated inside the lifecycle callback, not when this method is called.
    /// Example: owners A and B are affected. An open question from C to A wakes C. A question from
    /// B to A wakes nobody, because B is itself affected.
    /// </summary>
    private async Task RunCommunicationLifecycleAsync(
        Func<IEnumerable<ConversationOwner>> affected,
        Func<List<Action>, Task> action,
        CancellationToken cancellationToken)
    {
        // The command scope is disposed at method exit, so it also covers the publishing and
        // refreshing in the finally block.
        using var barrier = BeginCommand(false, false);
        // Both sets live outside the try so the finally block sees whatever the scan collected,
        // even when the action or the lifecycle throws.
        var wake = new HashSet<ConversationOwner>();
        var open = new HashSet<Guid>();
        try
        {
            await RunOwnerLifecycleAsync(async notifications =>
            {
                // Deduplicates the owners produced by `affected`, and serves as the exclusion set
                // when deciding which sources to wake.
                var unavailable = new HashSet<ConversationOwner>();
                foreach (var owner in affected())
                    unavailable.Add(owner);
                foreach (var owner in unavailable)
                {
                    var onOwner = await store.ReadConversationQuestionsAsync(
                        owner, cancellationToken).ConfigureAwait(false);
                    // Every open question on an affected owner is collected, whichever way it
                    // points, so it is republished once the lifecycle settles.
                    open.UnionWith(onOwner
                        .Where(question => question.QuestionState == ConversationQuestionState.Open)
                        .Select(question => question.Id));
                    // An open question addressed to an affected owner by a source outside
                    // the affected set wakes that source's queue.
                    foreach (var question in onOwner.Where(question =>
                                 question.QuestionState == ConversationQuestionState.Open
                                 && question.Recipient == owner
                                 && !unavailable.Contains(question.Source.Owner)))
                        wake.Add(question.Source.Owner);
                }
                // The action runs after the scan, so the collected sets reflect question state
                // from before the action changed it.
                await action(notifications).ConfigureAwait(false);
            }, cancellationToken, false)
                .ConfigureAwait(false);
        }
        finally
        {
            // The pulse comes before any question is republished or any queue is refreshed.
            communicationQuestions?.Pulse();
            foreach (var question in open)
                await PublishQuestionAsync(question).ConfigureAwait(false);
            // Each refresh is isolated: a failure is logged and the remaining owners are still
            // refreshed, so refresh errors never escape the finally block.
            foreach (var owner in wake)
                try { await RefreshCommunicationQueueAsync(owner).ConfigureAwait(false); }
                catch (Exception error)
                {
                    logger.Warning(
                        error,
                        "Communication outcome for {Owner} remains queued after lifecycle settlement",
                        owner);
                }
        }
    }

    private bool IsCurrentCommunicationSource(ConversationCommandSource source)
    {
        // True only when the source names a run the manager still owns: a nonempty
        // run id and invocation id, the session live and not closing, and no
        // shutdown under way.
        if (source.RunId == Guid.Empty || string.IsNullOrWhiteSpace(source.InvocationId)
            || lifetime.ShuttingDown)
            return false;
        // The roster lookup and the run comparison share one lock, so they see a consistent
        // roster. Without an open runtime or a current run, the final comparison is false.
        lock (roster.Gate)
            return roster.Sessions.TryGetValue(source.Owner.Id, out var session)
                   && IsLiveSession(session)
                   && !lifetime.IsClosing(session.ProjectId)
                   && OpenSession(source.Owner.Id)?.CurrentRun?.RunId == source.RunId;
    }

    /// <summary>
    /// Tells the owner's views that its communication queue changed (a question opened or closed,
    /// a refusal was kept), so they read it again. Does nothing while the manager shuts down.
    /// </summary>
    private Task RefreshCommunicationQueueAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        // The notice is raised synchronously, so the returned task is always already complete.
        if (!lifetime.ShuttingDown)
            RaiseSessionChange(owner.Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads every context replacement the store still marks unresolved. It logs a warning for each
    /// one that `executions.ReportCompaction` accepts, which is when it returns true. Cancellation
    /// is checked between replacements, so a cancelled call stops before the next report.
    /// </summary>
    private async Task ReportUnresolvedCompactionsAsync(CancellationToken cancellationToken)
    {
        var unresolved = await store.ReadUnresolvedContextReplacementsAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var replacement in unresolved)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (executions.ReportCompaction(replacement.Id))
                logger.Warning(
                    "Compaction recovery for session {ConversationId}: proposal {ReplacementId} in context {ExecutionContextId} has unknown acceptance; original checkpoint {OriginalCheckpointId} is retained. No continuation or tools were replayed. Select a settled context explicitly before new work",
                    replacement.Owner.Id,
                    replacement.Id,
                    replacement.ExecutionContextId,
                    replacement.OriginalCheckpointId);
        }
    }

    /// <summary>
    /// Compacts an idle session's context now. Refused while another operation owns
    /// admission, a prompt is admitted, the session is starting, or incompatible
    /// execution resources await cleanup.
    /// </summary>
    public async Task<SessionCompactionResult> CompactAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Admission order: validate the id, try the gate without waiting, then check ownership,
        // the running prompt, startup, and leftover processes. Only after these checks does it
        // start the compaction.
        using var command = BeginCommand(false, false);
        if (sessionId == Guid.Empty)
            throw new ArgumentException("A session identity cannot be empty.", nameof(sessionId));
        var control = PromptControlFor(sessionId);
        TaskCompletionSource? released = null;
        // A zero timeout makes a contended gate an immediate Busy result instead of a wait.
        // Ownership is still checked first, so an unknown or foreign session throws rather than
        // reporting Busy.
        if (!await control.Gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            RequirePromptOwner(sessionId, control);
            return new SessionCompactionResult(SessionCompactionStatus.Busy, null, null,
                "Another session operation owns admission.");
        }
        Task<SessionCompactionResult> compaction;
        try
        {
            RequirePromptOwner(sessionId, control);
            if (control.Running)
                return new SessionCompactionResult(SessionCompactionStatus.Busy, null, null,
                    "The session has an admitted prompt.");
            if (executions.Starting(sessionId))
                return new SessionCompactionResult(SessionCompactionStatus.Busy, null, null,
                    "The session is still starting.");
            if (await HasIncompatibleSessionProcessesAsync(sessionId, cancellationToken)
                    .ConfigureAwait(false))
                return new SessionCompactionResult(SessionCompactionStatus.Busy, null, null,
                    "Incompatible execution resources are awaiting cleanup.");
            // Indexing the roster directly relies on RequirePromptOwner above having confirmed the
            // session.
            var runtime = await OpenRuntimeAsync(roster.Sessions[sessionId], cancellationToken)
                .ConfigureAwait(false);
            var policy = await runtime.ReadContextPolicyAsync().ConfigureAwait(false);
            // The compaction receives the completion source's task before the gate is released in
            // the finally. The early Busy returns pass a null source instead.
            released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            compaction = runtime.CompactNowAsync(policy, released.Task, cancellationToken);
        }
        finally { ReleaseAdmission(control, released, false); }
        // Compaction is awaited only after admission has been released, so the gate is not held
        // for the whole run.
        return await compaction.ConfigureAwait(false);
    }

    /// <summary>
    /// Whole-conversation edit of model, context policy, title and background-work
    /// permission. Refused synchronously while the session's workspace is still
    /// being prepared.
    /// </summary>
    public Task<SessionUpdateResult> UpdateSessionAsync(
        SessionUpdate request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Thrown synchronously, before any edit is committed.
        RefuseEditWhilePending(request.SessionId);
        // Validation inside ApplySessionUpdateAsync throws when the returned task is awaited,
        // unlike the pending-workspace refusal above.
        return PublishedAsync(ApplySessionUpdateAsync(request, cancellationToken));
    }

    /// <summary>
    /// The edit's change notice waits while another holder has the session's prompt gate, so the
    /// published views are brought up to date before the edit completes: a read after it sees it.
    /// </summary>
    private async Task<SessionUpdateResult> PublishedAsync(Task<SessionUpdateResult> update)
    {
        // If the update throws, no notifications are prepared or raised. Otherwise the prepared
        // delegate runs before the result is returned.
        var result = await update.ConfigureAwait(false);
        (await PrepareManagedNotificationsAsync().ConfigureAwait(false))();
        return result;
    }

    /// <summary>
    /// Refuses an edit to a session whose workspace is still being prepared.
    /// </summary>
    private void RefuseEditWhilePending(Guid sessionId)
    {
        // pendingWorkspaces is checked under roster.Gate, the same lock the roster is read under.
        lock (roster.Gate)
            if (pendingWorkspaces.Contains(sessionId))
                throw new InvalidOperationException(
                    "This session's workspace is still being prepared. Edit it once it is ready.");
    }

    /// <summary>
    /// Rejects a negative expected revision, a policy without granted directories, and an invalid
    /// model. It then translates the SDK request into a configuration edit.
    /// </summary>
    private Task<SessionUpdateResult> ApplySessionUpdateAsync(
        SessionUpdate request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentOutOfRangeException.ThrowIfNegative(request.ExpectedRevision);
        if (request.Policy is { } policy)
            ArgumentNullException.ThrowIfNull(policy.GrantedDirectories);
        ModelSelectionRules.Validate(request.Model);
        // Only the route's connection, provider and model id are carried into the choice. Thinking
        // level and tier travel as separate edit fields.
        var model = request.Model is { } value
            ? new ModelChoice(value.Route.ConnectionId, value.Route.ProviderId, value.Route.ModelId, value.Route.ModelId, null, null, null)
            : null;
        // HasThinking and HasTier follow whether a model was supplied, so this path never edits
        // thinking or tier on their own. HasPrimary follows whether a policy was supplied, so a
        // policy with no primary directory clears it. guardGrants routes newly added directories
        // through KeptGrantsAsync.
        return SaveSessionEditAsync(request.SessionId, new SessionConfigurationEdit(
            model,
            HasThinking: model is not null,
            InferenceMirror.ToLibrary(request.Model?.ThinkingLevel),
            request.Policy?.Mode,
            request.Title,
            request.Policy?.GrantedDirectories,
            request.AllowRuntimeBackgroundWork,
            HasPrimary: request.Policy is not null,
            request.Policy?.PrimaryDirectory,
            HasTier: model is not null,
            InferenceMirror.ToLibrary(request.Model?.ServiceTier),
            ClaimWorkspace: null,
            request.Policy?.ReadDirectories),
        cancellationToken, expectedRevision: request.ExpectedRevision,
        guardGrants: true);
    }

    /// <summary>
    /// Merges the edit into the stored session, saves it when something changed, hands the saved
    /// record to the open runtime, and prepares the new model while the session is idle.
    /// </summary>
    private async Task<SessionUpdateResult> SaveSessionEditAsync(
        Guid sessionId, SessionConfigurationEdit edit, CancellationToken cancellationToken,
        long? expectedRevision = null, NativeSession? requiredRuntime = null,
        bool onlyUnnamed = false, bool prepareIdle = true, bool initializeModel = false,
        ModelSelection? unusable = null, string? removedWorkspace = null,
        bool guardGrants = false)
    {
        StoredSession current;
        Project owner;
        ManagedView<SessionSnapshot> view;
        // Everything up to the change notice runs inside one command scope. Model preparation runs
        // after the scope has closed.
        using (BeginCommand())
        {
            lock (roster.Gate)
            {
                // Optimistic concurrency check: with expected revision 4 and a stored revision of
                // 5, the edit throws before anything is merged.
                current = roster.Sessions.GetValueOrDefault(sessionId) ?? throw new KeyNotFoundException($"Session {sessionId} does not exist.");
                if (expectedRevision is { } expected && current.Revision != expected)
                    throw new SessionStoreConcurrencyException("The session metadata changed.");
                // When a runtime is required, it must be the very instance currently open for the
                // session, not just some open runtime.
                if (requiredRuntime is not null && !ReferenceEquals(OpenSession(sessionId), requiredRuntime))
                    throw new InvalidOperationException("The session is not available for configuration changes.");
                // First throws if the session's project is missing from the roster.
                owner = roster.Projects.First(project => project.Id == current.ProjectId);
            }
            // With onlyUnnamed set, a titled session is left untouched and its current state is
            // returned without a save.
            if (onlyUnnamed && current.Title != UnnamedSession)
                return await SessionEditResultAsync(sessionId, cancellationToken).ConfigureAwait(false);

            // A model replacement brings its own thinking level and tier; either one edited alone is
            // layered onto the current model. Initializing keeps a usable current model.
            var model = edit.Model is null || initializeModel && current.Model is not null && current.Model != unusable
                ? current.Model
                : new ModelSelection(edit.Model.Route, InferenceMirror.ToSdk(edit.Thinking)) { ServiceTier = InferenceMirror.ToSdk(edit.Tier) };
            // The model above is the current model when the edit has none, or when initializing
            // over a usable current model. Otherwise it is built from the edit's route, thinking
            // level and tier. Editing thinking or tier alone on a session with no model throws
            // "Choose a model first."
            if (edit.Model is null && (edit.HasThinking || edit.HasTier))
                model = (model ?? throw new InvalidOperationException("Choose a model first.")) with
                {
                    ThinkingLevel = edit.HasThinking ? InferenceMirror.ToSdk(edit.Thinking) : model.ThinkingLevel,
                    ServiceTier = edit.HasTier ? InferenceMirror.ToSdk(edit.Tier) : model.ServiceTier,
                };
            ModelSelectionRules.Validate(model);
            // A null grants list in the edit keeps the current grants.
            var grants = edit.Grants ?? current.Grants;
            var primary = edit.HasPrimary ? edit.Primary : current.PrimaryDirectory;
            // A primary equal to the project's working directory is stored as null. With working
            // directory "/repo" and an edit primary of "/repo", the primary becomes null.
            if (primary == owner.WorkingDirectory) primary = null;
            var created = current.CreatedWorkspaces;
            // The claimed path is resolved with ToolPaths.Real and appended only if it is not
            // already present by ordinal comparison, so repeated claims do not duplicate it.
            if (edit.ClaimWorkspace is { } claimed && !created.Contains(ToolPaths.Real(claimed), StringComparer.Ordinal))
                created = [.. created, ToolPaths.Real(claimed)];
            // Removing a workspace overrides any grants in the edit. Grants are rebuilt from the
            // current directories, so removing "/w/feature" turns ["/w/feature/src", "/other"]
            // into ["/other"]. The primary is cleared when the effective primary lies inside the
            // removed path.
            if (removedWorkspace is { } removed)
            {
                created = [.. created.Where(path => !PathContainment.IsWithin(path, removed))];
                grants = [.. current.Directories.Where(path => !PathContainment.IsWithin(ToolPaths.Real(path), removed))];
                if (PathContainment.IsWithin(ToolPaths.Real(EffectivePrimary(current, owner)), removed)) primary = null;
            }
            // Only directories absent from current.Directories (ordinal) are checked. With current
            // ["/a"], edit ["/a","/b","/c"] and kept ["/b"], the grants become ["/a","/b"].
            if (guardGrants && grants is not null && grants.Except(current.Directories, StringComparer.Ordinal).ToArray() is { Length: > 0 } added)
            {
                var kept = await KeptGrantsAsync(added, "session.granted-directories", cancellationToken).ConfigureAwait(false);
                grants = [.. grants.Where(path => !added.Contains(path, StringComparer.Ordinal) || kept.Contains(path, StringComparer.Ordinal))];
            }
            // Fields the edit leaves null keep their current values. Read directories are
            // recomputed from the old and new grant sets.
            var updated = current with
            {
                Title = edit.Title ?? current.Title,
                Grants = grants,
                ReadDirectories = FolderGrants.ReadAfterEdit(null, grants ?? [], edit.ReadGrants, current.Directories, current.ReadDirectories),
                Model = model!,
                Mode = edit.Mode ?? current.Mode,
                AllowRuntimeBackgroundWork = edit.BackgroundWork ?? current.AllowRuntimeBackgroundWork,
                PrimaryDirectory = primary!,
                CreatedWorkspaces = created,
            };
            // Collection members are swapped back to their current values for the record
            // comparison, and are then compared element by element with ordinal comparison. Two
            // equal lists held as different instances therefore do not count as a change.
            var changed = updated with { Grants = current.Grants, ReadDirectories = current.ReadDirectories, CreatedWorkspaces = current.CreatedWorkspaces } != current
                || !updated.Directories.SequenceEqual(current.Directories, StringComparer.Ordinal)
                || !updated.ReadDirectories.SequenceEqual(current.ReadDirectories, StringComparer.Ordinal)
                || !updated.CreatedWorkspaces.SequenceEqual(current.CreatedWorkspaces, StringComparer.Ordinal);
            // An unchanged edit skips the store write and keeps the current record, including its
            // Updated time and revision.
            var saved = changed
                ? await store.SaveSessionAsync(updated with { Updated = clock.GetUtcNow() }, cancellationToken).ConfigureAwait(false)
                : current;
            // Only a saved change is remembered in the roster and produces a change notice.
            if (changed) RememberSession(saved, false);
            Action? notify = changed ? () => RaiseSessionChange(sessionId) : null;
            // An open runtime receives the saved record and fresh rules. If it returns its own
            // notifier, that notifier replaces the plain session-change notice.
            if (OpenSession(sessionId) is { } open && ProjectOf(open) is { } project)
            {
                var (roots, denies) = await RulesForAsync(open, project, cancellationToken).ConfigureAwait(false);
                notify = open.ApplySavedConfiguration(saved, edit.Model!, roots, denies, project.SystemPrompt) ?? notify;
            }
            // At most one notice is raised, and it is raised before the view is captured below.
            notify?.Invoke();
            // The captured view lets FinishSessionEditAsync tell whether a later projection has
            // superseded this edit.
            lock (roster.Gate) view = observations.SessionView(sessionId);
            current = saved;
        }
        // Model preparation runs only when preparation is allowed and the edit carried a model.
        await FinishSessionEditAsync(current, view, prepareIdle && edit.Model is not null, cancellationToken).ConfigureAwait(false);
        return await SessionEditResultAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<SessionUpdateResult> SessionEditResultAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // The result is always read back from the snapshot, including when nothing changed.
        var snapshot = await ReadSessionSnapshotAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return new SessionUpdateResult(snapshot, snapshot.ModelTransition, snapshot.PolicyTransition);
    }

    /// <summary>
    /// Prepares the saved model on an idle runtime. It does nothing if the session is no longer
    /// owned, if the stored model differs from the saved one, or if a later view has replaced this
    /// one. It also returns silently while a prompt runs or the runtime is busy. During startup or
    /// process cleanup it parks the work on the control instead.
    /// </summary>
    private async Task FinishSessionEditAsync(
        StoredSession saved, ManagedView<SessionSnapshot> view,
        bool modelChanged, CancellationToken cancellationToken)
    {
        var control = PromptControlFor(saved.Id);
        Task<ModelTransitionSnapshot>? work = null;
        TaskCompletionSource? admissionReleased = null;
        // Nothing to prepare is decided before the gate: a runtime opened under the gate (the
        // prompt pump's) saves its initial model through here.
        if (!modelChanged || saved.Model is null)
            return;
        // Unlike CompactAsync, this waits for the gate rather than refusing when it is contended.
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Records compare by value here: a later edit that stored a different model makes this
            // preparation obsolete.
            if (!IsPromptOwner(saved.Id, control, out var stored, out _)
                || stored.Model != saved.Model)
                return;
            lock (roster.Gate)
                // Acknowledge only the post-commit projection.
                if (!ReferenceEquals(observations.SessionView(saved.Id), view))
                    return;
            if (control.Running)
                return;
            if (OpenSession(saved.Id)?.Busy == true)
                return;
            // While the session is starting or incompatible handles still own it,
            // preparation is deferred until cleanup.
            var stillConstructing = executions.Starting(saved.Id)
                || await HasIncompatibleSessionProcessesAsync(saved.Id, cancellationToken)
                    .ConfigureAwait(false);
            if (stillConstructing)
            {
                // The parked pair is what ResumePendingModelPreparationAsync later checks and
                // consumes.
                control.PendingModelPreparation = (saved, view);
                return;
            }
            // Clears any earlier parked preparation, because this one supersedes it.
            control.PendingModelPreparation = null;
            var runtime = await OpenRuntimeAsync(stored, cancellationToken).ConfigureAwait(false);
            var policy = await runtime.ReadContextPolicyAsync().ConfigureAwait(false);
            // Same hand-off as CompactAsync: the preparation receives the completion task, and the
            // finally passes the source to ReleaseAdmission.
            admissionReleased = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            work = runtime.PrepareIdleModelAsync(policy, admissionReleased.Task, cancellationToken);
        }
        finally { ReleaseAdmission(control, admissionReleased, false); }
        // work stays null on every early return, so only a started preparation is awaited, and
        // only after admission is released.
        if (work is not null)
            await work.ConfigureAwait(false);
    }

    /// <summary>
    /// Retries a parked model preparation under the prompt gate. The parked entry must be
    /// unchanged, the session must not be stopping, and the parked view must still be current.
    /// </summary>
    private async Task ResumePendingModelPreparationAsync(Guid sessionId, PromptControl control)
    {
        await control.Gate.WaitAsync().ConfigureAwait(false);
        (StoredSession Session, ManagedView<SessionSnapshot> View)? pending = null;
        try
        {
            pending = control.PendingModelPreparation;
            // The stored model must be the same instance as the one recorded when the preparation
            // was parked.
            if (pending is null || control.Stopping
                || !IsPromptOwner(sessionId, control, out var saved, out _)
                || !ReferenceEquals(saved.Model, pending.Value.Session.Model))
                return;
            lock (roster.Gate)
            {
                // A later complete projection supersedes this retained boundary;
                // clear it only for the exact snapshot the pending edit rendered.
                if (!ReferenceEquals(observations.SessionView(sessionId), pending.Value.View)
                    || executions.Starting(sessionId))
                    return;
            }
            // The parked entry is cleared before the work starts; the catch below restores it if
            // the work fails.
            control.PendingModelPreparation = null;
            // No caller token applies here, so preparation runs to completion once started. The
            // gate is held throughout, so no admission completion task is passed.
            var runtime = await OpenRuntimeAsync(saved, CancellationToken.None).ConfigureAwait(false);
            var policy = await runtime.ReadContextPolicyAsync().ConfigureAwait(false);
            await runtime.PrepareIdleModelAsync(policy, cancellationToken: default).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A failed preparation is parked again only while this manager still owns the session.
            // The failure is logged, not rethrown, while cancellation propagates.
            if (IsPromptOwner(sessionId, control, out _, out _))
                control.PendingModelPreparation = pending;
            logger.Warning(error, "Pending idle model preparation failed for session {SessionId}", sessionId);
        }
        finally { control.Gate.Release(); }
    }

    /// <summary>
    /// Reads the linear transcript as `[role]` blocks in chronological
    /// (oldest-first) order, paging backward from the most recent turns.
    /// Reads the durable committed history; never mutates and never resumes
    /// the connection.
    /// </summary>
    public async Task<string> ReadChatHistoryTextAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        var owner = new ConversationOwner(sessionId);
        // Fails before any history is read if the id is empty, the manager is shutting down, or
        // the session is missing, archived or in a dead project.
        await EnsureReadableConversationAsync(owner, cancellationToken).ConfigureAwait(false);
        // Pages are read backward and assembled oldest-first.
        var window = await store.ReadRecentTurnsAsync(owner,
            ChatHistoryPage, cancellationToken).ConfigureAwait(false);
        var pages = new List<string>();
        var page = window.Turns;
        // Each page joins only turns that have text, and a page with no text adds nothing. With no
        // turns at all, the result is an empty string.
        while (page.Count > 0)
        {
            var text = string.Join("\n\n", page.Where(static turn => turn.Text.Length > 0)
                .Select(static turn => $"[{turn.Role}]\n{turn.Text}"));
            if (text.Length > 0)
                pages.Add(text);
            // The first turn's id is the cursor for the next older page; a turn without an id ends
            // the paging.
            if (page[0].Id is not { } before)
                break;
            page = await store.ReadTurnsBeforeAsync(owner, before,
                ChatHistoryPage, cancellationToken).ConfigureAwait(false);
        }
        // Pages were collected newest first. Reversing them gives oldest first, so P3, P2, P1
        // becomes P1, P2, P3.
        pages.Reverse();
        return string.Join("\n\n", pages);
    }

    public Task<TranscriptResult> ReadTranscriptAsync(ConversationOwner owner,
        TranscriptPage page, CancellationToken cancellationToken = default)
        => ReadTranscriptAsync(owner, page, toolFeature: null, cancellationToken);

    internal async Task<TranscriptResult> ReadTranscriptAsync(ConversationOwner owner,
        TranscriptPage page, string? toolFeature,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        await EnsureReadableConversationAsync(owner, cancellationToken).ConfigureAwait(false);
        // The codec is captured once, so the store result is converted with the instance that was
        // current when the read started.
        var sdkCodec = codec;
        var transcript = await store.ReadTranscriptAsync(owner, page, toolFeature, cancellationToken).ConfigureAwait(false);
        return SessionPayloads.ToSdk(sdkCodec, transcript);
    }

    public async Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        await EnsureReadableConversationAsync(owner, cancellationToken).ConfigureAwait(false);
        return await store.ListExecutionContextSnapshotsAsync(owner, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ModelContextSnapshot?> ReadModelContextAsync(ConversationOwner owner,
        Guid contextId, CancellationToken cancellationToken = default)
    {
        // An empty context id is rejected before any readability check. A context the store cannot
        // find comes back as null rather than throwing.
        if (contextId == Guid.Empty)
            throw new ArgumentException("A context identity cannot be empty.", nameof(contextId));
        await EnsureReadableConversationAsync(owner, cancellationToken).ConfigureAwait(false);
        return await store.ReadModelContextAsync(owner, contextId, cancellationToken)
            .ConfigureAwait(false) is { } context
            ? SessionPayloads.ToSdk(codec, context)
            : null;
    }

    /// <summary>
    /// Checks run in order: argument, cancellation, shutdown, stored session, then the roster. A
    /// session that exists in the store but is archived, or belongs to a dead project, still throws
    /// KeyNotFoundException.
    /// </summary>
    private async Task EnsureReadableConversationAsync(
        ConversationOwner owner, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (owner.Id == Guid.Empty)
            throw new ArgumentException("A conversation requires a nonempty session identity.", nameof(owner));
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        var session = await store.ReadSessionAsync(owner.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The conversation does not exist.");
        ResolveProjectId(null, session.Id);
    }

    /// <summary>
    /// Either id may be null, but a supplied one must not be empty. A session id fixes the project,
    /// and a supplied project id must match it. With both null, the method returns null after only
    /// the shutdown check.
    /// </summary>
    internal Guid? ResolveProjectId(Guid? projectId, Guid? sessionId)
    {
        if (projectId == Guid.Empty || sessionId == Guid.Empty)
            throw new ArgumentException("Provided application identities cannot be empty.");
        // The shutdown check and all roster reads happen under one lock, so they agree with each
        // other.
        lock (roster.Gate)
        {
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            if (sessionId is { } suppliedSessionId)
            {
                if (!roster.Sessions.TryGetValue(suppliedSessionId, out var session)
                    || session.Archived)
                    throw new KeyNotFoundException("The session is unavailable or archived.");
                if (projectId is { } suppliedProjectId && suppliedProjectId != session.ProjectId)
                    throw new ArgumentException("The session does not belong to the supplied project.");
                projectId = session.ProjectId;
            }
            if (projectId is { } selectedProjectId && !IsLiveProject(selectedProjectId))
                throw new KeyNotFoundException("The project is unavailable or archived.");
        }
        return projectId;
    }

    private bool IsLiveSession(StoredSession session)
        => !session.Archived && IsLiveProject(session.ProjectId);

    private bool IsLiveProject(Guid projectId)
        => LiveProject(projectId) is not null;

    private Project? LiveProject(Guid projectId)
        => roster.Projects.FirstOrDefault(project => project.Id == projectId && !project.Archived);

    /// <summary>
    /// A session is editable when it is live, its project is not closing, and its execution control
    /// is either absent or not closed.
    /// </summary>
    private bool IsEditableSession(StoredSession session)
    {
        if (!IsLiveSession(session) || lifetime.IsClosing(session.ProjectId))
            return false;
        var control = executions.ExistingControl(session.Id);
        return control?.Closed != true;
    }

    /// <summary>
    /// Conversation additions since a revision and membership removals through it.
    /// </summary>
    internal (long Revision, IReadOnlySet<Guid> Removed) ConversationChangesSince(long revision)
        => observations.ChangesSince(revision);

    /// <summary>
    /// These explicit ICoreSessions members forward unchanged to same-named members of this class.
    /// </summary>
    System.Threading.Tasks.Task<bool> ICoreSessions.IsSessionOpenAsync(
        Guid sessionId, CancellationToken cancellationToken)
        => IsSessionOpenAsync(sessionId, cancellationToken);

    System.Threading.Tasks.Task ICoreSessions.WaitForRunSettlementAsync(
        Guid sessionId, Guid runId, CancellationToken cancellationToken)
        => WaitForRunSettlementAsync(sessionId, runId, cancellationToken);

    System.Threading.Tasks.Task<Guid> ICoreSessions.EnqueueApplicationInputAsync(
        Guid sessionId, string text, CancellationToken cancellationToken)
        => EnqueueApplicationInputAsync(sessionId, text, cancellationToken);

    System.Threading.Tasks.Task<Guid> ICoreSessions.EnqueueToolReturnAsync(
        Guid sessionId, string invocationId, string text, CancellationToken cancellationToken)
        => EnqueueToolReturnAsync(sessionId, invocationId, text, cancellationToken);

    System.Threading.Tasks.Task<HostRestartPreparation> ICoreSessions.PrepareHostRestartAsync(
        Guid upgradeId, CancellationToken cancellationToken)
        => PrepareHostRestartAsync(upgradeId, cancellationToken);

    System.Threading.Tasks.Task ICoreSessions.CancelHostRestartAsync(
        Guid preparationId, CancellationToken cancellationToken)
        => CancelHostRestartAsync(preparationId, cancellationToken);

    /// <summary>
    /// The forwarded result is awaited and then returned as a Task of Guid.
    /// </summary>
    async System.Threading.Tasks.Task<Guid> ICoreSessions.BeginWorkStopAsync(
        WorkStopOperation operation, string label, bool offersProceedNow,
        Guid? requesterId, CancellationToken cancellationToken)
        => await BeginWorkStopAsync(operation, label, offersProceedNow, requesterId,
            cancellationToken).ConfigureAwait(false);

    System.Threading.Tasks.Task ICoreSessions.WaitForWorkStoppedAsync(
        Guid requestId, CancellationToken cancellationToken)
        => WaitForWorkStoppedAsync(requestId, cancellationToken);

    System.Threading.Tasks.Task ICoreSessions.StopRemainingWorkAsync(
        Guid requestId, CancellationToken cancellationToken)
        => StopRemainingWorkAsync(requestId, cancellationToken);

    System.Threading.Tasks.Task ICoreSessions.MarkWorkStopProceedingAsync(
        Guid requestId, CancellationToken cancellationToken)
        => MarkWorkStopProceedingAsync(requestId, cancellationToken);

    System.Threading.Tasks.Task ICoreSessions.EndWorkStopAsync(
        Guid requestId, bool completed, CancellationToken cancellationToken)
        => EndWorkStopAsync(requestId, completed, cancellationToken);

    /// <summary>
    /// The listed exception types become refusal outcomes carrying the error message. Any other
    /// exception still propagates.
    /// </summary>
    async System.Threading.Tasks.Task<SessionWorktreeOutcome> ICoreSessions.StartSessionWorktreeAsync(
        Guid sessionId, string branch, string repository, string? sourceRef,
        CancellationToken cancellationToken)
    {
        try
        {
            return new SessionWorktreeOutcome(await CreateSessionWorktreeAsync(
                sessionId, branch, repository, sourceRef, cancellationToken)
                .ConfigureAwait(false), null);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
                   or UnauthorizedAccessException or KeyNotFoundException or System.IO.IOException)
        {
            return WorktreeRefusal(error);
        }
    }

    async System.Threading.Tasks.Task<SessionWorktreeOutcome> ICoreSessions.SelectSessionWorktreeAsync(
        Guid sessionId, string path, CancellationToken cancellationToken)
    {
        try
        {
            return new SessionWorktreeOutcome(await SelectSessionWorktreeAsync(
                sessionId, path, cancellationToken).ConfigureAwait(false), null);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
                   or UnauthorizedAccessException or KeyNotFoundException or System.IO.IOException)
        {
            return WorktreeRefusal(error);
        }
    }

    async System.Threading.Tasks.Task<SessionWorktreeOutcome> ICoreSessions.StartSessionWorkspaceAsync(
        Guid sessionId, string branch, string? sourceRef, CancellationToken cancellationToken)
    {
        try
        {
            return new SessionWorktreeOutcome(await CreateSessionWorkspaceAsync(
                sessionId, branch, sourceRef, cancellationToken).ConfigureAwait(false), null);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
                   or UnauthorizedAccessException or KeyNotFoundException or System.IO.IOException)
        {
            return WorktreeRefusal(error);
        }
    }

    /// <summary>
    /// A refusal carries no worktree, the exception's message, and the failure kind that
    /// WorkspaceFailureOf derives from the exception.
    /// </summary>
    private static SessionWorktreeOutcome WorktreeRefusal(Exception error)
        => new(null, error.Message, WorkspaceFailureOf(error));
}
