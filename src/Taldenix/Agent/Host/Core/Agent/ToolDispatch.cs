/*
 * Groups a tool call's execution, agent result and projection, with pending tool returns
 * defaulting to empty.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

internal sealed record ToolDispatch(
    ToolExecutionResult Execution,
    AgentToolResult Result,
    ToolResultProjection Projection)
{
    public IReadOnlyList<PendingToolReturn> ToolReturns { get; init; } = [];
}
