/*
 * Archives and restores sessions, lists a project's live and archived session entries, updates
 * projects, creates sessions and selects, loads and restores them. The roster is the shared state,
 * and its Gate lock guards the project, session and archived-row collections and the single
 * `opening` slot that records which session is mid-open. Project writes are serialized through
 * Enqueue, which chains each write behind the roster's current write tail. Selection holds the
 * session's prompt-control gate for its whole run. LoadAsync fills the roster from the store
 * before RestoreLastSessionAsync can find a remembered session in it.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Owns ordered projects, ordered sessions, and selected native instances.
/// Lifecycle writes are composed here while roster and selection ownership work remain focused collaborators.
/// </summary>
public sealed partial class SessionManager : ICoreSessions
{
    /// <summary>
    /// The order matters when archiving. Queued prompts and scheduled workers are fenced and the
    /// native session is closed before the flush and the store archive, so no admission outlives
    /// the session's roster entry. Restoring runs the other way: it writes to the store first, then
    /// re-admits the session, reopens its prompt owner and only then starts a fresh workspace.
    /// Notifications are collected in the list and deferred rather than raised inline.
    /// </summary>
    private async Task SetSessionArchivedCoreAsync(Guid sessionId, bool archived,
        List<Action> notifications, CancellationToken cancellationToken, bool archiveWorkers = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An archived session has already been forgotten from the live roster (see ForgetSession
        // below), so restoring depends on the store fallback to find the record.
        var record = roster.Sessions.GetValueOrDefault(sessionId)
            ?? await store.ReadSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Session {sessionId} does not exist.");
        // Asking for the state the session already has does nothing: no fencing, no store write
        // and no notification.
        if (record.Archived == archived) return;

        // Cancel every queued/waiting admission before its selected instance leaves the roster.
        if (archived)
        {
            await FencePromptQueueAsync(sessionId, notifications).ConfigureAwait(false);
            if (archiveWorkers && OpenSession(sessionId) is NativeSession workerOwner)
                await CloseAsync(workerOwner, false).ConfigureAwait(false);
            await FenceScheduledWorkersAsync(notifications, sessionId).ConfigureAwait(false);
        }

        var native = archived ? OpenSession(sessionId) : null;
        if (native is not null) await CloseAsync(native, false).ConfigureAwait(false);

        // WaitAsync only stops this caller from waiting when cancelled; the flush itself keeps
        // running.
        await FlushAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        if (archived)
        {
            if (archiveWorkers)
                await ArchiveSessionWorkersAsync(sessionId, notifications, cancellationToken).ConfigureAwait(false);
            await RemoveEndedWorkspacesAsync([sessionId], cancellationToken, !archiveWorkers).ConfigureAwait(false);
            await store.ArchiveSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        }
        else await store.RestoreSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);

        // The record is read again so the roster holds exactly what the store wrote, not the
        // pre-change record.
        var changed = await store.ReadSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Session {sessionId} does not exist.");
        if (archived)
        {
            ForgetSession(sessionId);
            // Moving the row under the gate keeps EntriesFor from seeing the session in both lists
            // or in neither.
            using (roster.Gate.EnterScope()) roster.AddArchivedRow(changed);
        }
        else
        {
            RememberSession(changed);
            using (roster.Gate.EnterScope()) roster.RemoveArchivedRow(sessionId);
        }

        // The order is refreshed for the project taken from the record read at entry.
        await RefreshSessionOrderAsync(record.ProjectId).ConfigureAwait(false);
        if (!archived)
        {
            await BlockForFreshWorkspaceAsync(sessionId, cancellationToken).ConfigureAwait(false);
            await ReopenPromptOwnerAsync(sessionId).ConfigureAwait(false);
            await HydrateAttentionAsync(cancellationToken).ConfigureAwait(false);
        }
        await DeferOwnerNotificationAsync(notifications).ConfigureAwait(false);
        // The fresh workspace starts only after the deferred notifications have been queued, so
        // observers see the restored session first.
        if (!archived) StartFreshWorkspace(sessionId);
    }

    /// <summary>
    /// Live entries keep the order of the published session views and carry the open native
    /// session, if any. Archived entries carry no native session and are sorted by Position, then
    /// Id. For example, two archived rows at Position 3 are ordered by their Guid. The archived
    /// branch uses Single, which throws if the roster has no project with this id or has more than
    /// one.
    /// </summary>
    private List<SessionEntry> EntriesFor(Project project, bool archived)
    {
        ArgumentNullException.ThrowIfNull(project);
        using var _ = roster.Gate.EnterScope();
        if (!archived)
            return observations.PublishedSessions
                .Where(view => view.Current.ProjectId == project.Id)
                .Select(view => new SessionEntry(ProjectFor(observations.ProjectView(project.Id)!.Current), view.Current.Title,
                    OpenSession(view.Current.Id), roster.Sessions.GetValueOrDefault(view.Current.Id)) { Snapshot = view.Current })
                .ToList();
        return roster.ArchivedRows.Values.Where(record => record.ProjectId == project.Id)
            .OrderBy(record => record.Position).ThenBy(record => record.Id)
            .Select(record => new SessionEntry(roster.Projects.Single(owner => owner.Id == project.Id), record.Title, null, record))
            .ToList();
    }

    public bool IsWorking(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The pattern `is > 0` yields false both when no project view is published and when the
        // count is zero.
        return observations.ProjectView(project.Id)?.Current.WorkingSessionCount is > 0;
    }

    /// <summary>
    /// Current published directory of a project.
    /// </summary>
    public Task<string?> GetProjectDirectoryAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = roster.Gate.EnterScope();
        // The value is read under the gate and handed back as an already completed task; no I/O
        // happens here.
        return Task.FromResult(LiveProject(projectId)?.WorkingDirectory);
    }

    public async Task UpdateProjectAsync(ProjectUpdate request, CancellationToken cancellationToken = default)
    {
        using var change = BeginCommand(false);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.GrantedDirectories);
        if (request.ProjectId == Guid.Empty) throw new ArgumentException("A project identity cannot be empty.", nameof(request));
        // A null WorkingDirectory keeps the current directory, but an explicit blank or whitespace
        // value is rejected.
        if (request.WorkingDirectory is not null) ArgumentException.ThrowIfNullOrWhiteSpace(request.WorkingDirectory);

        // RunContinuationsAsynchronously keeps this caller's continuation from running inline on
        // the queued writer when it completes the source.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var runtimeNotifications = new List<Action>();
        var following = new List<Guid>();
        // This is assigned inside the queued write and raised only after the write completes,
        // outside the write queue.
        Action? managedNotifications = null;

        Enqueue(
            async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                Project project;
                using (roster.Gate.EnterScope())
                {
                    // Shutdown, existence, archived and closing checks all run under one gate
                    // scope, so they see a single consistent roster state.
                    ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
                    project = roster.Projects.FirstOrDefault(candidate => candidate.Id == request.ProjectId)
                        ?? throw new KeyNotFoundException($"Project {request.ProjectId} does not exist.");
                    if (project.Archived || lifetime.IsClosing(project.Id))
                        throw new InvalidOperationException("The project is not available for editing.");
                }
                // `with` copies the roster row. Record equality against RowOf(project) then
                // detects whether the directory actually changed.
                var row = RowOf(project) with { WorkingDirectory = request.WorkingDirectory ?? project.WorkingDirectory };
                var values = new ProjectSettingsValues(request.Name, request.AgentName, request.Icon, request.Color,
                    request.Instructions, request.DefaultModel, request.FilePermission, request.GrantedDirectories)
                {
                    ReadDirectories = FolderGrants.ReadAfterEdit(row.WorkingDirectory,
                        [row.WorkingDirectory, .. request.GrantedDirectories], request.ReadDirectories,
                        project.Directories, project.ReadDirectories),
                }.Normalized();
                // When neither the settings nor the row differ, the write returns without saving.
                // managedNotifications stays null and no follow-ups are collected.
                if (values.SameAs(ProjectSettingsValues.Of(project)) && row == RowOf(project))
                    return;
                // Settings are saved only when they differ, but the roster row is always saved.
                if (!values.SameAs(ProjectSettingsValues.Of(project)))
                    await SaveProjectSettingsAsync(project.Id, values, cancellationToken).ConfigureAwait(false);
                StoredProject stored;
                try { stored = await store.SaveProjectAsync(row, cancellationToken).ConfigureAwait(false); }
                catch (Exception storeFailure) when (storeFailure is not OperationCanceledException
                    || !cancellationToken.IsCancellationRequested)
                {
                    logger.Error(storeFailure, "The roster row of project {ProjectId} could not be saved", project.Id);
                    throw;
                }
                // The project is composed again from the stored row and the saved settings.
                var updated = await ComposeProjectAsync(stored, cancellationToken).ConfigureAwait(false);
                RecordSettingsProject(stored, updated.Name);
                RememberProject(updated);
                await ApplySavedProjectAsync(updated, runtimeNotifications, following, cancellationToken)
                    .ConfigureAwait(false);
                managedNotifications = await PrepareManagedNotificationsAsync().ConfigureAwait(false);
            },
            message => ReportProjectStoreError(request.ProjectId, message),
            completion);

        // The notifications and follow-primary calls run only after the queued write has finished,
        // so they observe the updated roster.
        await completion.Task.ConfigureAwait(false);
        Raise(managedNotifications);
        foreach (var notification in runtimeNotifications)
            notification();
        // Sessions collected by ApplySavedProjectAsync are followed one after another, not
        // concurrently.
        foreach (var sessionId in following)
            await FollowPrimaryAsync(sessionId).ConfigureAwait(false);
    }

    public async Task<SessionSnapshot> CreateSessionAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        RequireNewWorkAdmitted();
        return await RunOwnerLifecycleAsync(async notifications =>
        {
            // The closing check is made under the gate inside the owner lifecycle, so a project
            // that starts closing before this point is refused.
            using (roster.Gate.EnterScope()) if (lifetime.IsClosing(projectId)) throw new KeyNotFoundException($"Project {projectId} is not available.");
            return await CreateSessionWithWorkspaceAsync(projectId, notifications, cancellationToken).ConfigureAwait(false);
        }, cancellationToken, false).ConfigureAwait(false);
    }

    private async Task<SessionSnapshot> CreateSessionWithWorkspaceAsync(Guid projectId, List<Action> notifications,
        CancellationToken cancellationToken, ConversationCommandSource? source = null)
    {
        var record = await CreateSessionCoreAsync(projectId, cancellationToken, source).ConfigureAwait(false);
        // Workspace preparation starts after the session is remembered and before owner
        // notification, using the session's prompt control.
        StartSessionWorkspacePreparation(record.Id, PromptControlFor(record.Id));
        await DeferOwnerNotificationAsync(notifications).ConfigureAwait(false);
        // The view is expected to exist because CreateSessionCoreAsync remembered the record just
        // before.
        return SessionView(record.Id)!.Current;
    }

    private async Task<ModelSelection?> InitialSessionModelAsync(Project project, CancellationToken cancellationToken)
    {
        var model = project.DefaultModel;
        // A stale route must not create a provider session the user cannot later recover.
        if (model is not null && modelCatalog is not null && !(await modelCatalog.ListConnectionsAsync(cancellationToken).ConfigureAwait(false))
            .Any(connection => connection.ConnectionId == model.Route.ConnectionId))
            model = null;
        return model;
    }

    private async Task<StoredSession> CreateSessionCoreAsync(Guid projectId, CancellationToken cancellationToken,
        ConversationCommandSource? source = null)
    {
        var project = Projects.FirstOrDefault(candidate => candidate.Id == projectId)
            ?? throw new KeyNotFoundException($"Project {projectId} is not available.");
        // The model is resolved before the roster write, so the catalog query does not hold up the
        // serialized write chain.
        var model = await InitialSessionModelAsync(project, cancellationToken).ConfigureAwait(false);
        return await WriteRosterAsync(async () =>
        {
            // When a conversation command is the source, its project-session requirement is
            // checked inside the write, against the roster state at write time.
            if (source is not null) RequireProjectSession(source);
            var record = await store.CreateSessionAsync(project.Id, UnnamedSession, model, true,
                cancellationToken).ConfigureAwait(false);
            await RefreshSessionOrderAsync(project.Id).ConfigureAwait(false);
            // The session is marked pending a workspace before it becomes visible through
            // RememberSession.
            using (roster.Gate.EnterScope()) pendingWorkspaces.Add(record.Id);
            RememberSession(record, true);
            return record;
        }, message => ReportProjectStoreError(project.Id, message)).ConfigureAwait(false);
    }

    public Task SelectSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        return LiveDiagnostics.RunAsync(Serilog.Log.Logger, "Session.Select", async () =>
        {
            // navigationFence may be null, in which case no selection fence is held. The person
            // choice ties this selection to a token that later selections can retire.
            using var change = navigationFence?.BeginSelection();
            using var choice = roster.BeginPersonChoice(sessionId);
            await SelectSessionAsync(sessionId, null, choice.Token, cancellationToken).ConfigureAwait(false);
        }, sessionId, Serilog.Events.LogEventLevel.Information);
    }

    /// <summary>
    /// Selects a session, with optional validation of the view the caller saw.
    /// </summary>
    /// <param name="sessionId">The session identity.</param>
    /// <param name="expectedHandle">
    /// When non-null, the view the caller validated before invoking. Selection
    /// is abandoned at entry if the session's current view is no longer this exact
    /// object. Null opts out of validation.
    /// </param>
    /// <param name="choiceToken">The person choice this selection belongs to, if any.</param>
    /// <param name="cancellationToken">
    /// Observed at entry. Whether cancellation takes effect after the session
    /// becomes selected is undefined.
    /// </param>
    /// <returns>
    /// When expectedHandle is non-null, true if it is still the selected session
    /// view after selection; false when it no longer matches. When expectedHandle
    /// is null, returns true.
    /// </returns>
    private async Task<bool> SelectSessionAsync(Guid sessionId,
        ManagedView<SessionSnapshot>? expectedHandle, Guid? choiceToken, CancellationToken cancellationToken)
    {
        using var change = BeginCommand(false);

        if (sessionId == Guid.Empty) throw new ArgumentException("A session identity cannot be empty.", nameof(sessionId));
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);

        var control = PromptControlFor(sessionId);
        // The session's prompt-control gate is held for the entire selection and released in
        // finally, even if validation or opening throws.
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The view is compared by reference. A closed control, or any replacement of the view
            // object since the caller saw it, abandons selection with false rather than an
            // exception.
            if (expectedHandle is not null &&
                (control.Closed || SessionView(sessionId) != expectedHandle))
                return false;
            // A closed control, a session missing from the live roster or an archived record all
            // throw. Otherwise the prompt owner must be valid before selecting.
            if (!control.Closed && roster.Sessions.TryGetValue(sessionId, out var record) && !record.Archived)
                RequirePromptOwner(sessionId, control);
            else
                throw new KeyNotFoundException($"Session {sessionId} is not available.");
            await SelectSessionCoreAsync(record, choiceToken, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ReleasePromptControl(control);
        }
        // For example, if a concurrent selection switched to another session while this one
        // opened, SelectedSessionView no longer equals expectedHandle and the result is false.
        return expectedHandle is null || SelectedSessionView == expectedHandle;
    }

    private async Task SelectSessionCoreAsync(StoredSession record, Guid? choiceToken, CancellationToken cancellationToken)
    {
        var project = Projects.FirstOrDefault(candidate => candidate.Id == record.ProjectId)
            ?? throw new KeyNotFoundException($"Project {record.ProjectId} is not available.");
        // An already open session needs no opening. Any pending `opening` entry is cleared, and
        // its choice is retired unless it belongs to this same selection, before the session is
        // watched.
        if (OpenSession(record.Id) is { } active)
        {
            bool clearedChoice;
            using (roster.Gate.EnterScope())
            {
                var opened = opening;
                clearedChoice = opened is not null;
                opening = null;
                if (opened is (_, var openedChoice) && openedChoice != choiceToken)
                    roster.RetireChoice(openedChoice);
            }
            // A change is raised only when a pending opening was actually cleared.
            if (clearedChoice) Raise();
            await WatchAsync(active, cancellationToken, false).ConfigureAwait(false);
            RaiseSessionChange(record.Id);
            return;
        }

        using (roster.Gate.EnterScope())
        {
            var previous = opening;
            // Only one open can be pending at a time. A newer selection replaces the older one and
            // retires its choice unless the tokens match.
            opening = (record.Id, choiceToken);
            if (previous is (_, var previousChoice) && previousChoice != choiceToken)
                roster.RetireChoice(previousChoice);
        }
        Raise();
        try
        {
            await OpenAsync(project, record, cancellationToken, true, true).ConfigureAwait(false);
        }
        finally
        {
            // The slot is cleared only if it still names this session; a later selection may
            // already have replaced it, and that one must stay visible.
            using (roster.Gate.EnterScope())
                if (opening?.SessionId == record.Id)
                    opening = null;
            Raise();
        }
    }

    /// <summary>
    /// The pending-open id is read under the gate so it is consistent with writers of `opening`.
    /// </summary>
    public Guid? OpeningSessionId { get { using var _ = roster.Gate.EnterScope(); return opening?.SessionId; } }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        using var change = BeginCommand(false);

        // Subscribe before observing concurrent selection changes.
        if (!observations.ObservingWindow)
        {
            window.Restored += SelectedSessionShown;
            focus.Regained += SelectedSessionShown;
            observations.StartObservingWindow();
        }

        var data = await ReadRosterDataAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var project in data.Projects)
            await LoadArchivedRowsAsync(project.Id, cancellationToken).ConfigureAwait(false);

        var rerun = new List<Guid>();
        // An index loop is used because unblocked records are written back into the same array
        // before ReplaceKnown publishes it.
        for (var index = 0; index < data.Sessions.Length; index++)
        {
            var record = data.Sessions[index];
            if (!record.WorkspaceBlocked) continue;
            // A preparation still in progress keeps its block. Otherwise a session without a
            // primary directory reruns preparation after publication, and any other one is unblocked.
            var control = executions.ExistingControl(record.Id);
            if (control is not null)
            {
                // The control's gate is taken so WorkspacePreparation is read while no other
                // holder of the gate is changing it.
                await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try { if (control.WorkspacePreparation is not null) continue; }
                finally { ReleasePromptControl(control); }
            }
            // A blocked session with no primary directory is queued to rerun preparation. One with
            // a primary directory is unblocked in the store, and the returned record replaces the
            // stale one.
            if (record.PrimaryDirectory is null) rerun.Add(record.Id);
            else data.Sessions[index] = await store.SetSessionWorkspaceStateAsync(record.Id, false, null,
                cancellationToken).ConfigureAwait(false);
        }

        ReplaceKnown(data.Projects, data.Sessions, data.Queues);
        await HydrateAttentionAsync(cancellationToken).ConfigureAwait(false);

        // Notification is a follow-up view of state already made true above.
        Raise(await PrepareManagedNotificationsAsync().ConfigureAwait(false));

        // Only sessions that are not workspace-blocked finish initialization, each under its own
        // prompt-control gate.
        foreach (var record in data.Sessions.Where(end => !end.WorkspaceBlocked))
        {
            var control = PromptControlFor(record.Id);
            await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { await FinishSessionInitializationAsync(new(record.Id), cancellationToken).ConfigureAwait(false); }
            finally { ReleasePromptControl(control); }
        }
        await RecoverQueuesOnceAsync(cancellationToken).ConfigureAwait(false);
        await StartQuestionClockAsync(cancellationToken).ConfigureAwait(false);
        await ObserveDataStoreAsync(cancellationToken).ConfigureAwait(false);
        WakeWorkerScheduler();
        Raise(await PrepareManagedNotificationsAsync().ConfigureAwait(false));
        // Reruns are registered only at the end, after queues, clocks and the store observer are
        // running, and are then started.
        using (roster.Gate.EnterScope()) preparationsToRerun.UnionWith(rerun);
        StartPreparationsToRerun();
    }

    /// <summary>
    /// Selects the remembered session after its owning project has loaded,
    /// without replaying an active agent turn.
    /// </summary>
    public async Task RestoreLastSessionAsync(CancellationToken cancellationToken = default)
    {
        using var change = BeginCommand(false);

        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        var settings = await this.settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // A missing or unparsable setting, an unknown session or an archived one all skip
        // restoration with an information log.
        if (!Guid.TryParse(settings.Get<string>("last-session-id"), out var sessionId) ||
            !roster.Sessions.TryGetValue(sessionId, out var record) || record.Archived)
        { Serilog.Log.Information("Session restoration skipped: no available remembered session"); return; }

        Serilog.Log.Information("Restoring remembered session {SessionId}", sessionId);
        // If the owning project is not loaded, restoration returns silently.
        if (Projects.FirstOrDefault(p => p.Id == record.ProjectId) is null) return;

        // Restoration uses the validated selection path, including the prompt owner's close fence.
        // It never replays a prompt, tool, or other model turn from the store.
        var restored = SessionView(record.Id);
        // Passing the current view as expectedHandle makes selection abandon quietly if that view
        // is replaced before the gate is taken.
        if (restored is not null) await SelectSessionAsync(record.Id, restored, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> ForkForEditAsync(Guid sessionId, Guid turnId, CancellationToken cancellationToken = default)
    {
        using var change = BeginCommand(false);

        RequireNewWorkAdmitted();
        // The choice starts with an empty target and is retargeted to the fork once the fork
        // exists.
        using var choice = roster.BeginPersonChoice(Guid.Empty);
        // The session must be live, open and owned by a non-archived project; otherwise the result
        // is null rather than an exception.
        if (!roster.Sessions.TryGetValue(sessionId, out var record) || record.Archived || OpenSession(sessionId) is not { } session
            || ProjectOf(session) is not { Archived: false }) return null;
        SessionStoreChecks.RequireSessionFork(record.Kind);

        var points = await store.ReadTurnPointsAsync(new(record.Id), cancellationToken).ConfigureAwait(false);
        var point = points.SingleOrDefault(candidate => candidate.Id == turnId);
        // The result is null when the turn is unknown or has no fork checkpoint.
        if (point?.ForkCheckpointId is not { } checkpoint) return null;

        var forked = await ForkCheckpointAsync(record.Id, checkpoint, record.Title, cancellationToken).ConfigureAwait(false);
        choice.Retarget(forked.Current.Id);
        // The turn's text is returned only if the fork is still the selected view after selection;
        // otherwise the result is null.
        return await SelectSessionAsync(forked.Current.Id, forked, choice.Token, cancellationToken).ConfigureAwait(false)
            ? point.Text : null;
    }

    public IReadOnlyList<string> GrantsFor(IAgentSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // An unknown session yields an empty list, not an exception.
        return roster.Sessions.TryGetValue(session.Id, out var record)
            ? record.Directories
            : [];
    }

    public Task GrantAsync(Guid sessionId, IReadOnlyList<string> directories, string? primary,
        IReadOnlyList<string> readDirectories,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(directories);
        if (primary is not null) ArgumentException.ThrowIfNullOrWhiteSpace(primary);
        // Edits are refused while the session is pending, before anything is saved.
        RefuseEditWhilePending(sessionId);
        // HasPrimary lets a null primary mean "leave unchanged" rather than "clear".
        return SaveSessionEditAsync(sessionId, new SessionConfigurationEdit(Grants: directories,
            Primary: primary, HasPrimary: primary is not null,
            ReadGrants: readDirectories), cancellationToken);
    }

    /// <summary>
    /// ReserveWrite hands back the current tail and this write's own slot, so writes run in call
    /// order. The chained task is not awaited here; callers that need the result pass a completion
    /// source.
    /// </summary>
    private void Enqueue(Func<Task> write, Action<string> failed, TaskCompletionSource? completion = null)
    {
        (var previous, var mine) = roster.ReserveWrite();

        // Later callers chain behind the current tail.
        _ = SaveAfterAsync(previous, write, failed, mine, completion);
    }
}
