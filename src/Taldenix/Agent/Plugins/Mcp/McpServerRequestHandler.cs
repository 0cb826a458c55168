/*
 * Delegate that answers an McpServerRequest asynchronously with a nullable result object.
 */
namespace Taldenix.Agent.Plugins.Mcp;

internal delegate Task<object?> McpServerRequestHandler(McpServerRequest request, CancellationToken cancellationToken);
