using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Provider returned account quota/credit/usage state distinct from token usage.
/// </summary>
public sealed record LlmAccountUsageSnapshot
{
    /// <summary>
    /// Gets when the provider response was observed.
    /// </summary>
    public required DateTimeOffset RetrievedAt
    {
        // Required, so an object initializer that omits it does not compile; JSON deserialization
        // also fails when this member is absent.
        get;
        init;
    }

    /// <summary>
    /// Gets the provider account plan.
    /// </summary>
    public string? Plan
    {
        get;
        init;
    }

    /// <summary>
    /// Gets a human-readable summary.
    /// </summary>
    public string? Summary
    {
        get;
        init;
    }

    /// <summary>
    /// Gets normalized quota windows.
    /// </summary>
    public IReadOnlyList<LlmQuotaWindow> Quotas
    {
        // Defaults to an empty array, so a snapshot built without quotas reads as an empty list
        // rather than null; an explicit null can still be assigned.
        get;
        init;
    } = Array.Empty<LlmQuotaWindow>();

    /// <summary>
    /// Gets normalized credit balances.
    /// </summary>
    public IReadOnlyList<LlmCreditBalance> Credits
    {
        get;
        init;
    } = Array.Empty<LlmCreditBalance>();

    /// <summary>
    /// Gets normalized account usage metrics.
    /// </summary>
    public IReadOnlyList<LlmUsageMetric> Metrics
    {
        get;
        init;
    } = Array.Empty<LlmUsageMetric>();

    /// <summary>
    /// Gets provider-specific extension data.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData
    {
        // Unknown JSON members land here on read and are written back as top-level members, so
        // provider fields survive a round trip.
        get;
        init;
    }
}
