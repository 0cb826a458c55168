namespace Taldenix.Agent.Host.Core.Connections;

using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Connections;

[JsonSourceGenerationOptions(
    WriteIndented = true, // Pretty print
    NewLine = "\n", // Consistent newlines for Unix
    UseStringEnumConverter = true
)]
[JsonSerializable(typeof(StoredConnection))]

internal sealed partial class ConnectionJson : JsonSerializerContext;
