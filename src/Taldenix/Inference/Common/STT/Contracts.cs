/*
 * Declares the speech-to-text client and session interfaces, binds each to its JSON converter, and
 * supplies a strict converter for SpeechAudioEncoding. Encodings travel as plain JSON integers.
 * Reading and writing both reject any number that is not a defined enum member, so an unknown
 * value fails serialization instead of passing through silently.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common.STT;

/// <summary>
/// A concrete speech-to-text implementation that owns provider resources.
/// </summary>
[JsonConverter(typeof(SpeechTranscriptionClientJsonConverter))]
public partial interface ISpeechTranscriptionClient : IRuntimeResource;

/// <summary>
/// A concrete realtime speech-to-text session.
/// </summary>
[JsonConverter(typeof(SpeechTranscriptionSessionJsonConverter))]
public partial interface ISpeechTranscriptionSession : IRuntimeResource, IAsyncDisposable;

internal sealed class SpeechAudioEncodingJsonConverter : JsonConverter<SpeechAudioEncoding>
{
    public override SpeechAudioEncoding Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Strings, fractional numbers and integers outside Int32 range all land here. For example,
        // a JSON string "2" is rejected even if 2 is a defined encoding.
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out var raw))
        {
            throw new JsonException("A defined numeric speech encoding is required.");
        }

        // A cast from int accepts any integer, so the IsDefined check that follows is what limits
        // input to declared members.
        var value = (SpeechAudioEncoding)raw;
        return Enum.IsDefined(value)
            ? value
            : throw new JsonException("Unknown speech encoding.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        SpeechAudioEncoding value,
        JsonSerializerOptions options)
    {
        // Writing repeats the check, so a value produced by an unchecked cast in code cannot reach
        // JSON either.
        if (!Enum.IsDefined(value))
        {
            throw new JsonException("Unknown speech encoding.");
        }

        writer.WriteNumberValue((int)value);
    }
}

internal sealed class SpeechTranscriptionClientJsonConverter
    : RuntimeResourceJsonConverter<ISpeechTranscriptionClient>;

internal sealed class SpeechTranscriptionSessionJsonConverter
    : RuntimeResourceJsonConverter<ISpeechTranscriptionSession>;
