using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Media;

/// <summary>
/// Describes a closed media source. Exactly one concrete source kind is accepted.
/// External URLs and provider files are distinct from Taldenix-hosted resources.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(BinaryMediaSource), "binary")]
[JsonDerivedType(typeof(UrlMediaSource), "url")]
[JsonDerivedType(typeof(FileMediaSource), "file")]
[JsonDerivedType(typeof(ResourceMediaSource), "resource")]
public abstract record InferenceMediaSource;
