/*
 * Immutable records for a tracked process's snapshot, its exit outcome, and a run request.
 */
namespace Taldenix.Agent.Sdk;

public sealed record ProcessSnapshot(
    Guid Id,
    ResourceOwner Owner,
    int? OsProcessId,
    string WorkingDirectory,
    ProcessIoMode IoMode,
    DateTimeOffset Started,
    DateTimeOffset? Exited,
    ProcessState State);

public sealed record ProcessExit(int? ExitCode, DateTimeOffset Exited, string? Diagnostic = null);

/// <summary>
/// When omitted, Input defaults to empty bytes and Timeout to null.
/// </summary>
public sealed record ProcessRunRequest(
    ProcessStartRequest Start,
    ReadOnlyMemory<byte> Input = default,
    TimeSpan? Timeout = null);
