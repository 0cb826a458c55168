namespace Taldenix.Common.Git;

/// <summary>
/// Git service request for creating or replacing a linked worktree for an existing branch.
/// Paths and refs are service inputs, but service output should avoid exposing them in broad diagnostics.
/// </summary>
public sealed record GitWorktreeRequest(
    string RepositoryPath,
    string WorktreePath,
    string SourceRef,
    string BranchName);

/// <summary>
/// Stable linked-worktree reference facts that are safe to persist on Tab Env linkage.
/// </summary>
public sealed record GitWorktreeSnapshot(
    string CommonDirectory,
    string WorktreePath,
    string BranchRef,
    string BaseCommit);

/// <summary>
/// Git service request for attaching an existing worktree or creating a missing one at a branch base.
/// </summary>
public sealed record GitWorktreeAttachRequest(
    string RepositoryPath,
    string WorktreePath,
    string BranchName,
    string BaseRef);

/// <summary>
/// Result of attaching a linked worktree, including whether the worktree already existed.
/// </summary>
public sealed record GitWorktreeAttachResult(
    GitWorktreeSnapshot Worktree,
    GitWorktreeAttachSource Source);
