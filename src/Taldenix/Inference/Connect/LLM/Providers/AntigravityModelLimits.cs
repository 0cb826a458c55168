/*
 * Maps model ids of the fixed Antigravity catalogue to their context and output token limits.
 */
using System.Collections.Frozen;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Determinable context and output limits for the fixed Antigravity catalogue.
/// </summary>
internal static class AntigravityModelLimits
{
    /// <summary>
    /// Unknown ids still yield a model named after the id, with no limits set; the lookup is
    /// ordinal, so case must match. Example: gpt-oss-120b-medium gets a 131,072-token context and
    /// no output limit.
    /// </summary>
    public static LlmModel Get(string modelId)
    {
        ArgumentNullException.ThrowIfNull(modelId);

        return Models.TryGetValue(modelId, out var limits) ? new(modelId, modelId)
        {
            MaxContextTokens = limits.MaxContextTokens,
            MaxOutputTokens = limits.MaxOutputTokens
        } : new(modelId, modelId);
    }

    /// <summary>
    /// Frozen after construction for read-only lookups.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<string, (long MaxContextTokens, long? MaxOutputTokens)> Models = new Dictionary<string, (long MaxContextTokens, long? MaxOutputTokens)>(StringComparer.Ordinal)
    {
        ["gemini-3.8-flash-high"] = (1_048_576, 65_536),
        ["gemini-3.8-flash-medium"] = (1_048_576, 65_536),
        ["gemini-3.8-flash-low"] = (1_048_576, 65_536),
        ["claude-sonnet-4-6"] = (1_000_000, 128_000),
        ["claude-opus-4-6-thinking"] = (1_000_000, 128_000),
        ["gpt-oss-120b-medium"] = (131_072, null)
    }.ToFrozenDictionary(StringComparer.Ordinal);
}
