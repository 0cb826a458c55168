namespace Taldenix.Common.Git;

/// <summary>
/// Snapshot of a prepared checkout: its location, the common Git directory, the requested
/// source ref, the base commit and the branch name.
/// </summary>
public sealed record PreparedGitWorktree(
    string RepositoryPath,
    string CommonDirectory,
    string RequestedSourceRef,
    string BaseCommit,
    string BranchName);
