/*
 * Result of Prepare: a ready call, an invalid-parameters message, or a prebuilt rejection.
 */
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM.Internal
{
    internal sealed record McpToolRequest(LlmAgentToolCall? Call, string? InvalidParameters, McpToolOutcome? Rejected);
}
