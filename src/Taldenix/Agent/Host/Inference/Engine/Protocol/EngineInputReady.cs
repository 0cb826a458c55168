namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>AcceptInput success.</summary>
/// <param name="OperationId">Host attempt generation.</param>
public sealed record EngineInputReady(Guid OperationId);
