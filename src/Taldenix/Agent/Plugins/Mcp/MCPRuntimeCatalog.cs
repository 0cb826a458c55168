/*
 * Immutable snapshots of an MCP server's resources, templates and prompts, each carrying a
 * revision and an optional failure message, bundled with the connection, its capabilities and an
 * epoch.
 */
namespace Taldenix.Agent.Plugins.Mcp;

internal sealed record McpCatalog<T>(
    long Revision,
    IReadOnlyList<T> Items,
    string? Failure = null)
{
    internal static McpCatalog<T> Empty { get; } = new(0, [], null);
}

internal sealed record McpRuntimeCatalogs(
    long Epoch,
    McpConnection? Connection,
    McpServerCapabilities Capabilities,
    McpCatalog<McpResource> Resources,
    McpCatalog<McpResourceTemplate> Templates,
    McpCatalog<McpPrompt> Prompts)
{
    internal static McpRuntimeCatalogs None { get; } = new(
        0,
        null,
        McpServerCapabilities.None,
        McpCatalog<McpResource>.Empty,
        McpCatalog<McpResourceTemplate>.Empty,
        McpCatalog<McpPrompt>.Empty);

    /// <summary>
    /// A null connection, as in None, is never ready.
    /// </summary>
    internal bool IsReady => Connection is { IsDisconnected: false };
}
