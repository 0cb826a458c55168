using System.Text.Json;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>Engine status response.</summary>
/// <param name="State">Observed engine state.</param>
/// <param name="Diagnostic">Safe status text.</param>
/// <param name="Observation">Optional engine-owned JSON.</param>
public sealed record EngineStatus(EngineState State, string Diagnostic, JsonElement? Observation = null);
