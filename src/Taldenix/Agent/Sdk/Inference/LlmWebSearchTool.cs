/*
 * Configures a hosted web-search tool with allowed and excluded domain lists, image options and an
 * optional location hint that carries its own extension data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmWebSearchTool(
    IReadOnlyList<string>? AllowedDomains = null,
    IReadOnlyList<string>? ExcludedDomains = null,
    bool IncludeImageUnderstanding = false,
    bool IncludeImageSearch = false) : LlmHostedTool
{
    /// <summary>
    /// Each property shares its name with a positional parameter, so it replaces the generated one
    /// while the constructor argument still sets its starting value.
    /// </summary>
    public bool IncludeImageUnderstanding { get; init; } = IncludeImageUnderstanding;

    public bool IncludeImageSearch { get; init; } = IncludeImageSearch;

    public IReadOnlyList<string>? AllowedDomains { get; init; } = AllowedDomains;

    public IReadOnlyList<string>? ExcludedDomains { get; init; } = ExcludedDomains;

    public LlmWebSearchLocation? Location { get; init; }
}

public sealed record LlmWebSearchLocation(
    string? Country = null,
    string? City = null,
    string? Region = null,
    string? Timezone = null)
{
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
