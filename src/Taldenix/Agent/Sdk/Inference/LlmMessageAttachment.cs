using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Attachment rendered inline inside a <see cref="LlmTextContent"/> block.
/// This union has <c>"binary"</c>, <c>"file"</c> and
/// <c>"workspace-resource"</c> arms and reserves an open-enum default arm.
/// </summary>
/// <remarks>
/// Discriminator is the wire <c>type</c> field. Unknown values deserialize
/// into <see cref="LlmMessageAttachmentUnrecognized"/> preserving the verbatim
/// <c>type</c> + payload so the engine can surface the round-trip without
/// first updating SDK constants.
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmAttachment),         "binary")]
[JsonDerivedType(typeof(LlmFileReference),      "file")]
[JsonDerivedType(typeof(LlmResourceAttachment), "workspace-resource")]
public abstract record LlmMessageAttachment
{
    /// <summary>
    /// Members of the JSON object that no property of the concrete derived record maps are
    /// collected here and written back on serialization. This keeps fields added by newer engines
    /// intact across a round trip. It is null when the object carried no extra members.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
