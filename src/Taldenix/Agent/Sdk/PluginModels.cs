using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>Immutable connection/provider/model triple for the plugin SDK.</summary>
public sealed record ModelRoute(string ConnectionId, string ProviderId, string ModelId);

/// <summary>Fully qualified model selection with optional reasoning and service-tier policy.</summary>
public sealed record ModelSelection(
    ModelRoute Route,
    LlmReasoningLevel? ThinkingLevel = null)
{
    /// <summary>Resolved OpenAI service tier, when forwarded from a host session.</summary>
    public LlmServiceTier? ServiceTier { get; init; }
}
