using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>One exact backend's prepare/answer/failure.</summary>
/// <param name="Candidate">The driver install answered.</param>
/// <param name="Available">Whether this exact install can run.</param>
/// <param name="Diagnostic">Safe diagnostic text.</param>
/// <param name="Observed">When this backend pass returned.</param>
public sealed record EngineBackendAvailability(DriverInstallKey Candidate, bool? Available, string Diagnostic, DateTimeOffset Observed);
