namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>End marker for host input chunks.</summary>
/// <param name="OperationId">Host attempt generation.</param>
public sealed record EngineInputEnd(Guid OperationId);
