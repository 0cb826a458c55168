/*
 * Six outcomes a completion can end with, from Completed to Failed.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal enum McpCompletionStatus
{
    Completed,
    Superseded,
    Stale,
    TimedOut,
    Unavailable,
    Failed
}
