namespace Taldenix.Inference.Common.Media;

using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Resources;

/// <summary>
/// Describes the four production byte-source constructors as a tagged union.
/// Stream, resource, trace, and lifecycle authority remain outside this family.
/// Defaults never prescribe an accumulation ceiling, media class, transport
/// policy, redirect policy, cache policy, host access, or model behavior.
/// </summary>
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(
    typeof(BinaryMediaSource),
    "binary")]
[JsonDerivedType(
    typeof(UrlMediaSource),
    "url")]
[JsonDerivedType(
    typeof(FileMediaSource),
    "file")]
[JsonDerivedType(
    typeof(ResourceMediaSource),
    "resource")]
public abstract record InferenceMediaSource
{
}
