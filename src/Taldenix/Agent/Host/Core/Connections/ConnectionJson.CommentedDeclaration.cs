/*
 * Declares a source-generated System.Text.Json context for StoredConnection, so serialization and
 * deserialization use generated code instead of reflection.
 */
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.Common;
using Taldenix.Inference.Connect.SelfHost;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Taldenix.Agent.Host.Core.Connections;

// Forcing "\n" makes indented output identical on every platform, and enums are written as names
// rather than numbers.
[JsonSourceGenerationOptions(WriteIndented = true, NewLine = "\n", UseStringEnumConverter = true)]
[JsonSerializable(typeof(StoredConnection))]
#pragma warning disable CS1591
internal sealed partial class ConnectionJson : JsonSerializerContext { }
