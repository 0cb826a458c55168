/*
 * Agent tool handler delegate, plus enums for sequential or parallel execution and for executing
 * tool calls or returning them.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public delegate Task<LlmToolOutput> LlmAgentToolHandler(
    LlmAgentToolCall call,
    CancellationToken cancellationToken);

public enum LlmAgentToolExecutionMode
{
    Sequential,
    Parallel
}

public enum LlmAgentToolHandling
{
    Execute,
    ReturnRequests
}
