using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Engines;

/// <summary>
/// A point-in-time view of an engine process.
/// </summary>
public sealed record EngineProcessSnapshot(
    Guid Id,
    int ProcessId,
    InferenceGenerationIdentity Owner,
    EngineProcessPurpose Purpose,
    DateTimeOffset Started,
    IReadOnlyList<DriverLeaseId> Leases);
