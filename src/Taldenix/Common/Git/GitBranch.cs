/*
 * Immutable records with value equality that hold the string inputs for creating and deleting a
 * branch, plus a branch-ref and commit-id result pair.
 */
namespace Taldenix.Common.Git;

public sealed record GitBranchCreateRequest(
    string Repository,
    string Name,
    string StartPoint,
    string ExpectedHead);

public sealed record GitBranchResult(string BranchRef, string CommitId);

public sealed record GitBranchDeleteRequest(
    string Repository,
    string Name,
    string ExpectedCommit);
