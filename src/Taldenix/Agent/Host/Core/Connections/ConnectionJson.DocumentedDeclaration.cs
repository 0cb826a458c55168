using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Source-generated System.Text.Json context for stored connections. Uses source generation to avoid reflection at runtime.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, NewLine = "\n", UseStringEnumConverter = true)]
[JsonSerializable(typeof(StoredConnection))]
internal sealed partial class ConnectionJson : JsonSerializerContext { }
