using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Agent.Tools;

/// <summary>
/// Reads arguments off a tool's input element, returning null for a missing or mistyped name so a
/// tool reports the problem instead of throwing.
/// </summary>
public static class ToolArguments
{
    /// <summary>The string named, or null.</summary>
    public static string? Text(JsonElement input, string name)
    {
        // Any input that is not an object, lacks the name or holds a non-string yields null rather
        // than throwing.
        return input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty(name, out JsonElement element) &&
            element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
    }

    /// <summary>The number (a 32-bit integer) named, or null.</summary>
    public static int? Number(JsonElement input, string name)
    {
        // A number outside the 32-bit range, or a fraction such as 2.5, fails TryGetInt32 and
        // yields null.
        return input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty(name, out JsonElement element) &&
            element.ValueKind == JsonValueKind.Number &&
            element.TryGetInt32(out int value)
                ? value
                : null;
    }
}
