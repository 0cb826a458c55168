using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Metadata for durable input-only inference evidence.</summary>
public sealed record InferenceResourceDescriptor(InferenceResourceReference Reference, string SessionId, string FileName, string ContentType, long? Bytes)
{
    /// <summary>Opaque durable reference.</summary>
    [JsonRequired] public InferenceResourceReference Reference { get; init; } = Reference;
    /// <summary>Dashboard session.</summary>
    public string SessionId { get; init; } = SessionId;
    /// <summary>Stored file name.</summary>
    public string FileName { get; init; } = FileName;
    /// <summary>Content type.</summary>
    public string ContentType { get; init; } = ContentType;
    /// <summary>File length.</summary>
    public long? Bytes { get; init; } = Bytes;

    /// <inheritdoc />
    public override string ToString() => "InferenceResourceDescriptor { <resource metadata> }";

    /// <summary>Unknown data.</summary>
    [JsonExtensionData] public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
