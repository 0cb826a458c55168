using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Typed reads of a raw input element that share nothing with errors or requests.</summary>
internal static class ToolFields
{
    /// <summary>Reads a required string property, failing if it is absent.</summary>
    public static string Text(JsonElement input, string name) => input.GetProperty(name).GetString();

    /// <summary>Reads an optional string property, null when it is absent.</summary>
    public static string OptionalText(JsonElement input, string name) =>
        input.TryGetProperty(name, out var value) ? value.GetString() : null;

    /// <summary>Reads an optional integer property, or the fallback when it is absent.</summary>
    public static int Integer(JsonElement input, string name, int fallback) =>
        input.TryGetProperty(name, out var value) ? (int)value.GetDouble() : fallback;

    /// <summary>Reads an optional boolean property, false or the fallback when it is absent.</summary>
    public static bool Flag(JsonElement input, string name, bool fallback = false) =>
        input.TryGetProperty(name, out var value) ? value.GetBoolean() : fallback;

    /// <summary>Reads an optional string array, empty when it is absent.</summary>
    public static IReadOnlyList<string> Texts(JsonElement input, string name) =>
        input.TryGetProperty(name, out var array)
            ? [.. array.EnumerateArray().Select(entry => entry.GetString())]
            : [];

    /// <summary>Reads a required uuid property, failing if it is absent or not in the D shape.</summary>
    public static System.Guid Uuid(JsonElement input, string name) =>
        System.Guid.ParseExact(Text(input, name), "D");

    /// <summary>Reads an optional uuid property, null when it is absent.</summary>
    public static System.Guid? OptionalUuid(JsonElement input, string name)
    {
        // An absent property yields null, and a present JSON null also reads as null through
        // GetString, so both come back without a Guid.
        var text = OptionalText(input, name);
        // An absent or null property gives null, but a present string must be in the hyphenated
        // 36-character D shape. Braces or a bare 32-digit form throw FormatException.
        return text is null ? null : System.Guid.ParseExact(text, "D");
    }
}
