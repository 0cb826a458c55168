namespace Taldenix.Agent.Host.Core.Connections
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, NewLine = "\n", UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Connections.StoredConnection))]
    internal sealed partial class ConnectionJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
