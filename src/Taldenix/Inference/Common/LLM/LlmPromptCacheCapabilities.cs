using System.Collections.Frozen;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// Prompt-cache support for a client or selected model.
/// </summary>
public sealed record LlmPromptCacheCapabilities
{
    /// <summary>
    /// Provider/model applies safe automatic prompt caching when possible.
    /// </summary>
    public InferenceSupport Automatic { get; init; } = InferenceSupport.Unknown;

    /// <summary>
    /// Provider/model accepts cache hints for logging and native metadata where supported.
    /// </summary>
    public InferenceSupport AcceptsHints { get; init; } = InferenceSupport.Unknown;

    /// <summary>
    /// Retention hints supported by this client/model.
    /// </summary>
    public IReadOnlySet<LlmPromptCacheRetention> Retentions { get; init; } = FrozenSet<LlmPromptCacheRetention>.Empty;
}
