/*
 * Immutable record of one quota window identified by Id, giving usage as fractions and as absolute
 * amounts, plus window length, reset time and state.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmQuotaWindow
{
    public LlmAccountUsageObservation? Observation { get; init; }

    public required string Id { get; init; }

    public string? DisplayName { get; init; }

    public string? MeterId { get; init; }

    /// <summary>
    /// Fractions and absolute amounts are independent fields; nothing here keeps them consistent.
    /// </summary>
    public double? UsedFraction { get; init; }

    public double? RemainingFraction { get; init; }

    public decimal? Limit { get; init; }

    public decimal? Used { get; init; }

    public decimal? Remaining { get; init; }

    public string? Unit { get; init; }

    public TimeSpan? WindowDuration { get; init; }

    public DateTimeOffset? ResetsAt { get; init; }

    /// <summary>
    /// Not nullable, so it takes the enum's zero value when omitted.
    /// </summary>
    public LlmQuotaState State { get; init; }

    public bool IsApproximate { get; init; }
}
