/*
 * Abstract base for embedding inputs, serialized to JSON as either a text or a media variant.
 */
using System.Text.Json.Serialization;

using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Embedding;

/// <summary>
/// Serializing any subtype not registered below throws instead of writing it without a "type"
/// value.
/// </summary>
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(TextEmbeddingInput), "text")]
[JsonDerivedType(typeof(MediaEmbeddingInput), "media")]
public abstract record EmbeddingInput;
