/*
 * Builds the plugin's built-in server list, currently one HTTP server without authentication,
 * parsed through McpConfiguration into global-level shipped entries.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Servers shipped by this plugin itself.</summary>
internal static class McpShippedServers
{
    internal const string SdkReferenceName = "taldenix-sdk-reference";

    private static McpConfiguredServer Create(string name, string json)
    {
        // The root element is cloned into Entry because the document is disposed when Create
        // returns.
        using var document = JsonDocument.Parse(json);
        return new(McpConfiguration.ShippedIdentity(name), McpConfiguration.Origin(McpLevel.Global), null,
            McpConfiguration.Parse(name, document.RootElement))
        { Store = McpStore.Shipped, Entry = document.RootElement.Clone() };
    }

    internal static McpConfiguredServer SdkReference { get; } = Create(SdkReferenceName, """
        { "type": "http", "url": "https://sdk-reference.example/mcp/sdk", "auth": { "mode": "none" } }
        """);

    internal static IReadOnlyList<McpConfiguredServer> All { get; } = [SdkReference];
}
