namespace Taldenix.LocalServices;

/// <summary>
/// One launched service process: its attempt, process id, build and observable exit.
/// </summary>
public sealed record ServiceLaunchObservation(
    Guid AttemptId,
    int ProcessId,
    string BuildDigest,
    Task<ServiceProcessExit> Completion);

/// <summary>
/// The summary a service writes when it fails before readiness; OutputPath names its startup log.
/// </summary>
public sealed record ServiceStartupFailure(
    Guid AttemptId,
    string BuildDigest,
    string Stage,
    string ErrorCode,
    string ExceptionType,
    string Message,
    string OutputPath,
    ReadOnlyMemory<byte>? OwnerEvidence = null);
