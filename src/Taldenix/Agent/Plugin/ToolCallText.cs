/*
 * Turns a stored tool call, kept as JSON with callId, name, arguments and an optional displayName,
 * into a short one-line label. Read deserializes the text and gives null on bad JSON or when
 * callId or name is missing. The label starts with the display name, or else the tool name, with
 * Tool in place of names shaped like a dispatch hash. It is followed by the main argument: the
 * first known key holding a nonempty string or string array, or else the first string-valued
 * property.
 */
using System.Buffers;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

#pragma warning disable EASM000
#pragma warning disable EASM001

namespace Taldenix.Agent.Plugin;

// The stored form of a completed model tool call.
public static class ToolCallText
{
    public const string Role = "tool-call";

    public static string? Label(string storedCallText)
    {
        var call = Read(storedCallText);
        return null==call ? null : Label(call.Name, call.DisplayName, call.ArgumentsOrEmpty);
    }

    // Only a schema-known stored call. Anything ambiguous stays ordinary, literal assistant prose.
    internal static StoredToolCall? Read(string text)
    {
        try
        {
            // Both CallId and Name are required; if either is missing or JSON null, the text is
            // rejected whatever the other fields hold.
            return JsonSerializer.Deserialize<StoredToolCall>(text) is { CallId: not null,
                                                                        Name: not null } value
                                                                  ? value
                                                                  : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string PersonName(string name, string? displayName)
    {
        // A name that is 'p_' followed by 40 lowercase hex digits (42 characters in all) is shown
        // as Tool, unless a display name is given.
        displayName ??= IsDispatchHash(name) ? "Tool" : name;
        return displayName;
    }
    internal static string Label(string name, string? displayName, JsonElement arguments)
    {
        var label = PersonName(name, displayName);
        var detail = MainArgument(arguments);
        // Line breaks in the argument become spaces so the label stays on one line; for example,
        // name shell with command 'ls' newline 'cd' gives 'shell ls cd'.
        return null!=detail && 0<detail.Length
             ? label+" "+detail.ReplaceLineEndings(" ")
             : label;
    }

    internal static string? MainArgument(JsonElement arguments)
    {
        if (JsonValueKind.Object != arguments.ValueKind)
        {
            return null;
        }
        // Known keys are tried in list order, so command beats path when both are present, and a
        // key whose value flattens to empty is passed over.
        foreach (var name in MainArguments)
        {
            if (arguments.TryGetProperty(name, out var value) && Flatten(value) is { Length: > 0 } detail)
            {
                return detail;
            }
        }
        // The fallback takes the first string property in document order, even an empty one, which
        // Label then drops.
        foreach (var value in arguments.EnumerateObject().Select(property => property.Value))
        {
            if (JsonValueKind.String == value.ValueKind)
            {
                return value.GetString();
            }
        }
        return null;
    }

    private static readonly string[] MainArguments =
    [
        "command",
        "cmd",
        "path",
        "file_path",
        "filePath",
        "pattern",
        "query",
        "url",
    ];

    private static bool IsDispatchHash(string name) => 42 == name.Length
                                                    && name.StartsWith("p_", StringComparison.Ordinal)
                                                    && !name.AsSpan(2).ContainsAnyExcept(HexDigits);

    private static readonly SearchValues<char> HexDigits =
        SearchValues.Create("0123456789abcdef".AsSpan());

    private static string? Flatten(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),

        JsonValueKind.Array => string.Join(" ",
                                           value.EnumerateArray()
                                                .Where(item => JsonValueKind.String
                                                            == item.ValueKind)
                                                .Select(item => item.GetString())),

        _ => null,
    };
}

internal sealed record StoredToolCall(
    [property: JsonPropertyName("callId")] string CallId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("arguments")] JsonElement Arguments,
    [property: JsonPropertyName("displayName")] string? DisplayName)
{
    [JsonIgnore]
    public JsonElement ArgumentsOrEmpty => JsonValueKind.Undefined==Arguments.ValueKind
                                         ? JsonElement.Parse("{}")
                                         : Arguments;
}
