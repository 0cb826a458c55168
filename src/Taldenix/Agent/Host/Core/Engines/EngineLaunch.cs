using System;
using System.Collections.Generic;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Engines;

/// <summary>
/// What the launcher needs to start one engine process: its owning generation, that generation's
/// package folder, the entry assembly (relative to it) and type, why it runs, and the driver leases it holds.
/// </summary>
public sealed record EngineLaunchRequest(
    InferenceGenerationIdentity Owner,
    string PackageDirectory,
    string EntryAssembly,
    string EntryType,
    EngineProcessPurpose Purpose,
    IReadOnlyList<DriverLeaseId> Leases);

/// <summary>How an engine process ended: its exit code, when, whether it was killed, and why (null for a clean exit).</summary>
public sealed record EngineExit(int ExitCode, DateTimeOffset At, bool Forced, string? Diagnostic);
