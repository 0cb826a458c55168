/*
 * Immutable record of a branch ref and its commit id; the upstream ref and worktree may be null.
 */
namespace Taldenix.Common.Git;

public sealed record GitBranchReference(
    string RefName,
    string CommitId,
    string? UpstreamRef,
    string? CheckedOutWorktree);
