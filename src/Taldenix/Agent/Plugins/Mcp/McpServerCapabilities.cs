using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>The features a server announced in its reply to "initialize", with the flags each of them
/// declared.</summary>
internal sealed record McpServerCapabilities(
    bool Tools,
    bool ToolsListChanged,
    bool Resources,
    bool ResourcesSubscribe,
    bool ResourcesListChanged,
    bool Prompts,
    bool PromptsListChanged,
    bool Completions)
{
    /// <summary>The server declared nothing.</summary>
    internal static McpServerCapabilities None { get; } = new(false, false, false, false, false, false, false, false);

    /// <summary>Whether the server declared logging.</summary>
    internal bool Logging { get; init; }

    /// <summary>Reads the "capabilities" object of an "initialize" result. A missing or non-object
    /// "capabilities" reads as <see cref="None"/>. A flag counts only when its feature is declared and the
    /// flag is literally true. Completions count only from protocol version 2025-03-26 on.</summary>
    internal static McpServerCapabilities Parse(JsonElement initialized, string version)
    {
        // Only a literal true counts; "true" as a string, 1 or a missing property all read as
        // false.
        static bool Flag(JsonElement feature, string name)
            => feature.ValueKind == JsonValueKind.Object && feature.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

        if (!initialized.TryGetProperty("capabilities", out var capabilities) || capabilities.ValueKind != JsonValueKind.Object)
        {
            return None;
        }

        var tools = Present(capabilities, "tools", out var tool);
        var resources = Present(capabilities, "resources", out var resource);
        var prompts = Present(capabilities, "prompts", out var prompt);
        // Ordinal comparison works because versions are YYYY-MM-DD dates, so "2025-06-18" sorts
        // after "2025-03-26" and "2024-11-05" before it.
        var completions = string.CompareOrdinal(version, "2025-03-26") >= 0
            && Present(capabilities, "completions", out var _);
        // Each sub-flag is gated on its feature, so "tools": false with a true listChanged still
        // reads as false.
        return new McpServerCapabilities(
            tools, tools && Flag(tool, "listChanged"),
            resources, resources && Flag(resource, "subscribe"), resources && Flag(resource, "listChanged"),
            prompts, prompts && Flag(prompt, "listChanged"),
            completions) { Logging = Present(capabilities, "logging", out var _) };
    }

    /// <summary>Whether a capability object names a feature. A property that is false or null does not
    /// count as declared; any other value does.</summary>
    internal static bool Present(JsonElement parent, string name, out JsonElement feature)
    {
        // An empty object such as "tools": {} counts as declared, as do strings or numbers.
        if (parent.TryGetProperty(name, out feature))
        {
            var kind = feature.ValueKind;
            return kind != JsonValueKind.False && kind != JsonValueKind.Null;
        }
        return false;
    }
}
