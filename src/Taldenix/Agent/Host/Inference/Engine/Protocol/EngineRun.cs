using System.Text.Json;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>Operation payload selecting Run or Reason.</summary>
/// <param name="OperationId">Host attempt generation.</param>
/// <param name="Request">Engine-owned request JSON.</param>
/// <param name="Input">Whether input chunks will follow.</param>
public sealed record EngineRun(Guid OperationId, JsonElement Request, bool Input = false);
