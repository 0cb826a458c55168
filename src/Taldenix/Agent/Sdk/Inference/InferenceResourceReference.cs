using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Opaque external reference to durable inference input-only state.</summary>
public sealed record InferenceResourceReference(string WorkspaceId, string Id)
{
    /// <summary>Dashboard workspace.</summary>
    [JsonRequired] public string WorkspaceId { get; init; } = WorkspaceId;
    /// <summary>Opaque durable identifier.</summary>
    [JsonRequired] public string Id { get; init; } = Id;
    /// <summary>Reference-level unknown data.</summary>
    [JsonExtensionData] public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
