namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>The call identity stamped on one inference generation.</summary>
public sealed record InferenceCaller(string FeatureId, Guid GenerationId);
