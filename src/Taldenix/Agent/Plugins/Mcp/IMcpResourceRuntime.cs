/*
 * Contract exposing a runtime's definition, current catalogs and a connect call.
 */
namespace Taldenix.Agent.Plugins.Mcp;

internal interface IMcpResourceRuntime
{
    McpRuntimeDefinition Definition { get; }

    McpRuntimeCatalogs Catalogs { get; }

    Task<McpRuntimeCatalogs> ConnectAsync(CancellationToken cancellationToken);
}
