/*
 * Keeps per-conversation attachment grants in an immutable map that is swapped whole on each
 * change. Runtimes reach the map through callbacks set by BindAttachmentGrants, and entries are
 * pruned once their owner stops holding grants. The file also summarizes attention for sessions
 * and Projects, records window reads of the selected session, and reads whether a conversation is
 * busy. Worker workspaces are cut as git worktrees: ProvisionWorkerWorkspaceAsync grants the new
 * folder, resolves source repositories through WorkerRepositoriesAsync, and restores the grant
 * afterwards. DiscardWorkerWorkspaceAsync removes a workspace whose worker was never created.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Plugin;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The single authority over the sessions: their roster, the live agents serving them, their persistence, concurrency and worktree resolution.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Replaced whole on every change and read under roster.Gate in AttachedReads. An owner with no
    /// key has no grants known in memory, and AttachedReads reports an empty list for it.
    /// </summary>
    private ImmutableDictionary<ConversationOwner, ImmutableArray<AttachmentGrant>> attachmentGrants = ImmutableDictionary<ConversationOwner, ImmutableArray<AttachmentGrant>>.Empty;
    private readonly IWindowState window;
    private readonly ApplicationFocus focus;
    private readonly ICommandSandboxProvider? processProvider;
    private const string NoNativeResource = "No open session or running worker retains this runtime resource.";
    private const string ClearedLine = "The conversation is cleared. Its messages stay searchable but no longer load here.";
    private const string TurnStoppedLine = "The running turn is stopped.";
    private const string WorkspacesDeleted = " Their workspaces are deleted, including uncommitted files and unpushed commits.";
    private const string NoHistoryClearing = "The conversation was not cleared: the session store in use cannot clear a conversation.";
    private const string AlreadyClearing = "The conversation was not cleared: it is already being cleared.";
    private const string InventoryIncomplete = "The conversation was not cleared: the plugin list is not yet complete. Try again in a moment.";
    private const string WorkerNotClearable = "A background worker cannot be cleared.";
    private const string MemberUnavailable = "The Session is unavailable or archived.";
    private const string ProjectClearNotice = "The Project Session cleared this conversation. Earlier messages stay searchable.";
    private const string EndingTurnStage = "ending the running turn";
    private const string RecheckStage = "rechecking the session";
    private const string DiscardStage = "discarding the waiting prompts";
    private const string SaveStage = "saving the session";
    private const string ClearStage = "clearing the conversation";
    private const string StatusStage = "saving the session status";
    private const string ReopenStage = "reopening the session";
    private readonly Dictionary<Guid, ClearWindow> clearing;
    private long reportedCatalogRevision;
    private readonly Dictionary<string, long> forgottenClearParticipants;
    private readonly SemaphoreSlim clearParticipantsWrites;
    private readonly ISessionHistoryClearing? historyClearing;
    private SessionClears clears;
    private readonly SessionsLifetime lifetime;
    private readonly TimeProvider clock;
    private volatile ConversationQuestionClock? communicationQuestions;
    private readonly SemaphoreSlim questionClockGate;
    private const int ChatHistoryPage = 200;
    private readonly SessionObservations observations;
    private HostScopeAuthority scopeAuthority;
    private Func<StoredSession, NativeSession> nativeSessionFactory;
    private INotifier notifier;
    private WorkerCreationPlanner workerPlanner;
    private TimeProvider timeProvider;
    private IAccountUsageRefresh usageRefresh;
    private CoreNavigationFence navigationFence;
    private SettingsLocations settingsLocations;
    private IInferenceView inferenceView;
    private IModelCatalog modelCatalog;
    private DataStoreLocations dataStoreLocations;
    private PluginManagerRunState pluginRunState;
    private readonly SessionExecutions executions;
    private readonly AttachmentPreviewPreparer previews;
    private readonly AttachmentImageConverter conversions;
    private readonly ILogger logger;
    private readonly Taldenix.Agent.Host.Core.Git.ICoreGit? git;
    private readonly CoreSettings settings;
    private readonly AgentReadScope processReadScope;
    private readonly PersonalPermissionRules permissionRules;
    private readonly ISessionStore store;
    private readonly ICoreUpgradeStatus upgrades;
    private readonly IInferencePayloadCodec codec;
    private readonly SessionRoster roster;
    private (Guid SessionId, Guid? ChoiceToken)? opening;
    private readonly List<IAgentSession> open;
    public const string UnnamedSession = "New session";
    private const int FirstPromptScan = 20;
    private readonly Dictionary<string, (string, DateTime, string)> branches;
    private readonly Lock dataStoreGate;
    private IAsyncDisposable? dataStoreSubscription;
    private bool dataStorePaused;
    private readonly IFileScopeFactory fileScopes;
    private readonly Dictionary<Guid, (Guid UpgradeId, WorkSuspension Suspension)> hostRestarts;
    private const string WorkerAskRefused = "Workers must ask their recorded parent first. Only a top-level session can ask the user.";
    private const string AskingRunEnded = "The captured parent run is no longer active.";
    private const string NotThisFeature = "The question does not belong to this feature.";
    private SessionManagerStatus managerStatus;
    private readonly SessionScopePolicies policies;
    private ScopePolicyEffects scopePolicyEffects;
    private readonly HashSet<Guid> pendingProjectSettings;
    public const string ContinuationText = "continue";
    private SessionContinuations continuations;
    private bool coreProvider;
    private volatile SchedulingSuspension? schedulingSuspension;
    private readonly HashSet<Guid> pendingWorkspaces;
    private readonly HashSet<Guid> preparationsToRerun;
    private readonly SessionWorkers workers;
    private readonly Guid workerViewPublisherId;
    private long workerViewPublicationSequence;
    internal const string ResumeContinuation = "Continue your task from the saved context.";
    private const string WorkspaceTemporaryFolder = "tmp";

    /// <summary>
    /// Replaces the owner's in-memory grants with exactly what the store holds, because the change
    /// ignores the current array. ChangeAttachmentGrants still drops the result when the owner no
    /// longer holds grants.
    /// </summary>
    private async Task LoadAttachmentGrantsAsync(ConversationOwner owner, CancellationToken cancellationToken)
    {
        var grants = await store.ReadAttachmentGrantsAsync(owner, cancellationToken).ConfigureAwait(false);
        ChangeAttachmentGrants(owner, _ => [.. grants]);
    }

    /// <summary>
    /// Merges newly presented grants, adding only those not already in the current array. It is
    /// synchronous and returns a completed ValueTask so it can be assigned to the runtime's
    /// GrantsPresented callback.
    /// </summary>
    private ValueTask PresentAttachmentGrantsAsync(ConversationOwner owner, IReadOnlyList<AttachmentGrant> grants)
    {
        ChangeAttachmentGrants(owner, current => current.AddRange(grants.Where(grant => !current.Contains(grant))));
        return ValueTask.CompletedTask;
    }

    private IReadOnlyList<string> AttachedReads(ConversationOwner owner)
    {
        // The gate keeps the read consistent with concurrent swaps of attachmentGrants. Duplicate
        // paths collapse ordinally, so two grants on "/a" and one on "/b" yield ["/a", "/b"].
        using var _ = roster.Gate.EnterScope();
        if (!attachmentGrants.TryGetValue(owner, out var grants)) return [];
        var paths = new List<string>();
        paths.AddRange(grants.Select(grant => grant.Path).Distinct(StringComparer.Ordinal));
        return paths.AsReadOnly();
    }
    private void BindAttachmentGrants(NativeSession runtime)
    {
        // The owner is captured once, so the runtime's ReadAttachedReads callback always reads its
        // own conversation's grants.
        var owner = runtime.Owner;
        runtime.GrantsPresented = PresentAttachmentGrantsAsync;
        runtime.ReadAttachedReads = () => AttachedReads(owner);
    }
    private void ChangeAttachmentGrants(ConversationOwner owner, Func<ImmutableArray<AttachmentGrant>, ImmutableArray<AttachmentGrant>> change)
    {
        // The delegate returns false when nothing was stored. That happens when the owner no
        // longer holds grants, or when the array is unchanged and already present.
        ChangeScopeOwners(() =>
        {
            if (!HoldsAttachmentGrants(owner)) return false;
            var current = attachmentGrants.GetValueOrDefault(owner, []);
            var updated = change(current);
            // The ContainsKey test still records an unchanged empty result for a new owner. If the
            // store returns no grants, current and updated are both empty but the key is missing,
            // so an empty entry is set and true is returned.
            if (updated.SequenceEqual(current) && attachmentGrants.ContainsKey(owner)) return false;
            attachmentGrants = attachmentGrants.SetItem(owner, updated);
            return true;
        });
    }
    /// <summary>
    /// An owner holds grants only while its session is in the roster and not archived. It must also
    /// be a Project conversation, which holds them without a runtime, or have a live runtime in
    /// executions.
    /// </summary>
    private bool HoldsAttachmentGrants(ConversationOwner owner)
        => roster.Sessions.TryGetValue(owner.Id, out var record) && !record.Archived
            && (record.Kind == ConversationKind.Project || executions.Runtime(owner.Id) is not null);
    /// <summary>
    /// Maps each requested path to the preview id of the matching grant in the originating
    /// session's stored grants, keeping the order of paths. Null or empty input gives an empty
    /// list, and a blank or unmatched path throws ArgumentException.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> DelegatedAttachmentsAsync(Guid originatingSessionId,
        IReadOnlyList<string>? paths, CancellationToken cancellationToken)
    {
        if (paths is null || paths.Count <= 0) return [];
        var grants = await store.ReadAttachmentGrantsAsync(
            new ConversationOwner(originatingSessionId), cancellationToken).ConfigureAwait(false);
        var previewIds = new List<Guid>(paths.Count);
        foreach (var path in paths)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            var grant = GrantFor(grants, path)
                ?? throw new ArgumentException(path + " is not an attachment of the originating session.", nameof(paths));
            previewIds.Add(grant.PreviewId);
        }
        return previewIds;
    }

    /// <summary>Whether the conversation has an attachment of exactly this Path.</summary>
    public async Task<bool> HasAttachmentGrantAsync(Guid sessionId, string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Reads the store rather than the in-memory map, so it answers for sessions whose grants
        // are not held in memory.
        return GrantFor(await store.ReadAttachmentGrantsAsync(new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false), path) is not null;
    }
    private static AttachmentGrant? GrantFor(IReadOnlyList<AttachmentGrant> grants, string path)
    {
        // Both sides go through ToolPaths.Real and compare ordinally, so a grant matches a path
        // that spells the same location differently. The first match wins.
        var canonical = ToolPaths.Real(path);
        return grants.FirstOrDefault(grant => string.Equals(ToolPaths.Real(grant.Path), canonical, StringComparison.Ordinal));
    }
    private void PruneAttachmentGrantsUnderLock()
    {
        // Pruning is skipped while the roster is being imported. This keeps grants from being
        // dropped for sessions whose records are not yet in place.
        if (lifetime.ImportingRoster) return;
        // Iterates a snapshot of the keys while attachmentGrants is reassigned inside the loop.
        foreach (var owner in attachmentGrants.Keys.ToList())
            if (!HoldsAttachmentGrants(owner))
                attachmentGrants = attachmentGrants.Remove(owner);
    }

    /// <summary>What one session's unread, unresolved-question and running state amount to.</summary>
    public SessionAttention AttentionFor(Guid sessionId)
    {
        // A session with no published view or attention record reports false for each of the three
        // flags.
        using var _ = roster.Gate.EnterScope();
        var view = observations.SessionView(sessionId);
        return new SessionAttention(
            observations.Attention(sessionId)?.OpenQuestion ?? false,
            view?.Current.HasUnread ?? false,
            view?.Current.IsBusy ?? false);
    }

    /// <summary>The most severe attention among one Project's own sessions.</summary>
    public Attention ProjectAttention(Guid projectId)
    {
        using var _ = roster.Gate.EnterScope();
        // The Project's own conversation is excluded, so only its member sessions count. With no
        // members, DefaultIfEmpty yields Attention.None, and Max picks the highest Attention value
        // among the rest.
        return observations.PublishedSessions
            .Where(view => view.Current.ProjectId == projectId && view.Current.Kind != Taldenix.Agent.Sdk.ConversationKind.Project)
            .Select(view => AttentionFor(view.Current.Id).Level)
            .DefaultIfEmpty(Attention.None)
            .Max();
    }

    /// <summary>Reads the stored attention evidence of the sessions and observes it for each Session.</summary>
    private async Task HydrateAttentionAsync(CancellationToken cancellationToken)
    {
        // Evidence is read from the store before the gate is taken, so the lock is held only while
        // the results are observed.
        var evidence = await store.ReadSessionAttentionAsync(HiddenQuestionFamilies, cancellationToken).ConfigureAwait(false);
        using var _ = roster.Gate.EnterScope();
        foreach (var (sessionId, value) in evidence) ObserveAttention(sessionId, value);
    }

    /// <summary>Records a Session's attention evidence.</summary>
    private void ObserveAttention(Guid sessionId, SessionAttentionEvidence evidence)
    {
        observations.ObserveAttention(sessionId, evidence);
    }

    /// <summary>
    /// Records the messages of the selected session as read once the window shows it, then
    /// applies the window reads that are still pending.
    /// </summary>
    private void SelectedSessionShown(object? sender, EventArgs args)
    {
        // Active is read outside the gate. The gate block then confirms that it is still the
        // selected session and that shutdown has not started before recording the read.
        var selected = Active;
        var totalMessages = selected?.Stats.TotalMessages ?? 0;
        using (roster.Gate.EnterScope())
        {
            if (lifetime.ShuttingDown || selected is null || roster.Selected != selected.Id) return;
            observations.RecordWindowRead(selected.Id, totalMessages);
        }
        // Pending reads are applied after the gate is released, because ResumePendingWindowReads
        // takes the gate and raises change events itself.
        ResumePendingWindowReads();
    }

    private void ResumePendingWindowReads()
    {
        using var activity = TryBeginCommand(false, false);
        // No command can begin, for example during shutdown, so the pending reads stay pending.
        if (activity is null) return;
        List<Guid> changed;
        using (roster.Gate.EnterScope())
        {
            if (lifetime.ShuttingDown) return;
            // Only sessions that are currently open get their pending reads applied. The roster is
            // bumped by the number changed, and change events are raised after the gate is
            // released.
            changed = observations.ApplyWindowReads(id => OpenSession(id) is not null);
            roster.Bump(changed.Count);
        }
        foreach (var changedId in changed) RaiseSessionChange(changedId);
    }

    /// <summary>The workspace directory name a worker is derived under, from its own id so parent and worker agree.</summary>
    internal static string WorkerWorkspaceName(Guid workerId) => "worker-" + workerId.ToString("N")[..8];

    /// <summary>The repositories a workspace is cut from; a session whose own directory is a worktree sources the folder itself.</summary>
    private static string[] WorkerSources(string primary)
    {
        // A session that already runs inside a workspace cuts its next workspace from that
        // workspace's own repositories, not from the original clones beside it.
        if (IsWorktreeFolder(primary)) return [primary];
        // Otherwise each direct child holding .git counts as a source, except the tmp folder,
        // sorted ordinally for a stable order. For children api, tmp and web where api and web
        // hold .git, the result is [api, web].
        return Directory.GetDirectories(primary)
            .Where(child => Path.GetFileName(child) != WorkspaceTemporaryFolder && IsWorktreeFolder(child))
            .Order(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Path.Exists accepts .git either as a directory or as a file, and a linked git worktree has a
    /// .git file.
    /// </summary>
    private static bool IsWorktreeFolder(string folder) => Path.Exists(Path.Combine(folder, ".git"));

    /// <summary>Creates a worker's worktree before its session exists: the new folder is granted while the workspace is cut, and the grant is always restored.</summary>
    private async Task<string?> ProvisionWorkerWorkspaceAsync(Guid parentId, Guid workerId, CancellationToken cancellationToken)
    {
        var controller = git;
        // Returns null without a git controller, in Untracked mode, when the primary directory is
        // missing, or when no sources are found. In each of these cases the worker gets no
        // workspace of its own.
        if (controller is null) return null;
        var (record, project) = WorktreeSession(parentId);
        if (record.Mode == PermissionMode.Untracked) return null;
        // The primary path is normalized so it compares equal to the source paths in
        // WorkerRepositoriesAsync.
        var primary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(EffectivePrimary(record, project)));
        if (!Directory.Exists(primary)) return null;
        var sources = WorkerSources(primary);
        if (sources.Length == 0) return null;
        var workspaceRepositories = await settings.ReadWorkspaceRepositoriesAsync(project.Id, cancellationToken).ConfigureAwait(false);
        // Configured repository entries that report a problem are dropped before the workspace is
        // cut.
        var repositoryEntries = WorkspaceRepositories.Read(workspaceRepositories, project.Directories)
            .Where(entry => entry.Problem is null).ToArray();
        var branch = WorkerWorkspaceName(workerId);
        var worktreesRoot = await settings.ReadWorktreesRootAsync(cancellationToken).ConfigureAwait(false);
        var folder = Path.Combine(worktreesRoot, branch);
        // The worktree lives under the worktrees root, usually outside the session grant;
        // a path that is already occupied is refused.
        if (GitPathChecks.NamedPathExists(folder))
            throw new IOException("The worker workspace folder " + folder + " already exists.");
        // Grant the not-yet-created folder for as long as the workspace is cut.
        var target = new HostScopeTarget(HostScopeKind.Session, record.Id);
        // The revision returned by the grant is what RestoreAsync returns to in the finally block.
        var revision = await GrantAsync(record, [folder]).ConfigureAwait(false);
        try
        {
            // The provisioning scope is disposed at the end of the try block, before the grant is
            // restored.
            await using var provisioning = await ProvisioningGitAsync(target, controller, folder, [folder], [.. sources, .. repositoryEntries.Select(entry => entry.Repository)], hostOperation: false, cancellationToken).ConfigureAwait(false);
            var repositories = await WorkerRepositoriesAsync(provisioning.Git, target, primary, sources, repositoryEntries, cancellationToken).ConfigureAwait(false);
            var result = await provisioning.Git.CreateWorkspaceAsync(target, new WorkspaceCreateRequest(folder, branch, repositories, false), new WorkspaceActor(workerId.ToString(), "worker initialization"), cancellationToken).ConfigureAwait(false);
            // The folder reported by the git layer is returned, not the folder computed above.
            return result.Folder;
        }
        finally { await RestoreAsync(record, revision).ConfigureAwait(false); }
    }

    /// <summary>The repositories a worker's workspace is cut from: a configured repository that shares a source's git directory is cut from that source at HEAD; with none configured, every source is.</summary>
    private static async Task<IReadOnlyList<Taldenix.Common.Workspaces.WorkspaceRepository>> WorkerRepositoriesAsync(
        Taldenix.Agent.Host.Core.Git.ICoreGit git, HostScopeTarget target, string primary, IReadOnlyList<string> sources,
        IReadOnlyList<WorkspaceRepository> entries, CancellationToken cancellationToken)
    {
        // Throws when the repository path is missing or cannot be inspected, so an unresolvable
        // repository fails the whole workspace.
        async Task<GitRepositorySnapshot> HoldingRepository(string repository)
        {
            if (!GitPathChecks.NamedPathExists(repository))
                throw new DirectoryNotFoundException("Attribution could not locate " + repository + ".");
            return await git.InspectAsync(target, repository, cancellationToken)
                ?? throw new DirectoryNotFoundException("Attribution could not locate " + repository + ".");
        }
        var held = new List<(string Repository, string Common)>();
        foreach (var source in sources)
        {
            var snapshot = await HoldingRepository(source).ConfigureAwait(false);
            // Each source is paired with its common git directory, so several worktrees of one
            // clone are recognized as the same repository.
            held.Add((source, snapshot.CommonDirectory));
        }
        var repositories = new List<Taldenix.Common.Workspaces.WorkspaceRepository>();
        foreach (var entry in entries)
        {
            var snapshot = await HoldingRepository(entry.Repository).ConfigureAwait(false);
            var common = snapshot.CommonDirectory;
            // A configured entry whose common directory matches a source is cut from that source
            // at HEAD. Any other entry uses its own repository and configured base.
            var original = held.Where(item => item.Common == common).Select(item => item.Repository).FirstOrDefault();
            repositories.Add(original is null
                ? new Taldenix.Common.Workspaces.WorkspaceRepository(entry.FolderName, entry.Repository, entry.Base)
                : new Taldenix.Common.Workspaces.WorkspaceRepository(entry.FolderName, original, "HEAD"));
        }
        // When repositories are configured, only they are used. The fallback below applies only
        // when no entries remain.
        if (repositories.Count > 0) return repositories;
        foreach (var (repository, common) in held)
            repositories.Add(new Taldenix.Common.Workspaces.WorkspaceRepository(
                repository != primary ? Path.GetFileName(repository) : RepositoryName(common),
                repository, "HEAD"));
        return repositories;
    }
    /// <summary>
    /// Takes the name of the folder that contains the common git directory, so "/src/app/.git"
    /// gives "app".
    /// </summary>
    private static string RepositoryName(string commonDirectory) =>
        Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(commonDirectory))!)!;

    /// <summary>Best-effort removal of a workspace the tree creation could not complete, leaving the caller's own failure as the one that surfaces.</summary>
    private async Task DiscardWorkerWorkspaceAsync(Guid parentId, string folder)
    {
        try
        {
            var (parent, parentProject) = WorktreeSession(parentId);
            // CancellationToken.None lets the cleanup run to completion even when the caller's
            // operation was cancelled.
            await RemoveWorkspaceAsync(parent, parentProject, folder, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            logger.Error(error, "The workspace {Folder} of a worker that was not created could not be removed", folder);
        }
    }

    /// <summary>Whether one conversation is busy and which work it awaits.</summary>
    /// <returns><c>null</c> when no command can begin or the owner does not own its prompts.</returns>
    internal async Task<ConversationActivity?> ReadActivityAsync(ConversationOwner owner, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        using var command = TryBeginCommand(false, false);
        if (command is null) return null;
        // Queues are recovered before the prompt gate is taken, so the stored queue read below
        // reflects the recovered state.
        await RecoverQueuesOnceAsync(cancellationToken).ConfigureAwait(false);
        var control = PromptControlFor(owner.Id);
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns null when this owner does not own its prompts. The finally block still
            // releases the prompt control.
            if (!IsPromptOwner(owner.Id, control, out var record, out _)) return null;
            var queue = await store.ReadQueueAsync(owner, cancellationToken).ConfigureAwait(false);
            var lifecycle = await RequireSessionLifecycleAsync(owner, cancellationToken).ConfigureAwait(false);
            // The conversation counts as busy if any of these holds: a prompt is running, the open
            // session is busy, prompts are held, a queued prompt is eligible, the queue is paused
            // or held by a question, a person is awaited, or the stored lifecycle status is
            // Running.
            var busy = control.Running || (OpenSession(owner.Id)?.Busy ?? false) || control.Held.Count > 0 || queue.NextEligible is not null
                || queue.Paused || queue.QuestionHeld || AwaitsPerson(owner.Id) || lifecycle.Status == SessionStatus.Running;
            var awaitedWork = await AwaitedWorkAsync(record, cancellationToken).ConfigureAwait(false);
            return new ConversationActivity(busy, awaitedWork, clock.GetUtcNow());
        }
        finally { ReleasePromptControl(control, null); }
    }

    /// <summary>Wakes every worker execution this host runs.</summary>
    internal void WakeWaitingWorkers()
    {
        // Wakes each worker runtime currently in executions, whatever it is waiting on.
        foreach (var runtime in workers.Executions()) runtime.Wake();
    }
}
