using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Connections;

[JsonSerializable(typeof(StoredConnection))]
[JsonSourceGenerationOptions(WriteIndented = true, NewLine = "\n", UseStringEnumConverter = true)]
internal sealed partial class ConnectionJson;
