/*
 * Two display enums: a server's configuration level (global or project) and its ten shown
 * statuses.
 */
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

internal enum McpLevel
{
    Global,
    Project
}

internal enum McpServerStatus
{
    Connected,
    Ready,
    Connecting,
    SignInRequired,
    ApprovalRequired,
    Declined,
    Failed,
    Disabled,
    NotRunning,
    Overridden
}
