namespace Taldenix.Common.Git;

/// <summary>
/// Names how a push updates remote refs.
/// </summary>
public enum GitPushMode
{
    /// <summary>An ordinary push.</summary>
    Normal,

    /// <summary>A push guarded by a lease on the expected remote value.</summary>
    Lease,
}

/// <summary>
/// Names the closed outcomes of a remote ref update.
/// </summary>
public enum GitPushOutcome
{
    /// <summary>The remote accepted every requested ref update.</summary>
    Accepted,

    /// <summary>The remote refused at least one requested ref update.</summary>
    Rejected,

    /// <summary>The remote result is unknown.</summary>
    Unknown,
}

/// <summary>
/// Names whether the operation layer removed the observed local clone.
/// </summary>
public enum GitRemovalStatus
{
    /// <summary>The local clone was removed.</summary>
    Removed,

    /// <summary>The local clone remains.</summary>
    Retained,

    /// <summary>Removal failed.</summary>
    Failed,
}

/// <summary>
/// Names the closed outcomes of a reset request.
/// </summary>
public enum GitResetStatus
{
    /// <summary>The reset succeeded.</summary>
    Reset,

    /// <summary>The reset request was refused.</summary>
    Refused,

    /// <summary>The reset request failed during execution.</summary>
    Failed,
}

/// <summary>
/// Names the source a worktree is attached to.
/// </summary>
public enum GitWorktreeAttachSource
{
    /// <summary>An existing local branch; Git checks out that branch.</summary>
    LocalBranch,

    /// <summary>An existing remote-tracking branch; Git creates a new local branch at that
    /// commit.</summary>
    RemoteBranch,

    /// <summary>A branch that does not yet exist locally.</summary>
    NewBranch,
}

/// <summary>
/// Names the step requested of a sequencer command.
/// </summary>
public enum GitSequenceAction
{
    /// <summary>Starts the sequence.</summary>
    Start,

    /// <summary>Continues a stopped sequence.</summary>
    Continue,

    /// <summary>Aborts the sequence.</summary>
    Abort,
}

/// <summary>
/// Names the closed outcomes of a sequencer command.
/// </summary>
public enum GitSequenceState
{
    /// <summary>The sequence completed.</summary>
    Completed,

    /// <summary>The sequence stopped with a conflict.</summary>
    Conflicted,

    /// <summary>The sequence stopped.</summary>
    Stopped,

    /// <summary>The sequence was aborted.</summary>
    Aborted,

    /// <summary>The sequence could not run.</summary>
    Refused,

    /// <summary>The result is unknown.</summary>
    Unknown,
}
