using System;
using System.Collections.Generic;

namespace Taldenix.Common.Git;

/// <summary>
/// Represents an authoritative repository status snapshot.
/// </summary>
/// <param name="CommonDirectory">The repository common directory.</param>
/// <param name="Worktree">The worktree path.</param>
/// <param name="Head">The resolved HEAD object identifier.</param>
/// <param name="BranchRef">The current branch reference.</param>
/// <param name="Upstream">The optional upstream relationship.</param>
/// <param name="Changes">The reported repository changes.</param>
/// <param name="Operation">The active Git operation state.</param>
/// <param name="ObservedAt">The observation timestamp.</param>
public sealed record GitStatusSnapshot(
    string CommonDirectory,
    string Worktree,
    string Head,
    string BranchRef,
    GitUpstream Upstream,
    IReadOnlyList<GitChange> Changes,
    GitOperationState Operation,
    DateTimeOffset ObservedAt);

/// <summary>
/// Represents a bounded commit history request.
/// </summary>
/// <param name="Repository">The repository path.</param>
/// <param name="Revision">The revision expression.</param>
/// <param name="Paths">The paths to filter.</param>
/// <param name="Limit">The maximum number of commits to return.</param>
/// <param name="Skip">The number of commits to skip.</param>
public sealed record GitHistoryRequest(
    string Repository,
    string Revision,
    IReadOnlyList<string> Paths,
    int Limit,
    int Skip = 0);

/// <summary>
/// Represents a commit summary record.
/// </summary>
/// <param name="Oid">The commit object identifier.</param>
/// <param name="Parents">The commit parent object identifiers.</param>
/// <param name="AuthorName">The author name.</param>
/// <param name="AuthorTime">The author timestamp.</param>
/// <param name="Subject">The commit subject line.</param>
public sealed record GitCommitSummary(
    string Oid,
    IReadOnlyList<string> Parents,
    string AuthorName,
    DateTimeOffset AuthorTime,
    string Subject);

/// <summary>
/// Represents a bounded history page result.
/// </summary>
/// <param name="ResolvedOid">The resolved target object identifier.</param>
/// <param name="Commits">The returned commit records.</param>
/// <param name="HasMore">A value indicating whether more commits are available.</param>
public sealed record GitHistoryPage(
    string ResolvedOid,
    IReadOnlyList<GitCommitSummary> Commits,
    bool HasMore);

/// <summary>
/// Represents an ancestry relationship request.
/// </summary>
/// <param name="Repository">The repository path.</param>
/// <param name="Left">The left-hand revision expression.</param>
/// <param name="Right">The right-hand revision expression.</param>
public sealed record GitAncestryRequest(
    string Repository,
    string Left,
    string Right);
