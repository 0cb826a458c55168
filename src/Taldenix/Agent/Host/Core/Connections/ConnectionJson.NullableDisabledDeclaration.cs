using System.Text.Json;
using System.Text.Json.Serialization;
#nullable disable

namespace Taldenix.Agent.Host.Core.Connections
{
    [JsonSourceGenerationOptions(WriteIndented = true, NewLine = "\n", UseStringEnumConverter = true)]
    [JsonSerializable(typeof(StoredConnection))]
    internal sealed partial class ConnectionJson : JsonSerializerContext
    {
    }
}
