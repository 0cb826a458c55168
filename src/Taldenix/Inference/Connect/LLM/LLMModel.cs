using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// A model declared by a provider, or a request-shaped declaration used to find one.
/// </summary>
public sealed record LlmModel(
    string Id,
    string DisplayName,
    string? OwnedBy = null,
    LlmProviderCapabilities? Capabilities = null)
{
    /// <summary>
    /// Null token limits mean the provider declared none; they do not mean zero or unlimited.
    /// </summary>
    public long? MaxContextTokens   { get; init; }
    public long? MaxOutputTokens    { get; init; }


    /// <summary>
    /// Availability holds its default until set. AvailabilityCheckedAt and AvailabilityReason stay
    /// null unless a check records them.
    /// </summary>
    public LlmModelAvailability Availability  { get; init; }
    public DateTimeOffset? AvailabilityCheckedAt { get; init; }
    public string? AvailabilityReason         { get; init; }

    /// <summary>
    /// The raw element the provider declared for this model.
    /// </summary>
    internal JsonElement? CatalogEntry        { get; init; }
}
