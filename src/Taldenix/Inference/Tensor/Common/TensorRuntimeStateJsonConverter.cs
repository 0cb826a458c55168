/*
 * Converts runtime-state enum values to and from their numeric JSON form. A generic base does the
 * work and a sealed subclass binds it to TensorRuntimeState.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

internal abstract class TensorRuntimeEnumJsonConverter<T> : JsonConverter<T>
    where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only a number token that fits in Int32 is accepted, so a string such as "1" or a member
        // name throws.
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out var numericValue))
            throw new JsonException("The runtime state requires a defined numeric value.");

        var value = (T)Enum.ToObject(typeof(T), numericValue);
        // A number with no named member, such as an out-of-range value, throws instead of becoming
        // an unnamed enum value.
        if (!Enum.IsDefined(value)) throw new JsonException("The runtime state value is undefined.");
        return value;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (!Enum.IsDefined(value)) throw new JsonException("The runtime state value is undefined.");
        writer.WriteNumberValue(Convert.ToInt32(value, CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// Serializes the runtime state as its defined numeric value.
/// </summary>
internal sealed class TensorRuntimeStateJsonConverter : TensorRuntimeEnumJsonConverter<TensorRuntimeState>;
