using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

/// <summary>Shared parsing for <see cref="IOpenEnumeration{TSelf}"/> values.</summary>
public static class OpenEnumeration
{
    /// <summary>
    /// Returns the known instance whose Value equals <paramref name="value"/> ordinally, or a new
    /// instance that keeps the unrecognized value as it stands.
    /// </summary>
    public static TSelf Parse<TSelf>(string value, Func<string, TSelf> unknown)
        where TSelf : struct, IOpenEnumeration<TSelf>
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(unknown);
        foreach (var known in TSelf.Known)
        {
            if (string.Equals(known.Value, value, StringComparison.Ordinal))
            {
                return known;
            }
        }

        return unknown(value);
    }
}

/// <summary>Writes an open enumeration as its string Value and reads any string back through Parse.</summary>
public sealed class OpenEnumJsonConverter<TSelf> : JsonConverter<TSelf>
    where TSelf : struct, IOpenEnumeration<TSelf>
{
    public override TSelf Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"{typeof(TSelf).Name} must be a JSON string, not {reader.TokenType}.");
        }

        return TSelf.Parse(reader.GetString()!);
    }

    public override void Write(Utf8JsonWriter writer, TSelf value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);

    public override TSelf ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        TSelf.Parse(reader.GetString()!);

    public override void WriteAsPropertyName(Utf8JsonWriter writer, TSelf value, JsonSerializerOptions options) =>
        writer.WritePropertyName(value.Value);
}

/// <summary>
/// Reads a JSON array into an <see cref="IReadOnlySet{T}"/>, which the serializer cannot build on
/// its own, and writes the set as an array.
/// </summary>
public sealed class ReadOnlySetJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(IReadOnlySet<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;

    private sealed class Converter<T> : JsonConverter<IReadOnlySet<T>>
    {
        public override IReadOnlySet<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            JsonSerializer.Deserialize<HashSet<T>>(ref reader, options);

        public override void Write(Utf8JsonWriter writer, IReadOnlySet<T> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize<IEnumerable<T>>(writer, value, options);
    }
}
