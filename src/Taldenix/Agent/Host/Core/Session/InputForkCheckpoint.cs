namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Persisted checkpoint from which a replacement input turn is generated.
/// </summary>
public sealed record InputForkCheckpoint(Guid TurnId, Guid? HeadNodeId, Inference.InferencePayload Context);
