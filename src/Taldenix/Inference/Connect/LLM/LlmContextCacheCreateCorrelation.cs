namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Deployment-private, in-memory correlation state for a Connect-created context cache.
/// Host transcript policy controls durable presence of this value.
/// </summary>
public sealed record LlmContextCacheCreateCorrelation(int LeafMessageIndex, string? CreateModelName);
