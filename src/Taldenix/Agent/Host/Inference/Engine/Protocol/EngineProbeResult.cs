using System.Text.Json;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>Complete inventory of one engine's backend passes.</summary>
/// <param name="Backends">One entry per probed driver install.</param>
/// <param name="Availability">Optional engine-specific JSON detail.</param>
public sealed record EngineProbeResult(IReadOnlyList<EngineBackendAvailability> Backends, JsonElement? Availability = null);
