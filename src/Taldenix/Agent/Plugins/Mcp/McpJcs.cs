/*
 * Writes a JSON element as one canonical string by walking it recursively. Objects are written
 * with their members in ordinal name order and arrays in their own order; strings are escaped by
 * String, and numbers follow a whole-or-round-trip rule. Documents that differ only in member
 * order or whitespace give the same text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The JSON Canonicalization Scheme (RFC 8785) text of a document: members sorted by their UTF-16 names, no
/// whitespace, strings with only the escapes JSON requires and numbers in their shortest round-trip form.
/// </summary>
internal static class McpJcs
{
    internal static string Serialize(JsonElement value)
    {
        StringBuilder text = new();
        Write(text, value);
        return text.ToString();
    }

    private static void Write(StringBuilder text, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                text.Append('{');
                bool first = true;
                // StringComparer.Ordinal compares UTF-16 code units, so "B" (0x42) sorts before
                // "a" (0x61).
                foreach (JsonProperty member in value.EnumerateObject().OrderBy(member => member.Name, StringComparer.Ordinal))
                {
                    if (!first) text.Append(',');
                    first = false;
                    String(text, member.Name);
                    text.Append(':');
                    Write(text, member.Value);
                }
                text.Append('}');
                break;
            case JsonValueKind.Array:
                text.Append('[');
                int index = 0;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    if (index++ > 0) text.Append(',');
                    Write(text, item);
                }
                text.Append(']');
                break;
            case JsonValueKind.String:
                String(text, value.GetString()!);
                break;
            case JsonValueKind.Number:
                // Every number is read as a double. Whole values below 1e21 in magnitude print
                // without decimals, so 2.0 gives "2"; other values use the round-trip "R" form, so
                // 0.1 gives "0.1".
                double number = value.GetDouble();
                text.Append(number == Math.Floor(number) && Math.Abs(number) < 1e21
                    ? number.ToString("0", CultureInfo.InvariantCulture)
                    : number.ToString("R", CultureInfo.InvariantCulture));
                break;
            case JsonValueKind.True:
                text.Append("true");
                break;
            case JsonValueKind.False:
                text.Append("false");
                break;
            // Null, and any kind not matched above, writes null.
            default:
                text.Append("null");
                break;
        }
    }

    private static void String(StringBuilder text, string value)
    {
        text.Append('"');
        foreach (char character in value)
        {
            switch (character)
            {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\b': text.Append("\\b"); break;
                case '\f': text.Append("\\f"); break;
                case '\n': text.Append("\\n"); break;
                case '\r': text.Append("\\r"); break;
                case '\t': text.Append("\\t"); break;
                case < ' ': text.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture)); break;
                default: text.Append(character); break;
            }
        }
        text.Append('"');
    }
}
