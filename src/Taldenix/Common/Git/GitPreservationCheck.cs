/*
 * Holds a Git working copy's state: head, branch, changed, untracked and ignored files,
 * unpreserved commits, blockers, and whether removal or reset loses nothing.
 */
using System.Collections.Immutable;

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
    bool CanResetWithoutLoss)
{
    public const string IgnoredFilesBlocker = "Ignored files are not preserved.";
}
