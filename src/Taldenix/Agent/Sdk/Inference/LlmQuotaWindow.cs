/*
 * Immutable record describing one quota window for an account, with optional usage figures as both
 * fractions and absolute amounts, a window length, a reset time, a state and an approximation
 * flag. Only Id is required.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record LlmQuotaWindow
{
    public LlmAccountUsageObservation? Observation { get; init; }
    public required string Id { get; init; }
    public string? DisplayName { get; init; }
    public string? MeterId { get; init; }
    /// <summary>
    /// Fractional and absolute figures are independent fields, and this record never derives one
    /// from the other.
    /// </summary>
    public double? UsedFraction { get; init; }
    public double? RemainingFraction { get; init; }
    public decimal? Limit { get; init; }
    public decimal? Used { get; init; }
    public decimal? Remaining { get; init; }
    public string? Unit { get; init; }
    public TimeSpan? WindowDuration { get; init; }
    public DateTimeOffset? ResetsAt { get; init; }
    public LlmQuotaState State { get; init; }
    public bool IsApproximate { get; init; }
    /// <summary>
    /// JSON properties that match no member are gathered here, so unknown provider fields are kept.
    /// </summary>
    [JsonExtensionData] public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
