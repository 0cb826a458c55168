namespace Taldenix.Common.Git;

/// <summary>
/// Names whether a commit reference resolved in the repository.
/// </summary>
public enum GitCommitResolutionStatus
{
    /// <summary>Git resolved the reference to a commit object.</summary>
    Resolved,

    /// <summary>Git reported that the requested revision is not a commit.</summary>
    UnresolvedReference,
}
