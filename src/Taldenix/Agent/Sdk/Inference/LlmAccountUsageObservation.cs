using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Provider- or CLI-reported usage/rate observation.</summary>
public sealed record LlmAccountUsageObservation
{
    /// <summary>Observation time.</summary>
    public required DateTimeOffset ObservedAt { get; init; }
    /// <summary>Source/provider identifier.</summary>
    public required string Source { get; init; }
    /// <summary>Expiry/reset time.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>Raw utilization in the source's unit.</summary>
    public decimal? RawUtilization { get; init; }
    /// <summary>Source-provided utilization unit.</summary>
    public string? UtilizationUnit { get; init; }
    /// <summary>Raw provider reset value.</summary>
    public string? RawReset { get; init; }
    /// <summary>Unit of the reset value.</summary>
    public string? ResetUnit { get; init; }
    /// <summary>Unknown fields.</summary>
    [JsonExtensionData] public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
