namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// Generic application guidance for prompt/prefix caching.
/// <para>
/// Providers apply this only when their selected model/path supports the requested behavior.
/// Explicit boundary support is provided by <see cref="IInferenceBuilder{TBuilder}.SupportsPromptCacheBoundaries"/>;
/// providers with automatic prefix caching can still use these hints for logs and request metadata.
/// </para>
/// </summary>
public sealed record LlmPromptCacheHint
{
    /// <summary>
    /// An empty hint means conversation scope with default retention. Records with the same defaults
    /// compare equal.
    /// </summary>
    public LlmPromptCacheScope Scope { get; init; } = LlmPromptCacheScope.Conversation;
    public LlmPromptCacheRetention Retention { get; init; } = LlmPromptCacheRetention.Default;
}
