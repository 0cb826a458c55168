using System.Text.Json;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>Terminal result for a Run or Reason operation.</summary>
/// <param name="OperationId">Accepting operation generation.</param>
/// <param name="Result">Engine-owned result JSON.</param>
public sealed record EngineRunResult(Guid OperationId, JsonElement Result);
