/*
 * Immutable result of checking a Git working tree: head, branch, changed, untracked, ignored and
 * unpreserved items, blockers, and two loss-free flags.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Common.Git;

public sealed record GitPreservationCheck(
    string? HeadCommit,
    string? BranchRef,
    IReadOnlyList<string> TrackedChanges,
    IReadOnlyList<string> UntrackedFiles,
    IReadOnlyList<string> IgnoredFiles,
    IReadOnlyList<string> UnpreservedCommits,
    IReadOnlyList<string> Blockers,
    bool CanRemoveWithoutLoss,
    bool CanResetWithoutLoss);
