namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The approved definition moved between the request and the moment it would have been launched.
/// </summary>
internal sealed class McpConsentChangedException : Exception
{
    /// <summary>
    /// The message is fixed, since the only fact carried is that the definition moved after
    /// approval.
    /// </summary>
    public McpConsentChangedException() : base("The approved MCP server definition changed before launch.") { }
}
