namespace Taldenix.Search.Contracts;

/// <summary>Which view of a source an item is seen through.</summary>
public enum SourceViewKind
{
    /// <summary>Files within a registered root.</summary>
    Files,

    /// <summary>A Git repository's working copy.</summary>
    WorkingCopy,

    /// <summary>A retained Git branch.</summary>
    RetainedBranch,

    /// <summary>Contents arriving from an application.</summary>
    Application,

    // Names the search service uses for the same views.
    RepositoryRoot = Files,
    Worktree = WorkingCopy,
    RepositoryBranch = RetainedBranch,
}
