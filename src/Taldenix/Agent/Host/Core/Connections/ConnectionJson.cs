#nullable enable
namespace Taldenix.Agent.Host.Core.Connections
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated serialization context for stored connections.
    /// </summary>
    [JsonSerializable(typeof(StoredConnection))]
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        NewLine = "\n",
        UseStringEnumConverter = true)]
    internal sealed partial class ConnectionJson : JsonSerializerContext
    {
    }
}
