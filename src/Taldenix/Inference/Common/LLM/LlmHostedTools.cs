/*
 * Guards JSON conversion of hosted-tool enums and binary image data so that only declared values
 * pass in either direction. A shared generic base reads and writes enums as Int32 numbers and
 * throws JsonException on anything undeclared, and sealed subclasses bind it to each enum. The
 * tool-kind converter also handles dictionary keys by delegating to the built-in name-based enum
 * converter and re-checking its result. The image data converter wraps another byte converter and
 * turns a JSON null into an error instead of empty data.
 */
namespace Taldenix.Inference.Common.LLM;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

internal abstract class HostedEnumJsonConverter<T>
    : JsonConverter<T> where T : struct, Enum
{
    public override T Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // String names and numbers that do not fit Int32, including fractional ones, fail here, so
        // only a plain integer token reaches the conversion below.
        if (reader.TokenType != JsonTokenType.Number
            || !reader.TryGetInt32(out var value))
        {
            throw new JsonException(
                "The hosted enum requires a defined numeric value.");
        }

        var result = (T)Enum.ToObject(typeof(T), value);

        // Enum.ToObject accepts any integer, so this check is what rejects, for example, 7 when no
        // member has that value; combined flag values are rejected too unless a member declares
        // them.
        if (!Enum.IsDefined(result))
        {
            throw new JsonException(
                "The hosted enum value is undefined.");
        }

        return result;
    }

    public override void Write(
        Utf8JsonWriter writer,
        T value,
        JsonSerializerOptions options)
    {
        if (!Enum.IsDefined(value))
        {
            throw new JsonException(
                "The hosted enum value is undefined.");
        }

        writer.WriteNumberValue(Convert.ToInt32(
            value,
            System.Globalization.CultureInfo.InvariantCulture));
    }
}

internal sealed class HostedToolPhaseJsonConverter
    : HostedEnumJsonConverter<LlmHostedToolPhase>;

internal sealed class ImageGenerationActionJsonConverter
    : HostedEnumJsonConverter<
        LlmImageGenerationAction>;

internal sealed class HostedToolKindJsonConverter
    : HostedEnumJsonConverter<LlmHostedToolKind>
{
    /// <summary>
    /// Built-in converter made from fresh default options and used only for the name-based key
    /// form, while value tokens still go through the numeric base methods.
    /// </summary>
    private readonly JsonConverter<
        LlmHostedToolKind> propertyNames =
        JsonMetadataServices.GetEnumConverter<
            LlmHostedToolKind>(
                new JsonSerializerOptions());

    public override LlmHostedToolKind ReadAsPropertyName(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var result =
            this.propertyNames.ReadAsPropertyName(
                ref reader,
                typeToConvert,
                options);

        if (!Enum.IsDefined(result))
        {
            throw new JsonException(
                "The hosted enum value is undefined.");
        }

        return result;
    }

    public override void WriteAsPropertyName(
        Utf8JsonWriter writer,
        LlmHostedToolKind value,
        JsonSerializerOptions options)
    {
        if (!Enum.IsDefined(value))
        {
            throw new JsonException(
                "The hosted enum value is undefined.");
        }

        this.propertyNames.WriteAsPropertyName(
            writer,
            value,
            options);
    }
}

internal sealed class HostedImageDataJsonConverter
    : JsonConverter<ReadOnlyMemory<byte>>
{
    private readonly JsonConverter<
        ReadOnlyMemory<byte>> dataConverter;

    public HostedImageDataJsonConverter(
        JsonConverter<ReadOnlyMemory<byte>> dataConverter)
    {
        this.dataConverter = dataConverter;
    }

    /// <summary>
    /// Makes the serializer call Read for a JSON null, so the null can be refused instead of
    /// becoming empty memory.
    /// </summary>
    public override bool HandleNull =>
        true;

    public override ReadOnlyMemory<byte> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            throw new JsonException(
                "Required binary data cannot be null.");
        }

        return this.dataConverter.Read(
            ref reader,
            typeToConvert,
            options);
    }

    public override void Write(
        Utf8JsonWriter writer,
        ReadOnlyMemory<byte> value,
        JsonSerializerOptions options)
    {
        this.dataConverter.Write(
            writer,
            value,
            options);
    }
}
