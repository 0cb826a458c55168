/*
 * Records one finished tool call of a run with its result, disposition, optional stored result id
 * and turn.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

public sealed record AgentToolCompletion(
    Guid RunId,
    string InvocationId,
    AgentToolResult Result,
    ToolExecutionDisposition Disposition,
    Guid? StoredResultId)
{
    public StoredTurn Turn { get; init; }
}
