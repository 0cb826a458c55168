/*
 * Resolves an OpenAI model id to an OpenAiModelProfile that lists its accepted reasoning levels,
 * context window, output token cap, prompt-cache support and service tiers. Get walks the ordered
 * Rows table with a case-insensitive prefix test and returns the first matching profile, or the
 * shared Unverified profile when the id is blank or nothing matches. The profiles are built once
 * and shared, so every call with the same id returns the same instance.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

/// <summary>
/// Holds no per-call state: every field is a static readonly table, initialised once when the type
/// is first used, and Get only reads them.
/// </summary>
internal static class OpenAiModelProfiles
{
    /// <summary>
    /// Holds all six levels, None included, so rows built on it count as reasoning profiles that
    /// still allow sampling, because AllowsSampling sees None in the set. Every row that passes
    /// Every shares this single set instance.
    /// </summary>
    private static readonly IReadOnlySet<LlmReasoningLevel> Every = new[]
    {
        LlmReasoningLevel.None, LlmReasoningLevel.Minimal, LlmReasoningLevel.Low,
        LlmReasoningLevel.Medium, LlmReasoningLevel.High, LlmReasoningLevel.Maximum,
    }.ToHashSet();
    /// <summary>
    /// Fallback for unknown ids: a middle range of levels with no context or output limits, no
    /// prompt-cache support and no service tiers.
    /// </summary>
    internal static readonly OpenAiModelProfile Unverified = new(
        new[] { LlmReasoningLevel.None, LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High }.ToHashSet(),
        Verified: false);
    /// <summary>
    /// Rows that pass no ServiceTiers argument, such as the codex and chat rows, keep ServiceTiers
    /// null instead of getting an empty set. Callers therefore see a difference between no tier
    /// data and a tier set.
    /// </summary>
    private static readonly IReadOnlySet<LlmServiceTier> AllTiers = new HashSet<LlmServiceTier>
    {
        LlmServiceTier.Standard, LlmServiceTier.Economy, LlmServiceTier.Fast,
    };
    /// <summary>
    /// Tier set for rows that exclude Flex; the pro rows use it.
    /// </summary>
    private static readonly IReadOnlySet<LlmServiceTier> NoEconomy = new HashSet<LlmServiceTier>
    {
        LlmServiceTier.Standard, LlmServiceTier.Fast,
    };
    /// <summary>
    /// First matching prefix wins, so longer names must come before their shorter prefixes:
    /// "gpt-5.4-mini" must precede "gpt-5.4", and "gpt-5-chat" must precede "gpt-5", or the shorter
    /// row would capture them.
    /// </summary>
    private static readonly (string Prefix, OpenAiModelProfile Profile)[] Rows =
    {
        ("gpt-5.5", new(Every, ContextWindow: 1_048_576, MaxOutputTokens: 64_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5.4-mini", new(Every, ContextWindow: 1_048_576, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5.4-nano", new(Every, ContextWindow: 1_048_576, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5.4-pro", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Medium, LlmReasoningLevel.High, LlmReasoningLevel.Maximum }, ContextWindow: 1_048_576, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: NoEconomy)),
        ("gpt-5.4", new(Every, ContextWindow: 1_048_576, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5.2-pro", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Medium, LlmReasoningLevel.High, LlmReasoningLevel.Maximum }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: NoEconomy)),
        ("gpt-5.2", new(Every, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5.1-codex-mini", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High, LlmReasoningLevel.Maximum }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported)),
        ("gpt-5.1-codex-max", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Medium, LlmReasoningLevel.High, LlmReasoningLevel.Maximum }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported)),
        ("gpt-5.1-codex", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High, LlmReasoningLevel.Maximum }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported)),
        ("gpt-5.1-chat", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.None, LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High }, ContextWindow: 128_000, MaxOutputTokens: 16_000, SupportsPromptCacheOptions: InferenceSupport.Supported)),
        ("gpt-5.1", new(Every, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5-nano", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Minimal, LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5-mini", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Minimal, LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
        ("gpt-5-pro", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.High }, ContextWindow: 400_000, MaxOutputTokens: 272_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: NoEconomy)),
        ("gpt-5-codex", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported)),
        ("gpt-5-chat", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Medium }, ContextWindow: 128_000, MaxOutputTokens: 16_000, SupportsPromptCacheOptions: InferenceSupport.Supported)),
        ("gpt-5", new(new HashSet<LlmReasoningLevel> { LlmReasoningLevel.Minimal, LlmReasoningLevel.Low, LlmReasoningLevel.Medium, LlmReasoningLevel.High }, ContextWindow: 400_000, MaxOutputTokens: 128_000, SupportsPromptCacheOptions: InferenceSupport.Supported, ServiceTiers: AllTiers)),
    };

    /// <summary>
    /// Worked case: "gpt-5-chat-latest" fails each "gpt-5.x" row, then "gpt-5-nano", "gpt-5-mini",
    /// "gpt-5-pro" and "gpt-5-codex", and matches "gpt-5-chat". That row allows only Medium, so
    /// with Verified true AllowsSampling is false and SamplingRequiresNoReasoning is true.
    /// </summary>
    public static OpenAiModelProfile Get(string modelId)
    {
        // Null, empty or whitespace ids skip the table and get the unverified fallback.
        if (!string.IsNullOrWhiteSpace(modelId))
        {
            // The scan is linear over the 18 rows, and table order decides the result. An id that
            // begins with "gpt-5" but has no row of its own, such as "gpt-5.3", falls through to
            // the final "gpt-5" row instead of Unverified. It then gets a verified profile with a
            // 400_000 context window and AllTiers.
            foreach (var (prefix, profile) in Rows)
            {
                // Case-insensitive prefix match, so "GPT-5.2-2025x" resolves to the "gpt-5.2" row;
                // note "gpt-5.10" would also match "gpt-5.1".
                if (modelId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return profile;
            }
        }
        // Unknown models get a cautious profile marked unverified, so AllowsSampling stays true
        // and no tiers, limits or cache options are assumed.
        return Unverified;
    }
}
