/*
 * Provides shared prompt-cache capability descriptions for providers, plus a guard that stops raw
 * provider options from replacing standard request fields.
 */
using System.Collections.Frozen;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class PromptCaching
{
    public static LlmPromptCacheCapabilities Automatic { get; } = new()
    {
        Automatic = InferenceSupport.Supported
    };

    public static LlmPromptCacheCapabilities Claude { get; } = new()
    {
        AcceptsHints = InferenceSupport.Supported,
        Retentions = FrozenSet.ToFrozenSet<LlmPromptCacheRetention>([
            LlmPromptCacheRetention.Default,
            LlmPromptCacheRetention.Extended
        ])
    };

    /// <summary>
    /// The with expression copies Claude's hint and retention support and adds automatic caching on
    /// top.
    /// </summary>
    public static LlmPromptCacheCapabilities OpenAi { get; } = Claude with
    {
        Automatic = InferenceSupport.Supported
    };

    internal static void RejectRawOption(
        LlmConnection connection,
        LlmChatRequest request,
        string name)
    {
        // Keys from both the connection and the request options are matched with ordinal,
        // case-sensitive comparison, and a match in either one throws.
        if (connection.ProviderOptions.Keys.Concat(request.ProviderOptions.Keys)
            .Contains(name, StringComparer.Ordinal))
            throw new InvalidOperationException(
                $"Provider option '{name}' cannot replace a standard request field.");
    }
}
