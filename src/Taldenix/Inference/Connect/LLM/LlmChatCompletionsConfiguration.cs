using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Option snapshot for the chat completions API of a provider.
/// </summary>
///
/// <remarks>
/// <para>
/// All fields are nullable so that an unset option can be told apart
/// from an explicit value.
/// </para>
/// </remarks>
public sealed record LlmChatCompletionsConfiguration
{
    /// <summary>
    /// Override the output-limit JSON field name (<c>max_tokens</c>
    /// vs. <c>max_completion_tokens</c>).
    /// </summary>
    public LlmChatCompletionsOutputLimitField? OutputLimitField { get; init; }

    /// <summary>
    /// Whether the server accepts the <c>prompt_cache_key</c>
    /// parameter.
    /// </summary>
    public bool? UsePromptCacheKey { get; init; }
}
