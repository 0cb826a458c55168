/*
 * Immutable record of one credit balance identified by Id, optionally carrying an
 * LlmAccountUsageObservation.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmCreditBalance
{
    public LlmAccountUsageObservation? Observation { get; init; }

    public required string Id { get; init; }

    public string? DisplayName { get; init; }

    public decimal? Remaining { get; init; }

    /// <summary>
    /// Defaults to "credits" when not set; an explicit null in the initializer overrides it.
    /// </summary>
    public string? Unit { get; init; } = "credits";

    /// <summary>
    /// Nullable, so null is distinct from false.
    /// </summary>
    public bool? HasCredits { get; init; }

    public bool? IsUnlimited { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public bool IsApproximate { get; init; }
}
