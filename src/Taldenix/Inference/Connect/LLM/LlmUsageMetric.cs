/*
 * Immutable record of one usage measurement: required Id, value and unit, plus an optional period
 * as start date and duration.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmUsageMetric
{
    public required string Id { get; init; }

    public string? DisplayName { get; init; }

    public required decimal Value { get; init; }

    public required string Unit { get; init; }

    public DateOnly? PeriodStart { get; init; }

    public TimeSpan? PeriodDuration { get; init; }

    public bool IsApproximate { get; init; }
}
