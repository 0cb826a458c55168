namespace Taldenix.Search.Contracts;

/// <summary>How a registered Git repository's contents were chosen.</summary>
public enum GitSelectionKind
{
    /// <summary>The current working directory.</summary>
    CurrentWorkingCopies,

    /// <summary>Only selected retained branches.</summary>
    SelectedRetainedBranches,

    /// <summary>All retained branches.</summary>
    AllRetainedBranches,

    // Other names the memory tools and panels use for the same values.
    Default = CurrentWorkingCopies,
    AllRetained = AllRetainedBranches,
    Worktree = CurrentWorkingCopies,
    Branch = SelectedRetainedBranches,
}
