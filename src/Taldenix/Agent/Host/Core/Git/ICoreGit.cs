/*
 * Extends the plugin git access with host operations, each given a HostScopeTarget naming where it
 * acts. Workspace calls create, inspect, remove and repair. Worktree calls work in two steps:
 * PrepareWorktreeAsync yields a PreparedGitWorktree, which creation, reattachment and owned
 * removal then take. Bind returns another ICoreGit tied to a given process access, file scope and
 * target.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Git;

/// <summary>
/// The core's version of the git contract: the plugin surface, workspace operations, and
/// worktree operations, with a bound instance for a given process access, file scope and target.
/// </summary>
public interface ICoreGit : IGitAccess
{
    /// <summary>
    /// The create, remove and repair calls take a WorkspaceActor; inspection does not.
    /// </summary>
    Task<WorkspaceCreateResult> CreateWorkspaceAsync(
        HostScopeTarget scope,
        WorkspaceCreateRequest request,
        WorkspaceActor actor,
        CancellationToken cancellationToken = default);

    Task<WorkspaceInspection> InspectWorkspaceAsync(
        HostScopeTarget scope,
        string folder,
        IReadOnlyList<WorkspaceRepository> repositories,
        CancellationToken cancellationToken = default);

    Task<WorkspaceRemovalResult> RemoveWorkspaceAsync(
        HostScopeTarget scope,
        string path,
        WorkspaceActor actor,
        CancellationToken cancellationToken = default);

    Task<WorkspaceRepairResult> RepairWorkspaceAsync(
        HostScopeTarget scope,
        WorkspaceRepairRequest request,
        WorkspaceActor actor,
        CancellationToken cancellationToken = default);

    Task<PreparedGitWorktree> PrepareWorktreeAsync(
        HostScopeTarget scope,
        string repositoryPath,
        string sourceRef,
        string branchName,
        CancellationToken cancellationToken = default);

    Task<GitWorktreeSnapshot> CreatePreparedWorktreeAsync(
        HostScopeTarget scope,
        PreparedGitWorktree prepared,
        string worktreePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reattachment also takes the head the worktree is expected to be at.
    /// </summary>
    Task<GitWorktreeSnapshot> ReattachPreparedWorktreeAsync(
        HostScopeTarget scope,
        PreparedGitWorktree prepared,
        string worktreePath,
        string expectedHead,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removal is checked against the prepared worktree passed as expected.
    /// </summary>
    Task<GitRemovalResult> RemoveOwnedWorktreeAsync(
        HostScopeTarget scope,
        string worktreePath,
        PreparedGitWorktree expected,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the GitWorktreeSnapshot that worktree creation or reattachment returns.
    /// </summary>
    Task DeleteCreatedBranchAsync(
        HostScopeTarget scope,
        GitWorktreeSnapshot created,
        CancellationToken cancellationToken = default);

    ICoreGit Bind(IProcessAccess processes, IFileScope files, HostScopeTarget bound);

    /// <summary>
    /// Returns the repository's remote names as plain strings.
    /// </summary>
    Task<IReadOnlyList<string>> ReadRemoteNamesAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default);
}
