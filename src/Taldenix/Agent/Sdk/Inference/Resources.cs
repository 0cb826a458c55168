/*
 * Wire records for a provider file identifier and a media source pointing at an inference
 * resource; unknown file-reference properties are kept.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record ProviderFileReference(
    [property: JsonRequired] string FileId
)
{
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}

public sealed record ResourceMediaSource(
    [property: JsonRequired] InferenceResourceReference Resource
) : InferenceMediaSource;
