using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common.Media;

/// <summary>Inline media bytes.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BinaryMediaSource(string ContentType, [property: JsonRequired] ReadOnlyMemory<byte> Data, string? FileName = null) : InferenceMediaSource;

/// <summary>External URL reference. Fetching is adapter/service policy, not implicit here.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UrlMediaSource([property: JsonRequired] Uri Url) : InferenceMediaSource;

/// <summary>Provider-owned upload identifier. It is never a Taldenix resource reference.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProviderFileReference([property: JsonRequired] string FileId);

/// <summary>Reference to a provider-owned upload.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FileMediaSource([property: JsonRequired] ProviderFileReference File) : InferenceMediaSource;

/// <summary>Reference to Taldenix-hosted inference media.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ResourceMediaSource([property: JsonRequired] InferenceResourceReference Resource) : InferenceMediaSource;
