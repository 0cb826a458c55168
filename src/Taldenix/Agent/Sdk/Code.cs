namespace Taldenix.Agent.Sdk;

/// <summary>Observed state of a collection quota read under an account snapshot.</summary>
public enum AccountUsageState
{
    /// <summary>The provider reports the quota but has not supplied usage facts.</summary>
    Loading,

    /// <summary>Usage facts are current within the documented freshness window.</summary>
    Ready,

    /// <summary>The provider has no durable mapping from its account to the quota API.</summary>
    Unsupported,

    /// <summary>A provider diagnostic prevents trustworthy usage revelation.</summary>
    Unavailable,

    /// <summary>Ready facts are older than the documented freshness window.</summary>
    Stale,

    /// <summary>A refresh is running; the last facts, if any, stay shown.</summary>
    Updating
}

/// <summary>
/// Whether an application artifact could be inspected.
/// </summary>
public enum ApplicationArtifactStatus
{
    Inspected,
    NotRecognized
}

/// <summary>
/// Signature check result; Unsigned means no signature was found, not that a signature failed.
/// </summary>
public enum ArtifactSignatureState
{
    Valid,
    Invalid,
    Unsigned
}

/// <summary>
/// Command sandbox levels from most to least restricted.
/// </summary>
public enum CommandSandboxLevel
{
    ReadOnly,
    WorkspaceWrite,
    DangerFullAccess
}

/// <summary>
/// Lifecycle of a background resource; Unknown covers a state that cannot be observed.
/// </summary>
public enum BackgroundResourceState
{
    Starting,
    Running,
    StopRequested,
    Ended,
    Unknown
}

/// <summary>
/// Kind of change reported for a background resource.
/// </summary>
public enum BackgroundResourceChange
{
    Added,
    Updated,
    Ended,
    Removed,
    CoverageChanged,
    Snapshot
}

/// <summary>
/// Output stream read from a background resource.
/// </summary>
public enum BackgroundOutputChannel
{
    Stdout,
    Stderr,
    Combined,
    Provider
}

/// <summary>
/// Result of an output read; Gap is set apart from NoData, which means no output was produced.
/// </summary>
public enum BackgroundOutputStatus
{
    Data,
    NoData,
    Gap,
    Unavailable,
    Unsupported
}

/// <summary>
/// Result of a stop request; Requested does not mean the resource has exited.
/// </summary>
public enum BackgroundStopStatus
{
    Requested,
    Exited,
    Unsupported,
    Failed,
    Unknown
}

/// <summary>
/// Result of a conditional file write; only Applied means the file was changed.
/// </summary>
public enum ConditionalWriteOutcome
{
    Applied,
    Unchanged,
    Conflict,
    Refused,
    Failed,
    NotAttempted
}

/// <summary>
/// Reason a write was refused, to go with the Refused outcome.
/// </summary>
public enum ConditionalWriteRefusal
{
    PermissionDenied,
    Protected,
    NotRegularFile,
    ParentMissing,
    DuplicatePath,
    RequestTooLarge
}
