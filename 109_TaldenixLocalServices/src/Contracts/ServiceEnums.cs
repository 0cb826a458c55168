namespace Taldenix.LocalServices.Contracts;

/// <summary>
/// Identifies the generic family services.
/// </summary>
public enum ServiceFamily
{
    /// <summary>
    /// The memory service family.
    /// </summary>
    Memory,

    /// <summary>
    /// The tickets service family.
    /// </summary>
    Tickets,

    /// <summary>
    /// The host tools service family.
    /// </summary>
    HostTools,

    /// <summary>
    /// The chromium service family.
    /// </summary>
    Chromium,

    /// <summary>
    /// The PostgreSQL service family.
    /// </summary>
    PostgreSql
}

/// <summary>
/// Identifies the service lifecycle state.
/// </summary>
public enum ServiceLifecycleState
{
    /// <summary>
    /// The service has published identity but does not yet own its store.
    /// </summary>
    Starting,

    /// <summary>
    /// The service accepts new approved work.
    /// </summary>
    Active,

    /// <summary>
    /// The service refuses new work while it drains existing work.
    /// </summary>
    Draining,

    /// <summary>
    /// The service has exited and released service-owned state.
    /// </summary>
    Exited
}

/// <summary>
/// Identifies a request scheduling class.
/// </summary>
public enum ServiceRequestClass
{
    /// <summary>
    /// A read request.
    /// </summary>
    Read,

    /// <summary>
    /// A quick write request.
    /// </summary>
    QuickWrite,

    /// <summary>
    /// A long save request.
    /// </summary>
    LongSave
}

/// <summary>
/// Identifies the service-owned state of the store.
/// </summary>
public enum StoreHealth
{
    /// <summary>
    /// The store has not been opened.
    /// </summary>
    Unopened,

    /// <summary>
    /// The store is opening.
    /// </summary>
    Opening,

    /// <summary>
    /// The store is ready.
    /// </summary>
    Ready,

    /// <summary>
    /// The service is preparing another store.
    /// </summary>
    Preparing,

    /// <summary>
    /// The store is unavailable but may recover.
    /// </summary>
    Unavailable,

    /// <summary>
    /// The store is corrupt or failed verification.
    /// </summary>
    Quarantined
}

/// <summary>
/// Identifies a payload-free reason for a service rejection.
/// </summary>
public enum ServiceErrorCode
{
    /// <summary>
    /// The peer uses an incompatible protocol version.
    /// </summary>
    IncompatibleProtocol,

    /// <summary>
    /// The identity expectation does not match the started service.
    /// </summary>
    StoreMismatch,

    /// <summary>
    /// A service for the store is already active or preparing.
    /// </summary>
    StoreInUse,

    /// <summary>
    /// The service is draining or exited.
    /// </summary>
    ServiceDraining,

    /// <summary>
    /// The service is unavailable.
    /// </summary>
    Unavailable,

    /// <summary>
    /// A bounded queue or launch budget is full.
    /// </summary>
    Busy,

    /// <summary>
    /// The capability has been revoked.
    /// </summary>
    CapabilityRevoked,

    /// <summary>
    /// A received frame is malformed or exceeds limits.
    /// </summary>
    InvalidFrame,

    /// <summary>
    /// A received frame is valid but invalid in the current state.
    /// </summary>
    InvalidState,

    /// <summary>
    /// A request or callback names an epoch other than the current epoch.
    /// </summary>
    WrongEpoch,

    /// <summary>
    /// A generated request identifier collides with an active request.
    /// </summary>
    DuplicateRequest,

    /// <summary>
    /// The service is not installed for this user and family.
    /// </summary>
    NotInstalled
}

/// <summary>
/// Identifies a terminal service result status.
/// </summary>
public enum ServiceResultStatus
{
    /// <summary>
    /// The operation succeeded.
    /// </summary>
    Succeeded,

    /// <summary>
    /// The operation failed with a specific before-effect result.
    /// </summary>
    Failed,

    /// <summary>
    /// The operation was cancelled by an exact request channel or epoch cleanup.
    /// </summary>
    Cancelled,

    /// <summary>
    /// The outcome could not be determined after a connection failure.
    /// </summary>
    OutcomeUnknown
}
