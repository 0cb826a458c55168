/*
 * Immutable record of one usage reading; its time and source are required, while its raw
 * utilization and reset values are optional.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAccountUsageObservation
{
    public required DateTimeOffset ObservedAt { get; init; }

    public required string Source { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public decimal? RawUtilization { get; init; }

    public string? UtilizationUnit { get; init; }

    /// <summary>
    /// Held as text rather than parsed; ResetUnit labels it.
    /// </summary>
    public string? RawReset { get; init; }

    public string? ResetUnit { get; init; }
}
