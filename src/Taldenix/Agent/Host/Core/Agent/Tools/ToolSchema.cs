using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Agent.Tools;

/// <summary>Reads a tool's input schema from its JSON source.</summary>
public static class ToolSchema
{
    /// <summary>The schema a tool carries, as a document element; tools parse theirs once at construction.</summary>
    public static JsonElement Parse(string json) => JsonElement.Parse(json);
}
