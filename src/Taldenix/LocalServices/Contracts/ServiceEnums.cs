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
    PostgreSql,

    // Other names the callers use for the same families.
    Search = Memory,
    Proprietary = HostTools,
    Browser = Chromium,
    Postgres = PostgreSql,
    SystemAddOn = PostgreSql,
    Translation = PostgreSql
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
    Exited,

    // Other names the subscriber registry uses for the same states.
    AwaitingSubscribers = Starting,
    ShutdownCompleted = Exited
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
    LongSave,

    // Other names the callers use for the same classes.
    Save = QuickWrite,
    Write = QuickWrite,
    Standard = Read,
    ReadOnly = Read,
    Control = Read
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
    NotInstalled,

    /// <summary>
    /// The service failed inside its own code.
    /// </summary>
    Internal,

    /// <summary>
    /// The request payload is not valid for its operation.
    /// </summary>
    InvalidRequest,

    /// <summary>
    /// The request conflicts with an operation already in progress.
    /// </summary>
    Conflict,

    /// <summary>
    /// No service reached readiness before the startup deadline.
    /// </summary>
    StartupDeadlineElapsed,

    /// <summary>
    /// The service package is missing or does not match its manifest.
    /// </summary>
    PackageInvalid,

    /// <summary>
    /// The service does not know the requested operation.
    /// </summary>
    UnknownOperation,

    /// <summary>
    /// The requested item does not exist.
    /// </summary>
    NotFound,

    /// <summary>
    /// The peer could not be authenticated.
    /// </summary>
    AuthenticationFailed,

    /// <summary>
    /// The connection holds more requests than its mailbox allows.
    /// </summary>
    ConnectionQuotaExceeded,

    // Other names the callers use for the same codes.
    Incompatible = IncompatibleProtocol,
    ProtocolVersionUnsupported = IncompatibleProtocol,
    ProtocolUnsupported = IncompatibleProtocol,
    ProtocolMismatch = IncompatibleProtocol,
    IncompatibleBuild = IncompatibleProtocol,
    IdentityMismatch = StoreMismatch,
    UnsupportedStore = StoreMismatch,
    Draining = ServiceDraining,
    ServiceUnavailable = Unavailable,
    OwnerUnavailable = Unavailable,
    RuntimeUnavailable = PackageInvalid,
    DatagramUnavailable = Unavailable,
    Saturated = Busy,
    Backpressure = Busy,
    MalformedFrame = InvalidFrame,
    InvalidMessage = InvalidFrame,
    Corrupt = InvalidFrame,
    ProtocolViolation = InvalidFrame,
    InvalidDigest = InvalidFrame,
    HandshakeFailed = InvalidState,
    UnknownConnection = InvalidState,
    UnknownEpoch = WrongEpoch,
    IncompatibleEpoch = WrongEpoch,
    DuplicateRequestId = DuplicateRequest,
    InternalError = Internal,
    HandlerFault = Internal,
    MalformedRequest = InvalidRequest,
    Conflicted = Conflict,
    OperationMismatch = Conflict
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
    OutcomeUnknown,

    /// <summary>
    /// The operation was refused before it took effect.
    /// </summary>
    Rejected,

    // Other names the callers use for the same statuses.
    Ok = Succeeded,
    Success = Succeeded,
    Written = Succeeded,
    OperationFailed = Failed,
    InternalError = Failed,
    Unavailable = Failed,
    Missing = Failed,
    Refused = Rejected,
    PolicyRefused = Rejected,
    ClientError = Rejected,
    InvalidRequest = Rejected
}
