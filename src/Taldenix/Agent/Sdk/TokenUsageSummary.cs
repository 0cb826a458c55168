using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>Represents a truthful, coverage-aware token summary.</summary>
public sealed record TokenUsageSummary(
    long? InputTokens,
    long? OutputTokens,
    long? TotalTokens,
    long? KnownInputTokens,
    long? KnownOutputTokens,
    long? KnownTotalTokens,
    UsageCoverage Coverage,
    bool HasUnmeasuredHistory)
{
    /// <summary>Gets a complete zero-token summary.</summary>
    public static TokenUsageSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, UsageCoverage.Complete, false);

    /// <summary>Gets an explicitly unavailable token summary.</summary>
    public static TokenUsageSummary Unavailable { get; } = new(null, null, null, null, null, null, UsageCoverage.Unavailable, false);

    /// <summary>Gets optional cached-input token accounting.</summary>
    public long? CachedInputTokens { get; init; }

    /// <summary>Gets optional cache-write input token accounting.</summary>
    public long? CacheWriteInputTokens { get; init; }

    /// <summary>Gets optional reasoning-output token accounting.</summary>
    public long? ReasoningOutputTokens { get; init; }
}
