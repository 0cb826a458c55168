using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The opaque Messages continuation envelope: the verbatim content array plus
/// the optional provider-owned container id. The content array carries
/// thinking/redacted_thinking/tool_use blocks exactly as received;
/// round-tripping the conversation must return each thinking block with its
/// signature unmodified, or extended thinking is rejected (invalid_request_error).
/// The container id routes tool-use continuation to the same code-execution
/// sandbox without pretending that it is conversation history.
/// </summary>
internal static class AnthropicContinuation
{
    /// <summary>
    /// Only content is written; a container id is added later through WithContainer.
    /// </summary>
    internal static string EncodePayload(JsonArray content) =>
        new JsonObject { ["content"] = content }.ToJsonString();

    internal static (JsonArray Content, string? ContainerId) ReadPayload(string payload)
    {
        // The envelope must be an object with a content array and no keys besides content and
        // container_id; anything else is rejected.
        if (JsonNode.Parse(payload) is JsonObject { } envelope
            && envelope["content"] is JsonArray content
            && !envelope.Any(field => field.Key
                is not ("content" or "container_id")))
        {
            string? containerId = null;
            // A present container_id must be a non-blank string; an explicit null or a number
            // throws rather than reading as absent.
            if (envelope.ContainsKey("container_id")
                && (envelope["container_id"] is not JsonValue value
                    || !value.TryGetValue<string>(out containerId)
                    || string.IsNullOrWhiteSpace(containerId)))
                throw new ArgumentException(
                    "Invalid Anthropic continuation container identity.");
            return (content, containerId);
        }

        throw new ArgumentException("Invalid Anthropic continuation envelope.");
    }

    internal static LlmContinuationState WithContainer(
        LlmContinuationState state,
        string? containerId)
    {
        // Null leaves the state untouched; blank is an error rather than a way to clear the id.
        if (containerId is null)
            return state;
        if (string.IsNullOrWhiteSpace(containerId))
            throw new ArgumentException(
                "Invalid Anthropic container identity.");

        var (content, _) = ReadPayload(state.Payload);
        // The parsed content array's parent is the envelope, so setting the key there keeps
        // content verbatim, including thinking signatures.
        var envelope = content.Parent!.AsObject();
        envelope["container_id"] = containerId;
        return state with { Payload = envelope.ToJsonString() };
    }
}
