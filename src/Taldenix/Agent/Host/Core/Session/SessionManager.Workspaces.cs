using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>A workspace was asked of a folder that lies in no git repository.</summary>
internal sealed class NotAGitRepositoryException(string path)
    : InvalidOperationException(path + " is not in a git repository.");

/// <summary>
/// A session's own workspace: prepared when the session is created or restored, removed when it
/// ends, and the git lanes that provision and remove it.
/// </summary>
public sealed partial class SessionManager
{
    private static HostScopeTarget Target(Guid sessionId) => new(HostScopeKind.Session, sessionId);

    /// <summary>The branch and folder name of a session's own workspace.</summary>
    internal static string SessionWorkspaceName(Guid sessionId) => "session-" + sessionId.ToString("N")[..8];

    /// <summary>
    /// Starts preparing a new session's workspace in the background. The session stays blocked and
    /// pending until its workspace exists; the store then unblocks it (or records the failure) and
    /// an unblocked session finishes its initialization.
    /// </summary>
    private void StartSessionWorkspacePreparation(Guid sessionId, PromptControl control)
    {
        var cancellation = new CancellationTokenSource();
        using (roster.Gate.EnterScope()) pendingWorkspaces.Add(sessionId);
        control.WorkspaceCancellation = cancellation;
        control.WorkspacePreparation = PrepareSessionWorkspaceAsync(sessionId, cancellation.Token);
    }

    /// <summary>Starts again the preparations recorded for rerun, each once.</summary>
    private void StartPreparationsToRerun()
    {
        Guid[] rerun;
        using (roster.Gate.EnterScope())
        {
            rerun = [.. preparationsToRerun];
            preparationsToRerun.Clear();
        }
        foreach (var sessionId in rerun) StartSessionWorkspacePreparation(sessionId, PromptControlFor(sessionId));
    }

    /// <summary>
    /// A session on a git project gets a workspace of its own under the worktrees root (a worktree
    /// of each of the project's repositories on a branch named after the session), which becomes
    /// its primary folder; any other session only needs its primary folder to exist.
    /// </summary>
    private async Task PrepareSessionWorkspaceAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        await Task.Yield();
        string? error = null;
        try
        {
            StoredSession record;
            Project project;
            using (roster.Gate.EnterScope())
            {
                if (!roster.Sessions.TryGetValue(sessionId, out record!)) return;
                project = roster.Projects.First(candidate => candidate.Id == record.ProjectId);
            }
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (git is null || record.Mode == PermissionMode.Untracked) throw new NotAGitRepositoryException(project.WorkingDirectory);
                await PrepareSessionWorkspaceAsync(sessionId, SessionWorkspaceName(sessionId), null, false,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (NotAGitRepositoryException)
            {
                Directory.CreateDirectory(EffectivePrimary(record, project));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            error = failure.Message;
        }
        // The state lands under the prompt gate, so no prompt is taken between the unblock and the start below.
        var control = PromptControlFor(sessionId);
        await control.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var saved = await store.SetSessionWorkspaceStateAsync(sessionId, error is not null, error, CancellationToken.None)
                .ConfigureAwait(false);
            RememberSession(saved);
            using (roster.Gate.EnterScope()) pendingWorkspaces.Remove(sessionId);
            if (error is null)
            {
                await FinishSessionInitializationAsync(new ConversationOwner(sessionId), CancellationToken.None).ConfigureAwait(false);
                // A session opened while its workspace was pending was left unstarted; it starts now.
                if (OpenSession(sessionId) is { Workspace.Length: 0 } unstarted && !executions.Starting(sessionId)
                    && ProjectOf(unstarted) is { } owner)
                    _ = StartBehindAsync(unstarted, owner);
            }
        }
        finally { ReleasePromptControl(control); }
        // Prompts sent while the workspace was pending waited behind the block.
        if (error is null) StartPromptPump(sessionId, control);
        await SendManagedNotificationsAsync().ConfigureAwait(false);
    }

