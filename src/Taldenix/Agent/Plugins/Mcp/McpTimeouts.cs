namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
///     Holds the per-server timeout limits, in seconds.
/// </summary>
internal sealed record McpTimeouts(
    int ConnectSeconds = 30,
    int RequestSeconds = 30,
    int ToolSeconds = 120,
    int MaxOperationSeconds = 600);
