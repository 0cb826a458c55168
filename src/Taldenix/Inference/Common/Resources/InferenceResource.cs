namespace Taldenix.Inference.Common.Resources;

/// <summary>Whether a resource commit took effect.</summary>
public enum InferenceResourceCommitOutcome
{
    /// <summary>
    /// NotAttempted and Unknown differ: Unknown means a commit was sent, but whether it took effect
    /// cannot be determined, so retrying may publish twice.
    /// </summary>
    NotAttempted,
    NotCommitted,
    Committed,
    Unknown,
}

/// <summary>The resource operation during which a failure occurred.</summary>
public enum InferenceResourceOperationPhase
{
    /// <summary>
    /// Each phase matches one access operation, so a failure can be mapped back to the call that
    /// raised it.
    /// </summary>
    OpenRead,
    Read,
    OpenWrite,
    Write,
    Commit,
    Materialize,
    ReadSelection,
    Select,
    ReplaceSelection,
    Cleanup,
}