    /// <summary>Builds a named workspace for a live session; in a turn it is granted beside the session's folders.</summary>
    private async Task<SessionWorktree> PrepareSessionWorkspaceAsync(Guid sessionId, string branch, string? sourceRef,
        bool inTurn, CancellationToken cancellationToken)
    {
        var (record, project) = WorktreeSession(sessionId);
        var build = await ProvisionWorkspaceAsync(record, project, branch, sourceRef, inTurn, cancellationToken)
            .ConfigureAwait(false);
        return build.Workspace ?? throw new InvalidOperationException("No repository could be checked out: " +
            string.Join("; ", build.Skipped.Select(skip => skip.Name + ": " + skip.Reason)) + ".");
    }

    /// <summary>A restored session is blocked again until its workspace is prepared afresh.</summary>
    private async Task BlockForFreshWorkspaceAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var saved = await store.SetSessionWorkspaceStateAsync(sessionId, true, null, cancellationToken).ConfigureAwait(false);
        using (roster.Gate.EnterScope()) pendingWorkspaces.Add(sessionId);
        RememberSession(saved);
    }

    private void StartFreshWorkspace(Guid sessionId) =>
        StartSessionWorkspacePreparation(sessionId, PromptControlFor(sessionId));

    /// <summary>
    /// Removes the workspaces the ended sessions or workers created, except one another live session
    /// claims, and drops the removed folders from their records.
    /// </summary>
    private async Task RemoveEndedWorkspacesAsync(IReadOnlyCollection<Guid> ended, CancellationToken cancellationToken,
        bool removeWorkspace = true)
    {
        var coreGit = git;
        if (!removeWorkspace || coreGit is null) return;
        List<string> removed = [];
        foreach (var session in await store.ListAllSessionsAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!ended.Contains(session.Id)) continue;
            var target = new HostScopeTarget(session.Worker is null ? HostScopeKind.Session : HostScopeKind.Worker, session.Id);
            foreach (var folder in session.CreatedWorkspaces)
            {
                try
                {
                    if (Directory.Exists(folder))
                    {
                        var files = await (await FileScopeAsync(target, cancellationToken).ConfigureAwait(false))
                            .GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
                        var policy = await ProcessPolicyAsync(target, cancellationToken).ConfigureAwait(false);
                        await using var opened = await BindWorkspaceRemovalGitAsync(target, coreGit, files, policy, folder,
                            WorkerSources(folder), cancellationToken).ConfigureAwait(false);
                        await RemoveUnclaimedWorkspaceAsync(new WorkspaceRemoval(folder, target, opened.Git), ended,
                            cancellationToken).ConfigureAwait(false);
                    }
                    removed.Add(folder);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException
                    or InvalidOperationException or CoreServiceRefusedException)
                {
                    // A workspace another session claims, or one git could not remove, stays on disk and on record.
                    logger.Warning(error, "The workspace {Folder} of {SessionId} was not removed", folder, session.Id);
                }
            }
        }
        if (removed.Count > 0)
            await ForgetRemovedPathsAsync(ended.ToHashSet(), path => removed.Any(folder =>
                PathContainment.IsWithin(ToolPaths.Real(path), ToolPaths.Real(folder))), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A git lane that may write the provisioning root and reach the granted folders and the repositories' git data.</summary>
    private Task<ProvisioningGit> BindProvisioningGitAsync(HostScopeTarget target, ICoreGit coreGit,
        FileScopeSnapshot files, ExecutionPolicy policy, string provisioningRoot, IReadOnlyList<string> granted,
        IReadOnlyList<string> repositories, CancellationToken cancellationToken) =>
        CreateProvisioningGit(repositories, granted, files, policy, provisioningRoot, target, coreGit, cancellationToken);

    /// <summary>A git lane that may write only the workspace folder being removed and its worktrees' git data.</summary>
    private Task<ProvisioningGit> BindWorkspaceRemovalGitAsync(HostScopeTarget target, ICoreGit coreGit,
        FileScopeSnapshot files, ExecutionPolicy policy, string folder, IReadOnlyList<string> worktrees,
        CancellationToken cancellationToken) =>
        CreateProvisioningGit(worktrees, [], files, policy, folder, target, coreGit, cancellationToken);
}
