/*
 * Pairs the MCP JSON result with the agent tool event for one call.
 */
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM.Internal
{
    internal sealed record McpToolOutcome(JsonObject Result, LlmAgentToolEvent Event);
}
