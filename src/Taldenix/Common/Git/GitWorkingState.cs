namespace Taldenix.Common.Git;

/// <summary>Immutable git working-directory snapshot.</summary>
/// <param name="CommonDirectory">Repository metadata directory.</param>
/// <param name="Worktree">Working tree root.</param>
/// <param name="ObjectFormat">Hash format used by the repository.</param>
/// <param name="Head">Current HEAD name or object identifier.</param>
/// <param name="BranchRef">Full symbolic branch reference, if any.</param>
/// <param name="UpstreamName">Configured upstream branch, if any.</param>
/// <param name="Ahead">Commits ahead of upstream, if known.</param>
/// <param name="Behind">Commits behind upstream, if known.</param>
/// <param name="Changes">Status entries observed in this snapshot.</param>
/// <param name="ConflictedPaths">Paths with unmerged index entries.</param>
/// <param name="OperationKind">Active operation kind, or <see langword="null"/>.</param>
/// <param name="OperationPaths">Repository paths used to detect active operations.</param>
/// <param name="ObservedAt">Observation timestamp.</param>
internal sealed record GitWorkingState(
    string CommonDirectory,
    string Worktree,
    GitObjectFormat ObjectFormat,
    string Head,
    string? BranchRef,
    string? UpstreamName,
    int? Ahead,
    int? Behind,
    IReadOnlyList<GitChange> Changes,
    IReadOnlyList<string> ConflictedPaths,
    string? OperationKind,
    GitOperationPaths OperationPaths,
    DateTimeOffset ObservedAt);

/// <summary>Repository-private paths associated with in-progress operations.</summary>
/// <param name="RebaseMerge">Directory responsible for merge-style rebase state.</param>
/// <param name="RebaseApply">Directory responsible for apply-style rebase state.</param>
/// <param name="MergeHead">Merge source marker.</param>
/// <param name="CherryPickHead">Cherry-pick source marker.</param>
/// <param name="RevertHead">Revert source marker.</param>
/// <param name="Sequencer">Multi-step operation directory.</param>
internal sealed record GitOperationPaths(
    string RebaseMerge,
    string RebaseApply,
    string MergeHead,
    string CherryPickHead,
    string RevertHead,
    string Sequencer);
