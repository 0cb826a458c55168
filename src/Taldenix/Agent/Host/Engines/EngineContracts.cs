using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Host.Engines;

/// <summary>
/// One installed driver variant offered to an engine: its install key, the directory its files sit
/// in, its native entry, its files, its place in catalog order and the host lease that keeps it there.
/// </summary>
public sealed record DriverCandidate(
    DriverInstallKey Install,
    string Directory,
    DriverNativeIdentity Native,
    IReadOnlyList<DriverFile> Files,
    int Order,
    DriverLeaseId Lease);

/// <summary>Why an engine would not use one offered driver: a short code and a readable message.</summary>
public sealed record DriverRefusal(DriverInstallKey Candidate, string Code, string Message);

/// <summary>
/// What an engine reports after a load: the driver it selected (null when none), that driver's
/// directory, every refusal, and when.
/// </summary>
public sealed record EngineLoadReport(
    string ConnectionId,
    DriverInstallKey? Selected,
    string? Directory,
    IReadOnlyList<DriverRefusal> Refusals,
    DateTimeOffset At);

/// <summary>How the engine host program is started and ended.</summary>
public static class EngineHostLaunch
{
    /// <summary>The protocol dialect named as the host's third argument.</summary>
    public const string Dialect = "agentds-engine/1";

    /// <summary>
    /// How long the engine host lets its entry run once standard input has ended; past it the process
    /// ends itself. Longer than the launcher's own grace, so a stopping host kills first.
    /// </summary>
    public static TimeSpan ShutdownDeadline { get; } = TimeSpan.FromSeconds(35);
}
