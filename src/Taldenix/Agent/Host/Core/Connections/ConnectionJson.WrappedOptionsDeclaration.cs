using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Connections;

[JsonSourceGenerationOptions(WriteIndented = true, NewLine = "\n",
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(StoredConnection))]
internal sealed partial class ConnectionJson : JsonSerializerContext;
