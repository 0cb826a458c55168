using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>A configured inference engine offered by the loaded inference module, with its load state.</summary>
/// <param name="ConnectionId">The connection or agent identifier that owns the engine's configuration.</param>
/// <param name="ImplementationId">Engine-implementation identifier.</param>
/// <param name="DisplayName">Human-readable display name.</param>
/// <param name="State">Whether the model is loaded now and where it runs.</param>
/// <param name="LastLoad">The orchestrator's most recent load attempt, if any.</param>
/// <param name="Diagnostic">Effective-configuration validation result, when placement is unavailable.</param>
public sealed record InferenceEngineRow(
    string ConnectionId,
    string ImplementationId,
    string DisplayName,
    InferenceEngineState State,
    EngineLoadReport? LastLoad,
    string Diagnostic);
