namespace Taldenix.Common.Git;

/// <summary>
/// Finite operation failures for Git.
/// </summary>
public enum GitFailure
{
    /// <summary>The captured state is no longer the state being accepted.</summary>
    StaleState,

    /// <summary>The accepted state contains an uncommitted change.</summary>
    NotClean,

    /// <summary>The requested revision is not a commit.</summary>
    RevisionNotFound,

    /// <summary>Git finished with a status outside the accepted command contract.</summary>
    CommandFailed,

    /// <summary>The requested local branch already exists.</summary>
    BranchExists,

    /// <summary>The requested branch is the branch currently checked out.</summary>
    BranchCheckedOut,

    /// <summary>The requested stash entry does not exist.</summary>
    StashNotFound,

    /// <summary>Git could not authenticate to the requested remote.</summary>
    AuthenticationFailed,

    /// <summary>The local branch has no configured remote branch.</summary>
    NoUpstream,

    /// <summary>The remote refused the requested reference update.</summary>
    RemoteRejected,

    /// <summary>Git completed without reporting an available difference tool.</summary>
    MergeToolUnavailable,
}

/// <summary>
/// Whole-operation Git results.
/// </summary>
public enum GitCommandState
{
    /// <summary>Git finished after producing a complete result.</summary>
    Completed,

    /// <summary>Git finished without producing the requested result.</summary>
    Failed,

    /// <summary>Git did not produce a trustworthy result.</summary>
    Unknown,
}
