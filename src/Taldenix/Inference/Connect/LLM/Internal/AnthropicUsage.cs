using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The usage object carried by Messages responses, and the same object as
/// message_delta chunk content. Fresh input is reported separately from the
/// two cache buckets; the universal total is their additive sum.
/// </summary>
internal static class AnthropicUsage
{
    /// <summary>
    /// The universal total: the absolute sum of the input buckets and the
    /// fresh output; null when the provider reports nothing.
    /// </summary>
    public static LlmUsage? Create(
        int? uncached,
        int? output,
        int? cached,
        int? written)
    {
        // Input total needs the uncached count; missing cache buckets count as zero. Example:
        // uncached 100, cached 900, written 50 gives 1050.
        int? total = uncached is not null
            ? checked(uncached.Value + (cached ?? 0))
            : null;
        total = total is not null
            ? checked(total.Value + (written ?? 0))
            : null;
        // Returns usage if any bucket was reported, even without a total; checked arithmetic
        // throws on int overflow instead of wrapping.
        if (total is not null || output is not null ||
            cached is not null || written is not null)
        {
            return new LlmUsage(
                total,
                output,
                total is not null && output is not null
                    ? checked(total.Value + output.Value)
                    : null)
                {
                    CachedInputTokens = cached,
                    CacheWriteInputTokens = written,
                };
        }
        // Null only when all four counts are absent.
        return null;
    }
}
