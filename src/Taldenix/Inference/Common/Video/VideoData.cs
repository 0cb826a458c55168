/*
 * Provides inline guard helpers for video contracts and a strict numeric JSON converter base for
 * video enums. Each helper returns its argument, or a copy of it, or throws, so init accessors can
 * call it directly, as VideoCapabilities does with Set and Copy. Collections are snapshotted: Copy
 * into a read-only array wrapper, Set into a frozen set of defined members. The enum converter
 * encodes values as Int32 and rejects undefined numbers in both directions.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Video;

internal static class VideoData
{
    internal static T Required<T>(T? value) where T : class =>
        value ?? throw new ArgumentNullException(nameof(value));

    internal static string Identity(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return value;
    }

    internal static T Defined<T>(T value) where T : struct, Enum =>
        Enum.IsDefined(value) ? value : throw new ArgumentOutOfRangeException(nameof(value));

    /// <summary>
    /// Null passes through unchanged, 2.5 is returned as is, and NaN or either infinity throws.
    /// </summary>
    internal static double? Finite(double? value) =>
        value is not { } finite || double.IsFinite(finite)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value));

    /// <summary>
    /// Clone detaches the element from its source JsonDocument, so disposing that document does not
    /// invalidate the stored state. A default JsonElement (Undefined) or JSON null is rejected.
    /// </summary>
    internal static JsonElement State(JsonElement value) =>
        value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
            ? value.Clone()
            : throw new ArgumentException("Video output requires actual provider state.", nameof(value));

    internal static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // The snapshot is taken before the null scan, so the checked items are exactly the items
        // returned.
        var items = value.ToArray();
        return items.Any(static item => item is null)
            ? throw new ArgumentException("Video collections cannot contain null entries.", nameof(value))
            : Array.AsReadOnly(items);
    }

    internal static IReadOnlySet<T> Set<T>(IReadOnlySet<T> value) where T : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(value);
        // Defined throws on the first undeclared member. Otherwise the result is an immutable copy
        // that does not follow later changes to the input set.
        return value.Select(Defined).ToFrozenSet();
    }
}

internal abstract class VideoEnumJsonConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out var value))
        {
            throw new JsonException("A defined numeric video enum value is required.");
        }

        // Enum.ToObject is used because a generic enum T cannot be cast directly from int.
        var result = (T)Enum.ToObject(typeof(T), value);
        return Enum.IsDefined(result)
            ? result
            : throw new JsonException("The video enum value is undefined.");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (!Enum.IsDefined(value))
        {
            throw new JsonException("The video enum value is undefined.");
        }

        // Convert.ToInt32 gets the integer form of a generic T. For example, a member declared as
        // 3 is written as 3.
        writer.WriteNumberValue(Convert.ToInt32(value, CultureInfo.InvariantCulture));
    }
}

internal sealed class VideoJobStateJsonConverter : VideoEnumJsonConverter<VideoJobState>;

internal sealed class VideoOperationJsonConverter : VideoEnumJsonConverter<VideoOperation>;
