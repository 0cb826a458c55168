/*
 * Tool choice settings: a mode that defaults to Auto, an optional tool name, and unmatched JSON
 * properties kept as extension data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmToolChoice
{
    public LlmToolChoiceMode Mode { get; init; } = LlmToolChoiceMode.Auto;
    public string? Name { get; init; }

    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
