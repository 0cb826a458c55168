using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

// Base type for tool outputs. Each concrete output maps to a `derived-types/tool-output/LLM-*-OUTPUT.json` schema.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmHostedSearchOutput), "search")]
[JsonDerivedType(typeof(LlmHostedCodeOutput), "code")]
[JsonDerivedType(typeof(LlmHostedDocumentSearchOutput), "document-search")]
[JsonDerivedType(typeof(LlmHostedMcpOutput), "mcp")]
[JsonDerivedType(typeof(LlmHostedImageOutput), "image")]
public abstract record LlmHostedToolOutput
{
    // Resources the output references.
    public IReadOnlyList<InferenceResourceDescriptor>? Resources { get; init; }

    // Provider- or model-specific fields the SDK does not interpret.
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// Holds an output whose "type" matches no registered derived type, keeping the raw JSON so it can
/// be written back unchanged.
/// </summary>
public sealed record LlmHostedToolOutputUnrecognized(string Type, JsonElement Content)
    : LlmHostedToolOutput, IUnrecognizedJson<LlmHostedToolOutputUnrecognized>
{
    public static LlmHostedToolOutputUnrecognized Create(string type, JsonElement content)
        => new(type, content);
}
