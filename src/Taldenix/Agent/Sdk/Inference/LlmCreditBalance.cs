using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Describes remaining credits or a valid zero-credit balance associated with one credits-capable account-usage observation.
/// </summary>
public sealed record LlmCreditBalance
{
    /// <summary>
    /// Sets Unit only as the starting value; an init or JSON value replaces it, and that includes
    /// an explicit null.
    /// </summary>
    public LlmCreditBalance()
    {
        Unit = "credits";
    }

    /// <summary>
    /// Gets the first-party record that owns this balance.
    /// </summary>
    public LlmAccountUsageObservation? Observation { get; init; }

    /// <summary>
    /// Required with no default, so every balance must be given an identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Gets an optional provider-supplied plan or balance name.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Gets the normalized credit-unit remainder. Zero is a valid balance. Null means the provider supplied no finite numeric balance.
    /// </summary>
    public decimal? Remaining { get; init; }

    /// <summary>
    /// Gets the normalized credit unit. Its default is <c>"credits"</c>.
    /// </summary>
    public string? Unit { get; init; }

    /// <summary>
    /// Gets the provider-supplied credit-availability indication: true indicates available credits and false indicates insufficient credits.
    /// </summary>
    public bool? HasCredits { get; init; }

    /// <summary>
    /// Gets the provider-supplied unlimited indication, when supplied.
    /// </summary>
    public bool? IsUnlimited { get; init; }

    /// <summary>
    /// Gets the normalized expiration timestamp, or null when no expiration was supplied.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Gets a value indicating whether <see cref="Remaining"/> is provider-approximate rather than exact.
    /// </summary>
    public bool IsApproximate { get; init; }

    /// <summary>
    /// Gets unknown future credit properties without attempting to interpret them.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
