/*
 * Result of a tool: ordered output parts, optional structured JSON, an error flag and extra JSON
 * properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmToolOutput
{
    /// <summary>
    /// A custom converter reads and writes the parts list.
    /// </summary>
    [JsonConverter(typeof(OpenToolOutputPartsConverter))]
    public IReadOnlyList<LlmToolOutputPart> Parts { get; init; } = Array.Empty<LlmToolOutputPart>();
    public JsonElement? StructuredContent { get; init; }
    public bool IsError { get; init; }

    /// <summary>
    /// Builds a single text part. StructuredContent stays null, and IsError is false unless the
    /// caller sets it.
    /// </summary>
    public static LlmToolOutput FromText(string text, bool isError = false)
        => new()
        {
            Parts = [new LlmToolOutputText(text)],
            IsError = isError
        };

    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
