using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>Represents the measured context occupancy of an agent's pinned model route.</summary>
public sealed record ContextUsageSnapshot(
    ModelRoute? Route,
    Guid? ExecutionContextId,
    long Generation,
    long? ContextRevision,
    long? UsedTokens,
    long? MaximumTokens,
    long? AvailableInputTokens,
    long? ReservedOutputTokens,
    LlmContextMeasurementSource Source,
    DateTimeOffset? ObservedAt,
    ContextReadingState State)
{
    /// <summary>Gets an explicit unavailable context snapshot.</summary>
    public static ContextUsageSnapshot Unavailable { get; } = new(
        null,
        null,
        0,
        null,
        null,
        null,
        null,
        null,
        LlmContextMeasurementSource.Unknown,
        null,
        ContextReadingState.Unavailable);

    /// <summary>Gets remaining tokens only when capacity and occupancy are known.</summary>
    public long? RemainingTokens
    {
        get
        {
            // A null, negative occupancy or non-positive capacity yields null, which also guards
            // the division in UsedPercent.
            if (UsedTokens is not >= 0 || MaximumTokens is not > 0)
            {
                return null;
            }

            // Caps at zero so occupancy above capacity reads as no room left rather than a
            // negative count, e.g. 130000 used of 128000 gives 0.
            return Math.Max(0, MaximumTokens.Value - UsedTokens.Value);
        }
    }

    /// <summary>Gets the used percentage only when capacity and occupancy are known.</summary>
    public double? UsedPercent
    {
        get
        {
            if (UsedTokens is not >= 0 || MaximumTokens is not > 0)
            {
                return null;
            }

            // Casts before multiplying so the ratio isn't integer-divided; 32000 of 128000 gives
            // 25.0, and overflow clamps to 100.
            return Math.Clamp((double)UsedTokens.Value * 100 / MaximumTokens.Value, 0, 100);
        }
    }
}
