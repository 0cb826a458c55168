using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Remote;

/// <summary>The JSON settings every message body is written and read with.</summary>
public static class RemoteJson
{
    /// <summary>Web defaults; null fields are omitted on write.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
