using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>The CLI cancelled the provider message it was streaming when its turn ended in an error.</summary>
public sealed record LlmAgentProviderMessageCancelledEvent(string ThreadId, string TurnId, string MessageId) : LlmAgentEvent(ThreadId, TurnId);

internal sealed partial class ClaudeAgentClient
{
    private sealed partial class ClaudeAgentSession
    {
        /// <summary>
        /// The content of a turn's user message: the conversation this session opened on (once,
        /// ahead of the first turn), the composed input, then the prepared attachments; and the
        /// notice that the opening carried, if any.
        /// </summary>
        private (JsonArray, string?) ProjectInput(LlmChatRequest prepared, LlmAgentContext? openingContext, IReadOnlyList<LlmAgentContent> input)
        {
            var opening = openingContext is null ? null : AgentOpeningContext.From(openingContext, _openingOmitted, carriesAttachments: true);
            var blocks = SerializeInput(
                opening is null ? input : [new LlmAgentTextContent(opening.Text), .. input],
                prepared.Messages[^1].Attachments);
            foreach (var attachment in opening?.Attachments ?? []) blocks.Add(AnthropicAttachments.BuildContentBlock(attachment));
            return (blocks, opening?.Notice);
        }

        /// <summary>The logical name of a tool the model called under its granted MCP name.</summary>
        private string LogicalToolName(string name)
        {
            var prefix = McpToolName(string.Empty);
            var native = name.StartsWith(prefix, StringComparison.Ordinal) ? name[prefix.Length..] : name;
            return _bridge.Names.Logical(native) ?? native;
        }

        internal static JsonObject McpToolsListResult(IReadOnlyList<LlmAgentToolDefinition> tools, LlmToolNames names) =>
            new() { ["tools"] = new JsonArray([.. tools.Select(tool => (JsonNode)McpToolBridge.ToolEntry(tool, names))]) };

        private static JsonElement McpResult(JsonElement id, JsonNode result) => JsonRpc(id, "result", result.DeepClone());

        private static JsonElement McpError(JsonElement id, int code, string message) =>
            JsonRpc(id, "error", new JsonObject { ["code"] = code, ["message"] = message });

        private static JsonElement JsonRpc(JsonElement id, string member, JsonNode value) => JsonElement.Parse(
            new JsonObject { ["jsonrpc"] = "2.0", ["id"] = JsonNode.Parse(id.GetRawText()), [member] = value }.ToJsonString());

        /// <summary>A JSON-RPC id as a call id: a string as it is, a number as written, anything else none.</summary>
        private static string? ReadJsonRpcId(JsonElement id) => id.ValueKind switch
        {
            JsonValueKind.String => id.GetString(),
            JsonValueKind.Number => id.GetRawText(),
            _ => null,
        };

        /// <summary>The first text of a result's <c>errors</c> list.</summary>
        private static string? FirstError(JsonElement root) =>
            root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array
                ? errors.EnumerateArray().Where(error => error.ValueKind == JsonValueKind.String).Select(error => error.GetString()).FirstOrDefault()
                : null;

        private static LlmProviderException ProtocolFailure(string message, Exception? innerException = null) =>
            new(message, LlmTransport.AnthropicClaudeCli, providerCode: "claude_cli_agent_protocol", innerException: innerException);

        private static string RequiredString(JsonElement element, string name) =>
            OptionalString(element, name) ?? throw ProtocolFailure($"Claude CLI sent a message without '{name}'.");

        private static string? OptionalString(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static int? OptionalInt32(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

        private static bool? OptionalBoolean(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    }
}
