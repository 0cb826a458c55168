/*
 * Declares the video inference client interface with its converter, and a provider-options base
 * record that cannot cross JSON. The options converter reads and writes only null and throws
 * NotSupportedException for any concrete instance, so serialized Common data can never carry
 * provider-specific knobs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common.Video;

/// <summary>
/// A concrete, uninterpreted client for one video operation.
/// </summary>
[JsonConverter(typeof(VideoInferenceJsonConverter))]
public partial interface IVideoInference : IRuntimeResource
{
}

internal sealed class VideoInferenceJsonConverter : RuntimeResourceJsonConverter<IVideoInference>;

/// <summary>
/// Provider-specific knobs that cannot traverse serialized Common.
/// </summary>
[JsonConverter(typeof(VideoProviderOptionsJsonConverter))]
public abstract record VideoProviderOptions;

internal sealed class VideoProviderOptionsJsonConverter : JsonConverter<VideoProviderOptions?>
{
    /// <summary>
    /// With HandleNull true, the serializer routes null tokens and null values through this
    /// converter, so Read and Write decide for themselves how null is handled.
    /// </summary>
    public override bool HandleNull => true;

    public override VideoProviderOptions? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null
            ? null
            : throw new NotSupportedException("Common does not admit concrete video provider options.");

    public override void Write(
        Utf8JsonWriter writer,
        VideoProviderOptions? value,
        JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Any non-null instance is refused whatever its derived type.
        throw new NotSupportedException("Common does not admit concrete video provider options.");
    }
}
