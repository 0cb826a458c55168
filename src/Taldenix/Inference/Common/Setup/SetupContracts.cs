using System;

namespace Taldenix.Inference.Common.Setup;

/// <summary>
/// Carries caller-supplied configuration explicitly so saved settings cannot replace the requested change.
/// </summary>
public sealed record SetupConfigurationIdentity(
    SetupChangeIntent Intent,
    string Id,
    string? ExpectedVersion)
{
    /// <summary>Validates that the requested change has an unambiguous concurrency meaning.</summary>
    public void Validate()
    {
        // A null Id throws ArgumentNullException; an empty or whitespace Id throws
        // ArgumentException. Both happen before the intent checks.
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        // Create must carry no expected version because the record is expected to be absent, and
        // Edit must carry a non-blank saved version so the change can be checked against what is
        // stored. An undefined enum value, such as a cast integer, is rejected as well. Any other
        // defined intent passes whatever ExpectedVersion holds.
        if (!Enum.IsDefined(Intent) || Intent == SetupChangeIntent.Create && ExpectedVersion is not null || Intent == SetupChangeIntent.Edit && string.IsNullOrWhiteSpace(ExpectedVersion))
        {
            // Intent and version failures share this one message, so an undefined intent is
            // reported with the same text.
            throw new ArgumentException("Create requires absence; edit requires the saved version.");
        }
    }
}

/// <summary>
/// Retains whether a status layer is meaningful for a provider rather than collapsing it into a boolean.
/// </summary>
public sealed record SetupObservation(
    bool IsApplicable,
    bool? Value = null,
    DateTimeOffset? ObservedAt = null,
    bool IsStale = false,
    string? Reason = null)
{
    /// <summary>A layer whose state has not yet been observed.</summary>
    public static SetupObservation Unknown { get; } = new(IsApplicable: true);

    /// <summary>A layer that does not apply to the current provider.</summary>
    public static SetupObservation NotApplicable { get; } = new(IsApplicable: false);

    /// <summary>Creates an applicable, freshly observed value.</summary>
    public static SetupObservation Known(bool value, string? reason = null) =>
        new(IsApplicable: true, Value: value, ObservedAt: DateTimeOffset.UtcNow, Reason: reason);
}

/// <summary>
/// Derives each lifecycle state from an independent layer instead of accepting a free-form status string.
/// </summary>
public sealed record SetupStatus
{
    /// <summary>The desired user configuration, before representation or readiness checks.</summary>
    public SetupObservation Configured { get; init; } = SetupObservation.Unknown;

    /// <summary>Authentication satisfied by the provider; not applicable by default.</summary>
    public SetupObservation Authenticated { get; init; } = SetupObservation.NotApplicable;

    /// <summary>Durable artifacts installed on disk.</summary>
    public SetupObservation Installed { get; init; } = SetupObservation.NotApplicable;

    /// <summary>Digest, format, or other installation verification result.</summary>
    public SetupObservation Verified { get; init; } = SetupObservation.Unknown;

    /// <summary>Whether the artifacts are loaded into the inference engine.</summary>
    public SetupObservation Loaded { get; init; } = SetupObservation.NotApplicable;

    /// <summary>Whether the selected role is available for use by the application.</summary>
    public SetupObservation Ready { get; init; } = SetupObservation.Unknown;
}

/// <summary>
/// Advertises a concrete operation the host's security model may authorize.
/// </summary>
public sealed record SetupActionDescriptor(
    string Id,
    string DisplayName,
    SetupActionPurpose Purpose,
    SetupSideEffect SideEffects,
    bool IsEnabled = true,
    string? UnavailableReason = null);

/// <summary>
/// Shape of asynchronous, resumable setup progress handed back to the invoking caller.
/// </summary>
public sealed record SetupProgress(
    string Stage,
    string? Message = null,
    long? Completed = null,
    long? Total = null);

/// <summary>
/// Structured request for UI or operator input during a setup transaction.
/// </summary>
public abstract record SetupInteraction;
