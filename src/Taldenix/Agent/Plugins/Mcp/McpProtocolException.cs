/*
 * Carries a JSON-RPC error reply as an IOException, keeping its numeric code and optional data
 * beside the message.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>A JSON-RPC error a server replied with.</summary>
internal sealed class McpProtocolException(int code, string message, JsonElement? data = null) : IOException(message)
{
    internal int Code { get; } = code;

    internal JsonElement? ErrorData { get; } = data;

    /// <summary>
    /// The invariant culture keeps the code's digits the same under every locale.
    /// </summary>
    internal string Describe()
        => "JSON-RPC error " + Code.ToString(CultureInfo.InvariantCulture) + ": " + Message;
}
