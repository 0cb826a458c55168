/*
 * Cuts a JSON object's first array-valued top-level Entries property into raw element bytes, plus
 * a header holding everything else, and joins them back. Split records the offset just past '['
 * and the position of ']', so the header keeps both brackets with nothing between them. Join
 * inserts the elements, separated by commas, at that offset. Split returns a result only if Join
 * reproduces the input byte for byte, so arrays with whitespace around their elements are left
 * unsplit.
 */
using System.Text.Json;

namespace Taldenix.Agent.Host.Infrastructure.ContextDeltas;

public sealed record SplitContextPayload(byte[] Header, int EntriesOffset, IReadOnlyList<byte[]> Entries);

public static class ContextPayloadSplit
{
    private const string EntriesProperty = "Entries";

    public static SplitContextPayload? Split(ReadOnlySpan<byte> payload)
    {
        try
        {
            var reader = new Utf8JsonReader(payload, new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Disallow
            });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return null;
            var entriesOffset = -1;
            var arrayEnd = -1;
            var entries = new List<byte[]>();
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                // A later Entries property is taken only if no earlier one held an array; every
                // other property is skipped whole.
                var firstEntries = entriesOffset < 0 && reader.ValueTextEquals(EntriesProperty);
                if (!reader.Read()) return null;
                if (firstEntries && reader.TokenType == JsonTokenType.StartArray)
                {
                    entriesOffset = checked((int)reader.BytesConsumed);
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        var start = checked((int)reader.TokenStartIndex);
                        reader.Skip();
                        // Skip moves past the whole element, so a nested object or array becomes
                        // one entry made of its exact source bytes.
                        entries.Add(payload[start..checked((int)reader.BytesConsumed)].ToArray());
                    }
                    if (reader.TokenType != JsonTokenType.EndArray) return null;
                    arrayEnd = checked((int)reader.TokenStartIndex);
                }
                else
                    reader.Skip();
            }
            // If no array was found or the object did not close properly, the result is null, as
            // it is for malformed JSON through the catch below.
            if (entriesOffset < 0 || reader.TokenType != JsonTokenType.EndObject) return null;
            ReadOnlySpan<byte> prefix = payload[..entriesOffset];
            ReadOnlySpan<byte> suffix = payload[arrayEnd..];
            var header = new byte[prefix.Length + suffix.Length];
            prefix.CopyTo(header);
            suffix.CopyTo(header.AsSpan(prefix.Length));
            var split = new SplitContextPayload(header, entriesOffset, entries);
            return Join(split.Header, split.EntriesOffset, split.Entries).AsSpan().SequenceEqual(payload)
                ? split
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static byte[] Join(ReadOnlySpan<byte> header, int entriesOffset, IReadOnlyList<byte[]> entries)
    {
        // Capacity is the header, plus one comma per gap, plus the entries: a header
        // {"Entries":[]} (14 bytes, offset 12) with entries 1 and 22 gives 14 + 1 + 3 = 18.
        var capacity = header.Length + Math.Max(entries.Count - 1, 0);
        foreach (var entry in entries)
            capacity = checked(capacity + entry.Length);
        var payload = new byte[capacity];
        header[..entriesOffset].CopyTo(payload);
        var cursor = entriesOffset;
        for (var i = 0; i < entries.Count; i++)
        {
            if (i > 0) payload[cursor++] = (byte)',';
            entries[i].CopyTo(payload, cursor);
            cursor += entries[i].Length;
        }
        header[entriesOffset..].CopyTo(payload.AsSpan(cursor));
        return payload;
    }
}
