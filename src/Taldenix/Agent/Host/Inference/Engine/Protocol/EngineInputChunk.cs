using System.Text.Json;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>One bounded zero-based host input chunk.</summary>
/// <param name="OperationId">Host attempt generation.</param>
/// <param name="Sequence">Contiguous zero-based sequence.</param>
/// <param name="Chunk">Engine-owned input JSON.</param>
public sealed record EngineInputChunk(Guid OperationId, long Sequence, JsonElement Chunk);
