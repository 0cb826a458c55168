using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// One model completion as sampling reports it: the chosen model, whatever text, the tool
/// calls it made for this single turn, and an MCP stop reason.
/// </summary>
internal sealed record McpSamplingResult(
    string Model,
    string Text,
    IReadOnlyList<PluginToolCall> ToolCalls,
    string StopReason)
{
    /// <summary>
    /// Builds the reported result for a self-contained completion the agent generated itself.
    /// </summary>
    [SuppressMessage(
        "Globalization",
        "CA1308:Normalize strings to uppercase",
        Justification = "These are the lower-camel stop reasons the MCP sampling protocol requires" +
                        " on the wire; they are not user-visible text.")]
    internal static McpSamplingResult From(ModelChoice route, PluginTurnResult result)
    {
        // Translate the SDK's reasons onto the lower-camel stop reasons the MCP sampling
        // protocol names on the wire.
        var stop = result.CompletionReason switch
        {
            "ToolRequests" => "toolUse",
            "Refusal" => "refusal",
            "Truncation" => "maxTokens",
            "Completed" => "endTurn",
            _ => result.CompletionReason,
        };
        return new McpSamplingResult(route.ModelId, result.Text, result.ToolCalls, stop);
    }

    /// <summary>
    /// The result as the MCP sampling/createMessage payload the host expects.
    /// </summary>
    internal JsonObject ToJson(Action<ToolSourceLogLevel, string> log)
    {
        // Content is built as a list first; a single entry is unwrapped below, while text plus
        // tool calls, or several calls, stay an array.
        var content = new JsonArray();
        // Text is dropped only when tool calls exist; a turn with no text and no calls still
        // yields one empty text block, so content is never empty.
        if (Text.Length > 0 || ToolCalls.Count == 0)
        {
            content.Add(new JsonObject { ["type"] = "text", ["text"] = Text });
        }

        foreach (var call in ToolCalls)
        {
            JsonNode? arguments;
            string? reason = null;
            try
            {
                // Empty arguments mean a call with no parameters, so they parse as an empty object
                // rather than failing.
                arguments = JsonNode.Parse(call.ArgumentsJson.Length == 0 ? "{}" : call.ArgumentsJson);
            }
            catch (System.Text.Json.JsonException)
            {
                arguments = null;
                reason = "the arguments are not valid JSON";
            }

            // Valid JSON that is not an object, such as an array, a number or the literal null, is
            // refused as well, since "input" must be an object.
            if (reason is null && arguments is not JsonObject)
            {
                reason = "the arguments are a JSON " + (arguments?.GetValueKind().ToString() ?? "null") +
                    ", not an object";
            }

            if (reason is not null)
            {
                log(ToolSourceLogLevel.Warning,
                    $"Sampling refused tool call {call.Name} from {Model}: {reason}.");
                // One malformed call fails the whole reply instead of dropping that call; the
                // detail is logged and the host gets only a generic message.
                throw new McpRequestException(-32603, "The model returned malformed tool arguments.");
            }

            content.Add(new JsonObject
            {
                ["type"] = "tool_use",
                ["id"] = call.Id,
                ["name"] = call.Name,
                ["input"] = arguments,
            });
        }

        // With one entry, content is sent as a bare object rather than a one-element array. The
        // clone is needed because the node already has the array as its parent and cannot be
        // attached to a second parent.
        var contentNode = content.Count == 1 ? content[0]!.DeepClone() : content;
        return new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = contentNode,
            ["model"] = Model,
            ["stopReason"] = StopReason,
        };
    }
}
