using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// The encoding a session body crosses the wire in. A body is a
/// little-endian length of JSON, the JSON itself, and the trailing
/// byte arrays the JSON reaches through a converter. The JSON holds at
/// each such array an offset and length into the trailing part, so no
/// array is escaped into text.
/// </summary>
public static class SessionWire
{
    /// <summary>
    /// The writing of the call in progress. The thread runs a
    /// continuation on whatever thread finished the work, so the two
    /// ends of an exchange overlap across threads; each end keeps its
    /// own book rather than sharing one.
    /// </summary>
    [ThreadStatic]
    private static List<ReadOnlyMemory<byte>>? writing;

    [ThreadStatic]
    private static long writtenBytes;

    /// <summary>
    /// The trailing part a reader resolves references against, held for
    /// the read in progress.
    /// </summary>
    [ThreadStatic]
    private static ReadOnlyMemory<byte> reading;

    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new TrailingBytesConverter() },
    };

    /// <summary>
    /// Encodes a value as a complete body, for the records shorter than
    /// a frame whose length prefixes them.
    /// </summary>
    public static byte[] Write<T>(T value)
    {
        var trailing = new List<ReadOnlyMemory<byte>>();
        writing = trailing;
        // Reset per body so the first array's offset is zero.
        writtenBytes = 0;
        byte[] json;
        try
        {
            json = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        }
        finally
        {
            // Cleared even on failure, so a later serialization outside Write throws instead of
            // adding to a list no body will carry.
            writing = null;
        }

        // Sums as long so the checked size below throws OverflowException rather than wrapping
        // when the arrays together pass the array limit.
        long trailingLength = 0;
        foreach (var run in trailing)
        {
            trailingLength += run.Length;
        }
        var body = new byte[checked(4 + json.Length + trailingLength)];
        // The prefix holds only the JSON length; the trailing part runs to the end of the body.
        BinaryPrimitives.WriteUInt32LittleEndian(body, checked((uint)json.Length));
        json.CopyTo(body, 4);
        // Arrays are copied in the order the converter met them, which is the order their offsets
        // were assigned.
        var at = 4 + json.Length;
        foreach (var run in trailing)
        {
            run.Span.CopyTo(body.AsSpan(at));
            at += run.Length;
        }
        return body;
    }

    /// <summary>
    /// Reads a value from a complete body.
    /// </summary>
    public static T Read<T>(ReadOnlyMemory<byte> body)
    {
        if (body.Length < 4)
        {
            throw new InvalidDataException("The session body has no JSON length.");
        }
        var jsonLength = BinaryPrimitives.ReadUInt32LittleEndian(body.Span);
        // Compared as long so a prefix near the uint maximum cannot wrap the subtraction.
        if (jsonLength > body.Length - 4L)
        {
            throw new InvalidDataException("The session body is shorter than its JSON length.");
        }
        // Set before deserializing because the converter resolves every offset against this slice,
        // so offsets count from the first byte after the JSON.
        reading = body[(4 + (int)jsonLength)..];
        try
        {
            return JsonSerializer.Deserialize<T>(body.Span.Slice(4, (int)jsonLength), Options)
                ?? throw new InvalidDataException("The session body holds no value.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The session body is not valid JSON.", error);
        }
        finally
        {
            reading = default;
        }
    }

    /// <summary>
    /// Carries a byte array the JSON holds only a reference to. The
    /// array's own bytes follow the JSON: nothing is escaped into text.
    /// The JSON holds an offset and length into the trailing part.
    /// </summary>
    private sealed class TrailingBytesConverter : JsonConverter<byte[]>
    {
        /// <summary>
        /// With false, a null array is written and read as JSON null and never reaches this
        /// converter, so Write never sees null.
        /// </summary>
        public override bool HandleNull => false;

        public override byte[]? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray || !reader.Read())
            {
                throw new JsonException();
            }
            var offset = reader.GetInt64();
            if (!reader.Read())
            {
                throw new JsonException();
            }
            var length = reader.GetInt64();
            if (!reader.Read() || reader.TokenType != JsonTokenType.EndArray)
            {
                throw new JsonException();
            }
            // Bounds are checked before the casts to int so a slice never reads outside the
            // trailing part.
            if (offset < 0 || length < 0 || offset + length > reading.Length)
            {
                throw new JsonException("A byte array lies outside the session body's trailing part.");
            }
            // Copied so the returned array does not share memory with the body.
            return reading.Slice((int)offset, (int)length).ToArray();
        }

        public override void Write(
            Utf8JsonWriter writer,
            byte[] value,
            JsonSerializerOptions options)
        {
            var trailing = writing
                ?? throw new InvalidOperationException(
                    "Session bodies are written with SessionWire.Write.");
            writer.WriteStartArray();
            // The offset is the running total of earlier arrays: arrays of 3 and 5 bytes are
            // written as [0,3] and [3,5].
            writer.WriteNumberValue(writtenBytes);
            writer.WriteNumberValue(value.Length);
            writer.WriteEndArray();
            trailing.Add(value);
            writtenBytes += value.Length;
        }
    }
}
