using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The MCP plugin's management of its servers: the status words its tool sources show.
/// </summary>
internal sealed partial class McpManagement
{
    /// <summary>The status a server's tool source shows for the runtime's state, in the servers page's words.</summary>
    internal static ToolSourceStatus Status(McpRuntimeState state)
    {
        McpServerStatus status = StatusOf(state);
        ToolSourceTone tone = status switch
        {
            McpServerStatus.Connected or McpServerStatus.Ready => ToolSourceTone.Positive,
            McpServerStatus.Failed => ToolSourceTone.Negative,
            McpServerStatus.SignInRequired or McpServerStatus.ApprovalRequired => ToolSourceTone.Warning,
            _ => ToolSourceTone.Neutral
        };
        return new ToolSourceStatus(McpServersText.Status(status), tone);
    }
}
