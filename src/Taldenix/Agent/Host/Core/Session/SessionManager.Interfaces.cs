/*
 * Implements SessionManager's interface entry points, its constructor and a few store-error and
 * archive helpers. Most ICoreSessions and ISessionManager members forward to shared private
 * implementations. ISessionManager callers always act under the fixed plugin id "agent-ds.core",
 * while ICoreSessions callers pass their own plugin id. Some private results are turned into
 * status records so that expected failures reach callers as values rather than exceptions. Roster
 * reads take roster.Gate, while per-session store errors live in an immutable dictionary that is
 * swapped atomically with ImmutableInterlocked and needs no gate.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The one live application's sessions: one project at a time,
/// with the session flow selecting exactly one session within it.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier,
    ISessionManager, IToolReturnSource
{
    /// <summary>
    /// The order of the arms matters because the first match wins. ArgumentNullException and
    /// ArgumentOutOfRangeException derive from ArgumentException, so they map to InvalidInput.
    /// ObjectDisposedException derives from InvalidOperationException, so it maps to Unavailable.
    /// DirectoryNotFoundException is the only IOException given its own arm; any other IOException
    /// falls through to Failed.
    /// </summary>
    private static SessionWorkspaceFailure WorkspaceFailureOf(Exception error) => error switch
    {
        ArgumentException => SessionWorkspaceFailure.InvalidInput,
        UnauthorizedAccessException => SessionWorkspaceFailure.Denied,
        KeyNotFoundException or DirectoryNotFoundException => SessionWorkspaceFailure.Missing,
        InvalidOperationException => SessionWorkspaceFailure.Unavailable,
        _ => SessionWorkspaceFailure.Failed,
    };

    /// <summary>
    /// The cast to ICoreSessions is needed because that implementation is explicit and can only be
    /// reached through the interface type. Its result is then converted with ToWorkspaceOutcome.
    /// </summary>
    async Task<SessionWorkspaceOutcome> ISessionManager.StartSessionWorktreeAsync(Guid sessionId,
        string branch, string repository, string sourceRef, CancellationToken cancellationToken) =>
        (await ((ICoreSessions)this).StartSessionWorktreeAsync(sessionId, branch, repository,
            sourceRef, cancellationToken).ConfigureAwait(false)).ToWorkspaceOutcome();

    /// <summary>
    /// Same route as the worktree start above: run the ICoreSessions implementation, then convert
    /// its result to a SessionWorkspaceOutcome.
    /// </summary>
    async Task<SessionWorkspaceOutcome> ISessionManager.SelectSessionWorktreeAsync(Guid sessionId,
        string path, CancellationToken cancellationToken) =>
        (await ((ICoreSessions)this).SelectSessionWorktreeAsync(sessionId, path,
            cancellationToken).ConfigureAwait(false)).ToWorkspaceOutcome();

    /// <summary>
    /// Workspace start without a repository argument, converted the same way as the two worktree
    /// calls above.
    /// </summary>
    async Task<SessionWorkspaceOutcome> ISessionManager.StartSessionWorkspaceAsync(Guid sessionId,
        string branch, string sourceRef, CancellationToken cancellationToken) =>
        (await ((ICoreSessions)this).StartSessionWorkspaceAsync(sessionId, branch, sourceRef,
            cancellationToken).ConfigureAwait(false)).ToWorkspaceOutcome();

    /// <summary>
    /// Resolution is synchronous, and its result is wrapped in an already completed task. Because
    /// the method is not async, an exception outside the three caught types is thrown straight to
    /// the caller instead of being stored in the returned task.
    /// </summary>
    Task<ProjectResolution> ICoreSessions.ResolveProjectIdAsync(Guid? projectId, Guid? sessionId,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only once, before resolving. A cancelled token throws here
        // instead of producing a ProjectResolution status.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // A successful lookup carries the resolved id and no message. Each failure below
            // carries a null id and the exception's message.
            return Task.FromResult(new ProjectResolution(ProjectResolutionStatus.Resolved,
                ResolveProjectId(projectId, sessionId), null));
        }
        catch (ArgumentException error)
        {
            // ArgumentException, including its subclasses, means the id combination was rejected.
            return Task.FromResult(new ProjectResolution(ProjectResolutionStatus.Invalid, null, error.Message));
        }
        catch (KeyNotFoundException error)
        {
            return Task.FromResult(new ProjectResolution(ProjectResolutionStatus.Unavailable, null, error.Message));
        }
        catch (ObjectDisposedException error)
        {
            // Reported as Closed, so callers can tell a disposed manager apart from an id that was
            // not found.
            return Task.FromResult(new ProjectResolution(ProjectResolutionStatus.Closed, null, error.Message));
        }
    }

    /// <summary>
    /// Known failures become SessionSelectionOutcome values. OperationCanceledException and any
    /// exception not listed here still propagate to the caller.
    /// </summary>
    async Task<SessionSelectionOutcome> ICoreSessions.SelectSessionAsync(Guid sessionId,
        CancellationToken cancellationToken)
    {
        try
        {
            // The whole selection is awaited inside the try, so exceptions it throws later are
            // caught here too.
            await SelectSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
            return SessionSelectionOutcome.Selected;
        }
        catch (SessionSelectionPausedException error)
        {
            return new SessionSelectionOutcome(SessionSelectionStatus.Paused, error.Message);
        }
        catch (KeyNotFoundException error)
        {
            return new SessionSelectionOutcome(SessionSelectionStatus.Unavailable, error.Message);
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException)
        {
            // Only storage-shaped failures are logged at Error level. Paused and missing sessions
            // are returned without a log entry.
            Log.Error(error, "Session {SessionId} could not be opened", sessionId);
            return new SessionSelectionOutcome(SessionSelectionStatus.StorageFailed, error.Message);
        }
    }

    /// <summary>
    /// The admission's scope and policy are copied into the ticket, and policies.Issue registers
    /// the admission and returns the id. A caller is expected to pass that id later to
    /// ReadAdmittedProcessPolicyAsync and EndProcessStartAsync.
    /// </summary>
    async Task<ProcessStartTicket> ICoreSessions.BeginProcessStartAsync(HostScopeTarget scope,
        CancellationToken cancellationToken, string? storePluginId, string? sharedTemporaryStorePath)
    {
        var admission = await BeginProcessStartAsync(scope, cancellationToken, storePluginId,
            sharedTemporaryStorePath).ConfigureAwait(false);
        // Issue runs before the ticket is built, so the returned id is already registered when the
        // caller receives it.
        return new ProcessStartTicket(policies.Issue(admission), admission.Scope, admission.Policy);
    }

    /// <summary>
    /// The policy is read through the registered ticket each time, not taken from the copy captured
    /// in ProcessStartTicket.
    /// </summary>
    Task<ExecutionPolicy> ICoreSessions.ReadAdmittedProcessPolicyAsync(Guid ticketId,
        CancellationToken cancellationToken) =>
        policies.Ticket(ticketId).ReadCurrentPolicyAsync(cancellationToken);

    Task ICoreSessions.EndProcessStartAsync(Guid ticketId)
    {
        // EndTicket can return null, and the null-conditional then skips Dispose. Ending an
        // unknown or already-ended ticket therefore does nothing and does not throw.
        policies.EndTicket(ticketId)?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when a file scope is found for the target; a null lookup result gives false.
    /// </summary>
    async Task<bool> ICoreSessions.PublishScopeAsync(HostScopeTarget target,
        CancellationToken cancellationToken) =>
        await FindFileScopeAsync(target, cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>
    /// The explicit ICoreSessions members in this stretch each forward their arguments unchanged to
    /// the matching private method.
    /// </summary>
    Task<TranscriptResult> ICoreSessions.ReadTranscriptAsync(ConversationOwner owner, TranscriptPage page,
        string toolFeature, CancellationToken cancellationToken) =>
        ReadTranscriptAsync(owner, page, toolFeature, cancellationToken);

    Task<SessionSnapshot> ICoreSessions.ReadSessionSnapshotAsync(Guid sessionId,
        CancellationToken cancellationToken) =>
        ReadSessionSnapshotAsync(sessionId, cancellationToken);

    Task<ToolRunFacts> ICoreSessions.PrepareSessionToolRunAsync(Guid sessionId,
        CancellationToken cancellationToken) =>
        PrepareSessionToolRunAsync(sessionId, cancellationToken);

    Task<ToolRunFacts> ICoreSessions.PrepareWorkerToolRunAsync(Guid workerId, long expectedRevision,
        CancellationToken cancellationToken) =>
        PrepareWorkerToolRunAsync(workerId, expectedRevision, cancellationToken);

    /// <summary>
    /// Messages sent through ISessionManager are attributed to "agent-ds.core", whereas the
    /// ICoreSessions overload takes the plugin id from its caller.
    /// </summary>
    Task<ConversationMessageResult> ISessionManager.SendMessageAsync(ConversationCommandSource source,
        ConversationMessageRequest request, CancellationToken cancellationToken) =>
        SendConversationMessageAsync("agent-ds.core", source, request, cancellationToken);

    Task<ConversationMessageResult> ISessionManager.CancelQuestionAsync(ConversationCommandSource source,
        Guid questionId, long expectedRevision, CancellationToken cancellationToken) =>
        CancelConversationQuestionAsync("agent-ds.core", source, questionId, expectedRevision,
            cancellationToken);

    /// <summary>
    /// The cast is needed because ReadConversationQuestionsAsync is implemented only as an explicit
    /// ICoreSessions member.
    /// </summary>
    Task<IReadOnlyList<ConversationMessageSnapshot>> ISessionManager.ReadQuestionsAsync(
        ConversationCommandSource source, CancellationToken cancellationToken) =>
        ((ICoreSessions)this).ReadConversationQuestionsAsync(source, cancellationToken);

    Task<IReadOnlyList<ConversationPeerSnapshot>> ISessionManager.ReadPeersAsync(
        ConversationCommandSource source, bool showAll, CancellationToken cancellationToken) =>
        ReadConversationPeersAsync(source, showAll, cancellationToken);

    Task<IReadOnlyList<ConversationPeerSnapshot>> ICoreSessions.ReadConversationPeersAsync(
        ConversationCommandSource source, bool showAll, CancellationToken cancellationToken) =>
        ReadConversationPeersAsync(source, showAll, cancellationToken);

    Task<ProjectSessionStartResult> ISessionManager.StartProjectSessionAsync(
        ConversationCommandSource source, string task, CancellationToken cancellationToken) =>
        StartProjectSessionAsync("agent-ds.core", source, task, cancellationToken);

    Task<ProjectSessionSteerResult> ISessionManager.SteerProjectSessionAsync(
        ConversationCommandSource source, Guid sessionId, string text, CancellationToken cancellationToken) =>
        SteerProjectSessionAsync("agent-ds.core", source, sessionId, text, cancellationToken);

    Task<ConversationCommandStatus> ISessionManager.SetFocusAsync(ConversationCommandSource source,
        string focus, CancellationToken cancellationToken) =>
        SetConversationFocusAsync(source, focus, cancellationToken);

    Task<ConversationMessageResult> ICoreSessions.SendConversationMessageAsync(string pluginId,
        ConversationCommandSource source, ConversationMessageRequest request,
        CancellationToken cancellationToken) =>
        SendConversationMessageAsync(pluginId, source, request, cancellationToken);

    Task<ConversationMessageResult> ICoreSessions.CancelConversationQuestionAsync(string pluginId,
        ConversationCommandSource source, Guid questionId, long expectedRevision,
        CancellationToken cancellationToken) =>
        CancelConversationQuestionAsync(pluginId, source, questionId, expectedRevision, cancellationToken);

    /// <summary>
    /// Human-question calls through ISessionManager also run under "agent-ds.core".
    /// </summary>
    Task<HumanQuestionResult> ISessionManager.AskHumanAsync(ConversationCommandSource source,
        JsonElement payload, Guid? relatedQuestionId, CancellationToken cancellationToken) =>
        AskHumanAsync("agent-ds.core", source, payload, relatedQuestionId, cancellationToken);

    Task<HumanQuestionResult> ISessionManager.CloseHumanQuestionAsync(Guid questionId,
        HumanQuestionOutcome outcome, CancellationToken cancellationToken) =>
        CloseHumanQuestionAsync("agent-ds.core", questionId, outcome, cancellationToken);

    Task<IReadOnlyList<HumanQuestionSnapshot>> ISessionManager.ReadOpenHumanQuestionsAsync(
        CancellationToken cancellationToken) =>
        ReadOpenHumanQuestionsAsync("agent-ds.core", cancellationToken);

    Task<HumanQuestionResult> ICoreSessions.AskHumanAsync(string pluginId, ConversationCommandSource source,
        JsonElement payload, Guid? relatedQuestionId, CancellationToken cancellationToken) =>
        AskHumanAsync(pluginId, source, payload, relatedQuestionId, cancellationToken);

    Task<HumanQuestionResult> ICoreSessions.CloseHumanQuestionAsync(string pluginId, Guid questionId,
        HumanQuestionOutcome outcome, CancellationToken cancellationToken) =>
        CloseHumanQuestionAsync(pluginId, questionId, outcome, cancellationToken);

    Task<IReadOnlyList<HumanQuestionSnapshot>> ICoreSessions.ReadOpenHumanQuestionsAsync(string pluginId,
        CancellationToken cancellationToken) =>
        ReadOpenHumanQuestionsAsync(pluginId, cancellationToken);

    Task<ConversationCommandStatus> ICoreSessions.SetConversationFocusAsync(ConversationCommandSource source,
        string focus, CancellationToken cancellationToken) =>
        SetConversationFocusAsync(source, focus, cancellationToken);

    /// <summary>
    /// Steps run in this order: validate the source, begin the command, wait for the workflow gate,
    /// check that the source is still current, then read. The check and the read both happen while
    /// the gate is held.
    /// </summary>
    async Task<IReadOnlyList<ConversationMessageSnapshot>> ICoreSessions.ReadConversationQuestionsAsync(
        ConversationCommandSource source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var command = BeginCommand();
        // If this wait is cancelled, it throws before the try is entered, so the finally never
        // releases a gate slot that was not acquired.
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A source that is no longer current is rejected with InvalidOperationException
            // instead of returning questions for an ended run.
            if (!IsCurrentCommunicationSource(source))
                throw new InvalidOperationException("The captured conversation run is no longer active.");
            return await store.ReadConversationQuestionsAsync(source.Owner, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            lifetime.WorkflowGate.Release();
        }
    }

    Task ICoreSessions.SetPluginFamilyEnabledAsync(string pluginId, bool enabled,
        CancellationToken cancellationToken) =>
        SetPluginFamilyEnabledAsync(pluginId, enabled, cancellationToken);

    Task<Guid> ICoreSessions.StartBackgroundWorkerAsync(string pluginId, BackgroundWorkerRequest request,
        WorkerCommandAuthority authority, CancellationToken cancellationToken) =>
        StartBackgroundWorkerAsync(pluginId, request, authority, cancellationToken);

    Task ICoreSessions.ContinueBackgroundWorkerAsync(string pluginId, Guid workerId, string prompt,
        WorkerCommandAuthority authority, IReadOnlyList<string>? attachmentPaths,
        CancellationToken cancellationToken) =>
        ContinueBackgroundWorkerAsync(pluginId, workerId, prompt, authority, attachmentPaths,
            cancellationToken);

    Task ICoreSessions.DeleteBackgroundWorkerAsync(string pluginId, Guid workerId,
        WorkerCommandAuthority authority, CancellationToken cancellationToken) =>
        DeleteBackgroundWorkerAsync(pluginId, workerId, authority, cancellationToken);

    /// <summary>Creates the selected-session behavior.</summary>
    /// <param name="codec">Display-neutral reverse-mapping seam; the core
    /// registers no sample payload type and runs statically linked, so
    /// the host supplies its contributed codec.</param>
    public SessionManager(CoreSettings settings, PersonalPermissionRules permissionRules,
        AgentReadScope readScope, ISessionStore store, HostScopeAuthority scopeAuthority,
        ICommandSandboxProvider processProvider, IInferencePayloadCodec codec,
        AttachmentPreviewPreparer previews, AttachmentImageConverter conversions,
        Func<StoredSession, NativeSession>? newSession = null,
        INotifier? notifier = null,
        WorkerCreationPlanner? workerPlanner = null, ILogger? logger = null,
        IWindowState? windowState = null, ICoreGit? git = null,
        TimeProvider? timeProvider = null, IAccountUsageRefresh? accountUsage = null,
        CoreNavigationFence? navigation = null,
        SettingsLocations? settingsLocations = null,
        IInferenceView? inferenceView = null,
        IModelCatalog? modelCatalog = null,
        ApplicationFocus? focus = null,
        DataStoreLocations? dataStore = null,
        ICoreUpgradeStatus? upgrades = null,
        SessionHistory? history = null,
        PluginManagerRunState? runState = null)
    {
        this.scopeAuthority = scopeAuthority;
        nativeSessionFactory = newSession;
        this.notifier = notifier;
        this.workerPlanner = workerPlanner;
        this.timeProvider = timeProvider;
        usageRefresh = accountUsage;
        navigationFence = navigation;
        this.settingsLocations = settingsLocations;
        this.inferenceView = inferenceView;
        this.modelCatalog = modelCatalog;
        dataStoreLocations = dataStore;
        pluginRunState = runState;
        // Starts with no attachment grants for any conversation owner.
        attachmentGrants = ImmutableDictionary<ConversationOwner, ImmutableArray<AttachmentGrant>>.Empty;
        // When no window state is given, a VisibleWindowState is used, and when no focus is given,
        // a new ApplicationFocus is used, so neither field is ever null.
        window = windowState ?? new VisibleWindowState();
        this.focus = focus ?? new ApplicationFocus();
        this.processProvider = processProvider;
        clearing = [];
        reportedCatalogRevision = -1;
        // The ordinal comparer makes these keys case-sensitive and independent of culture.
        forgottenClearParticipants = new(StringComparer.Ordinal);
        // Created with one free slot and a maximum of one, so at most one holder at a time.
        clearParticipantsWrites = new(1, 1);
        // When no history is given, one is built from the store. The `as` cast passes null when
        // the store does not implement ISessionHistoryClearing.
        historyClearing = (history ?? new SessionHistory(store as ISessionHistoryClearing)).Value;
        lifetime = new();
        // The clock comes from the same optional provider kept in timeProvider, falling back to the system
        // clock.
        clock = timeProvider ?? TimeProvider.System;
        questionClockGate = new(1, 1);
        // Both observations and the logger field fall back to the global Serilog logger when no
        // logger is supplied.
        observations = new SessionObservations(logger ?? Log.Logger);
        executions = new SessionExecutions();
        this.previews = previews;
        this.conversions = conversions;
        this.logger = logger ?? Log.Logger;
        this.git = git;
        this.settings = settings;
        processReadScope = readScope;
        this.permissionRules = permissionRules;
        this.store = store;
        this.upgrades = upgrades;
        this.codec = codec;
        roster = new SessionRoster();
        open = [];
        branches = new(StringComparer.Ordinal);
        dataStoreGate = new Lock();
        // Must run after scopeAuthority is assigned, and policies below shares the same authority, so both
        // see one set of scopes.
        fileScopes = scopeAuthority.PhysicalScopes;
        hostRestarts = [];
        // Built from the same settings, rules and read scope as the fields above, so policy checks
        // and the manager's own state read the same configuration.
        policies = new SessionScopePolicies(scopeAuthority, processProvider, settings, permissionRules, readScope);
        pendingProjectSettings = [];
        pendingWorkspaces = [];
        preparationsToRerun = [];
        workers = new SessionWorkers();
        // A fresh id is drawn for each manager instance.
        workerViewPublisherId = Guid.NewGuid();
    }

    /// <summary>
    /// Does nothing when no usage refresher was supplied. It passes CancellationToken.None, so a
    /// caller's cancellation cannot stop a refresh that has started.
    /// </summary>
    private async Task RefreshAccountUsageAsync(
        string connectionId, bool afterCurrent)
    {
        try
        {
            if (usageRefresh is not null)
                await usageRefresh.RefreshAsync(connectionId, afterCurrent,
                    CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Every failure is swallowed and logged at Debug level, with only the shape of the
            // exception recorded, so a failed refresh never reaches the caller.
            logger.Debug(
                "Account usage refresh ended {Shape}",
                ExceptionLogText.Shape(error));
        }
    }

    /// <summary>Current UI projection.</summary>
    public IReadOnlyList<Project> Projects
    {
        // Builds an array under roster.Gate, so the caller gets a snapshot that later roster
        // changes do not alter.
        get { using (roster.Gate.EnterScope()) return observations.PublishedProjects.Select(view => ProjectFor(view.Current)).ToArray(); }
    }

    /// <summary>Currently selected runtime, also exposed through the role seam.</summary>
    public IAgentSession? Active
    {
        // Takes roster.Gate because SelectedRuntimeUnderLock expects its caller to hold it.
        get { using (roster.Gate.EnterScope()) return SelectedRuntimeUnderLock(); }
    }

    /// <summary>
    /// Returns null when nothing is selected, and otherwise returns whatever executions.Runtime
    /// returns for the selected id.
    /// </summary>
    private IAgentSession? SelectedRuntimeUnderLock() =>
        roster.Selected is { } selected ? executions.Runtime(selected) : null;

    /// <summary>Why one session currently has no reliable cross-instance store.</summary>
    public string? StoreErrorFor(Guid sessionId) =>
        roster.StoreErrors.GetValueOrDefault(sessionId);

    /// <summary>
    /// A later message for the same session replaces the earlier one. This method raises no change
    /// notification, unlike ClearStoreError.
    /// </summary>
    private void ReportStoreError(Guid sessionId, string message) =>
        ImmutableInterlocked.AddOrUpdate(
            ref roster.StoreErrors, sessionId, message, (_, _) => message);

    private void ClearStoreError(Guid sessionId)
    {
        // Raise runs only when an entry was actually removed, so clearing a session with no error
        // sends no notification.
        if (ImmutableInterlocked.TryRemove(ref roster.StoreErrors, sessionId, out _))
            Raise();
    }

    private void ReportProjectStoreError(Guid projectId, string message)
    {
        // Ids are collected under roster.Gate and reported after the gate is released. A session
        // that joins the project afterwards does not receive the message.
        Guid[] sessions;
        using (roster.Gate.EnterScope())
        {
            sessions = roster.Sessions.Where(pair => pair.Value.ProjectId == projectId)
                .Select(pair => pair.Key).ToArray();
        }
        // The project-wide error is copied to each matching session, because store errors are kept
        // per session.
        foreach (var id in sessions)
            ReportStoreError(id, message);
    }

    /// <summary>Why the current project's shared settings cannot be changed.</summary>
    public string? RulesNoticeFor(Guid sessionId) =>
        roster.RulesNotices.GetValueOrDefault(sessionId);

    /// <summary>Registers a refresh callback for session state changes.</summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        observations.Changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Live roots of one project's tree.</summary>
    public IReadOnlyList<SessionEntry> EntriesFor(Project project) =>
        EntriesFor(project, archived: false);

    /// <summary>Archived roots under that project with their archived descendants.</summary>
    public IReadOnlyList<SessionEntry> ArchivedFor(Project project) =>
        EntriesFor(project, archived: true);

    /// <summary>Archives a live session and its durable descendants atomically.</summary>
    public Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        SetSessionArchivedAsync(sessionId, archived: true, cancellationToken);

    /// <summary>Restores an archived session tree and the selected project arrangement.</summary>
    public Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        SetSessionArchivedAsync(sessionId, archived: false, cancellationToken);

    /// <summary>
    /// archiveWorkers defaults to false, and ArchiveSessionAsync and RestoreSessionAsync never set
    /// it.
    /// </summary>
    private async Task SetSessionArchivedAsync(Guid sessionId, bool archived,
        CancellationToken cancellationToken, bool archiveWorkers = false)
    {
        using var command = BeginCommand();
        // Only archiving fences workspace preparation; restoring skips that step.
        if (archived)
        {
            // Close the selected-workspace publish gap before the durable mutation.
            await FenceSessionWorkspacePreparationAsync(sessionId).ConfigureAwait(false);
        }
        // The owner list has one entry when archiving and is empty when restoring, so only
        // archiving hands that session's conversation owner to the lifecycle run.
        await RunCommunicationLifecycleAsync(() => archived ? [new ConversationOwner(sessionId)] : [],
            async notifications => await SetSessionArchivedCoreAsync(sessionId,
                archived, notifications, cancellationToken, archiveWorkers).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }
}
