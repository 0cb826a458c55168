namespace Taldenix.Inference.Connect.LLM.Providers;
using System.Collections.Generic;
using System.Linq;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

internal sealed record OpenAiModelProfile(
    IReadOnlySet<LlmReasoningLevel> ReasoningLevels,
    bool Verified = true,
    InferenceSupport SupportsPromptCacheOptions = InferenceSupport.Unsupported,
    long? ContextWindow = null,
    long? MaxOutputTokens = null,
    IReadOnlySet<LlmServiceTier>? ServiceTiers = null)
{
    /// <summary>
    /// True when any accepted level ranks above None, so a set holding only None counts as
    /// non-reasoning.
    /// </summary>
    public bool IsReasoning => ReasoningLevels.Any(level => level > LlmReasoningLevel.None);
    /// <summary>
    /// Sampling is allowed for unverified profiles, non-reasoning models, or reasoning models that
    /// also accept None.
    /// </summary>
    public bool AllowsSampling =>
        !Verified || !IsReasoning || ReasoningLevels.Contains(LlmReasoningLevel.None);
    public bool SamplingRequiresNoReasoning => Verified && IsReasoning;
}
