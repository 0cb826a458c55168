/*
 * Supplies System.Text.Json converters for realtime types. The enum converter stores members as
 * plain Int32 numbers and refuses undefined values in both directions. The provider-options
 * converter lets only JSON null through. The nullable audio converter maps null itself and hands
 * present bytes to the byte converter passed to its constructor. The session converter only binds
 * the resource-envelope converter to IRealtimeVoiceSession.
 */
namespace Taldenix.Inference.Common.Realtime;

using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;
using Taldenix.Inference.Common.Resources;

/// <summary>
/// Round-trips every defined numeric enumeration member.
/// </summary>
internal sealed class RealtimeEnumJsonConverter<T> : JsonConverter<T>
    where T : struct, System.Enum
{
    public override T Read(
        ref Utf8JsonReader reader,
        System.Type typeToConvert,
        JsonSerializerOptions options)
    {
        // String tokens, fractions and numbers outside Int32 range all fail here, so "1" or 1.5
        // throws a JsonException.
        if (
            reader.TokenType != JsonTokenType.Number
            || !reader.TryGetInt32(
                out var value))
        {
            throw new JsonException(
                "A defined realtime enum number is required.");
        }

        // Enum.ToObject accepts any integer, so 99 yields an enum value with no named member; the
        // IsDefined check below is what rejects it.
        var enumeration = (T)System.Enum.ToObject(
            typeof(T),
            value);
        if (!System.Enum.IsDefined(
            enumeration))
        {
            throw new JsonException(
                "The realtime enum value is undefined.");
        }

        return enumeration;
    }

    public override void Write(
        Utf8JsonWriter writer,
        T value,
        JsonSerializerOptions options)
    {
        // Checking on write as well keeps the output readable by Read, which would reject the same
        // undefined number.
        if (!System.Enum.IsDefined(
            value))
        {
            throw new JsonException(
                "The realtime enum value is undefined.");
        }

        // Written as Int32 to match TryGetInt32 in Read, so a defined member round-trips to the
        // same number.
        writer.WriteNumberValue(
            System.Convert.ToInt32(
                value,
                System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// Preserves the empty sentinel and rejects concrete provider options at the
/// abstract Common boundary.
/// </summary>
internal sealed class RealtimeProviderOptionsJsonConverter
    : JsonConverter<RealtimeProviderOptions?>
{
    /// <summary>
    /// With HandleNull true the serializer passes JSON null into Read and null values into Write
    /// instead of handling them itself.
    /// </summary>
    public override bool HandleNull
    {
        get
        {
            return true;
        }
    }

    public override RealtimeProviderOptions? Read(
        ref Utf8JsonReader reader,
        System.Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Any non-null token, even an empty object, throws NotSupportedException rather than
        // JsonException.
        if (reader.TokenType != JsonTokenType.Null)
        {
            throw new NotSupportedException(
                "Common does not admit concrete realtime provider options.");
        }

        return null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        RealtimeProviderOptions? value,
        JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        throw new NotSupportedException(
            "Common does not admit concrete realtime provider options.");
    }
}

/// <summary>
/// Persists a live realtime session only within the compatible resource envelope.
/// </summary>
internal sealed class RealtimeSessionJsonConverter
    : RuntimeResourceJsonConverter<IRealtimeVoiceSession>;

/// <summary>
/// Preserves empty null while delegating present memory to the configured byte
/// converter.
/// </summary>
internal sealed class RealtimeNullableAudioJsonConverter
    : JsonConverter<ReadOnlyMemory<byte>?>
{
    private readonly JsonConverter<ReadOnlyMemory<byte>> bytesConverter;

    public RealtimeNullableAudioJsonConverter(
        JsonConverter<ReadOnlyMemory<byte>> bytes)
    {
        this.bytesConverter = bytes;
    }

    /// <summary>
    /// Lets a null token reach Read so it becomes a null nullable without calling the byte
    /// converter.
    /// </summary>
    public override bool HandleNull
    {
        get
        {
            return true;
        }
    }

    public override ReadOnlyMemory<byte>? Read(
        ref Utf8JsonReader reader,
        System.Type typeToConvert,
        JsonSerializerOptions options)
    {
        return reader.TokenType == JsonTokenType.Null
            ? (ReadOnlyMemory<byte>?)null
            : this.bytesConverter.Read(
                ref reader,
                typeof(ReadOnlyMemory<byte>),
                options);
    }

    public override void Write(
        Utf8JsonWriter writer,
        ReadOnlyMemory<byte>? value,
        JsonSerializerOptions options)
    {
        // Only a present value reaches the byte converter; an empty but present memory is still
        // delegated, not written as null.
        if (value is not null)
        {
            var audio = value.GetValueOrDefault();
            this.bytesConverter.Write(
                writer,
                audio,
                options);
            return;
        }

        writer.WriteNullValue();
    }
}
