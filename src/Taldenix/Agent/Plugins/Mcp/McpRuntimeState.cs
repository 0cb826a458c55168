/*
 * Nine runtime lifecycle states. The values are implicit, so reordering the members changes their
 * numbers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal enum McpRuntimeState
{
    Disconnected,
    Connecting,
    AwaitingAuthentication,
    Connected,
    Failed,
    Stopping,
    Disabled,
    AwaitingConsent,
    Ready
}
