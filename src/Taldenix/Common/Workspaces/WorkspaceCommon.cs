using System.Text.Json;
using Taldenix.Common.Git;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Taldenix.Common.Workspaces;

/// <summary>
/// Read-only view of a matched workspace folder.
/// </summary>
public sealed record WorkspaceInspection(
    string Folder,
    IReadOnlyList<WorkspaceRepositoryStatus> Repositories,
    IReadOnlyList<string> Strays,
    IReadOnlyList<string> OtherWorktrees);

/// <summary>
/// Result of removing a workspace folder: the folder path plus the worktrees and branches that were
/// deleted with it.
/// </summary>
public sealed record WorkspaceRemovalResult(
    string Path,
    IReadOnlyList<string> Worktrees,
    IReadOnlyList<string> Branches);

/// <summary>
/// Request to restore a workspace folder so the listed repositories are checked out on the given
/// branch again.
/// </summary>
public sealed record WorkspaceRepairRequest(
    string Folder,
    string BranchName,
    IReadOnlyList<WorkspaceRepository> Repositories);

/// <summary>
/// The stash could not be applied to a repository without conflicts.
/// </summary>
public sealed record WorkspaceStashConflict(
    WorkspaceRepository Repository,
    string StashCommit,
    IReadOnlyList<string> ConflictedPaths);

/// <summary>
/// A repository worktree that was recreated, together with its attach source.
/// </summary>
public sealed record WorkspaceRecreatedWorktree(
    WorkspaceWorktree Worktree,
    GitWorktreeAttachSource Source);

/// <summary>
/// One moved item, from its old path to its new one.
/// </summary>
public sealed record WorkspaceMovedItem(string From, string To);
