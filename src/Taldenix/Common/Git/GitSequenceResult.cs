namespace Taldenix.Common.Git;

/// <summary>
/// Snapshot of the repository's sequencer state after a cherry-pick / revert action:
/// conflicts, in-progress operation state, the new head commit, and the commits that
/// were created.
/// </summary>
public sealed record GitSequenceResult(
    string Head,
    string BranchRef,
    IReadOnlyList<string> ConflictedPaths,
    GitSequenceState State,
    IReadOnlyList<string> NewCommits,
    string? Diagnostic = null)
{
    /// <summary>
    /// Commits that the sequencer skipped. Empty by default.
    /// </summary>
    public IReadOnlyList<string> SkippedCommits { get; init; } = Array.Empty<string>();
}
