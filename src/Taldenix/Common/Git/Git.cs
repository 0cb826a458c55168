/*
 * Immutable records carrying git repository state, clone and fetch requests, fetch results and
 * comparison kinds between callers.
 */
using System.Collections.Generic;

namespace Taldenix.Common.Git;

public sealed record GitRepositorySnapshot(
    string CommonDirectory,
    string WorktreePath,
    string HeadCommit,
    string BranchRef,
    IReadOnlyList<GitStatusEntry> Status,
    string GitDirectory)
{
    /// <summary>
    /// Outside the positional parameters, so it is set by object initializer; otherwise it keeps
    /// the enum's default.
    /// </summary>
    public GitObjectFormat ObjectFormat { get; init; }
}

public sealed record GitRepositoryLocation(string WorktreePath, string GitDirectory, string CommonDirectory);

public sealed record GitCloneRequest(string RemoteUrl, string DestinationPath, string? Ref = null);

public sealed record GitFetchRequest(string RepositoryPath, string RemoteName, IReadOnlyList<string> Refs);

public sealed record GitRefUpdate(string Ref, string PreviousCommit, string CurrentCommit);

public sealed record GitFetchResult(string RemoteName, IReadOnlyList<GitRefUpdate> UpdatedRefs, string? Diagnostic = null);

/// <summary>
/// Callers can pattern-match on the subtype to pick a commit-to-commit or index-to-worktree
/// comparison.
/// </summary>
public abstract record GitComparison;
public sealed record CommitToCommit(string FromRef, string ToRef) : GitComparison;
public sealed record IndexToWorktree : GitComparison;
