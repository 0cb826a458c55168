/*
 * Describes usage for one model call: token counts, cached and reasoning tokens, provider-reported
 * cost and hosted-tool activity. It also defines free-form metrics with a unit and an optional
 * period. Every count is nullable, so an unset value stays distinct from zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmUsage(
    int? InputTokens,
    int? OutputTokens,
    int? TotalTokens)
{
    public int? CachedInputTokens { get; init; }

    public int? CacheWriteInputTokens { get; init; }

    public int? ReasoningOutputTokens { get; init; }

    public decimal? ProviderReportedCostUsd { get; init; }

    public IReadOnlyDictionary<LlmHostedToolKind, int>? HostedToolCalls { get; init; }

    public int? HostedToolCallCount { get; init; }

    public int? HostedSourcesUsed { get; init; }

    /// <summary>
    /// Marked as the extension-data bag, so JSON properties that match no member are kept here as
    /// raw elements.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record LlmUsageMetric
{
    public LlmUsageMetric()
    {
    }

    /// <summary>
    /// Id, Value and Unit are required, so every initializer must set all three.
    /// </summary>
    public required string Id { get; init; }

    public string? DisplayName { get; init; }

    public required decimal Value { get; init; }

    public required string Unit { get; init; }

    public DateOnly? PeriodStart { get; init; }

    public TimeSpan? PeriodDuration { get; init; }

    public bool IsApproximate { get; init; }

    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
