using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>JSON shapes as tools write them into their text results and schemas.</summary>
public static class JsonNodes
{
    private static readonly JsonSerializerOptions Plain = new() { WriteIndented = false };

    /// <summary>The value on one line, with no insignificant white space.</summary>
    public static string Compact(JsonElement value) => JsonSerializer.Serialize(value, Plain);

    /// <summary>The node as a detached element (null JSON for a null node).</summary>
    public static JsonElement ToElement(this JsonNode? node) => JsonSerializer.SerializeToElement(node, Plain);
}
