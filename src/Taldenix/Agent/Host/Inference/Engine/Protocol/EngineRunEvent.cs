using System.Text.Json;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>Process-local event scoped to one active Run or Reason operation.</summary>
/// <param name="OperationId">Accepting operation generation.</param>
/// <param name="Sequence">Contiguous zero-based sequence.</param>
/// <param name="Event">Engine-owned event JSON.</param>
public sealed record EngineRunEvent(Guid OperationId, long Sequence, JsonElement Event);
