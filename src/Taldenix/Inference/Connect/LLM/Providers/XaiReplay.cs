/*
 * Lists which Responses item types may be replayed as continuation input and builds the
 * continuation codec from those rules. Every listed type maps to null. ValidateItem adds
 * structural checks only for the custom-tool and tool-search item types and throws
 * ArgumentException on a malformed item.
 */
using Taldenix.Inference.Connect.LLM.Internal;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>The shared OpenAI Responses rules plus hosted-item identity checks.</summary>
internal static class XaiReplay {
    /// <summary>Separates caller input from reusable provider output.</summary>
    internal static ResponsesReplayRules Rules { get; } = new(
        new[] {
            "message", "reasoning", "function_call", "compaction",
            "web_search_call", "x_search_call", "code_interpreter_call", "code_execution_call",
            "file_search_call", "mcp_call", "image_generation_call",
            "view_image_call", "view_x_video_call", "custom_tool_call", "tool_search_call", "tool_search_output",
        }.ToDictionary(t => t, t => (string[])null,
            StringComparer.Ordinal)) {
        // Runs for each item on top of the shared Responses rules.
        ValidateItem = ValidateHostedItem,
    };

    /// <summary>The codec used by the executable OpenAI-Responses XAI transport.</summary>
    internal static ILlmContinuationCodec Codec { get; } = new ResponsesContinuationCodec(Rules);

    private static void ValidateHostedItem(JsonObject item, string type) {
        if (type is not ("custom_tool_call" or "tool_search_call" or "tool_search_output"))
            return;
        // The id must be present and a JSON string; a number or an object fails.
        if (item["id"] is not JsonValue id || !id.TryGetValue<string>(out _))
            throw new ArgumentException("Hosted continuation requires its item identity.");
        foreach (var field in new[] { "call_id", "status", "name", "input", "execution" })
            if (item[field] is { } node && (node is not JsonValue v || !v.TryGetValue<string>(out _)))
                throw new ArgumentException("Hosted continuation contains an invalid string field.");
        switch (type) {
            case "custom_tool_call":
                // A custom tool call also needs call_id and name, and their string type was
                // already checked above.
                if (item["call_id"] is null || item["name"] is null)
                    throw new ArgumentException("Custom continuation requires its call identity and name.");
                break;
            case "tool_search_output":
                // tools may be missing, but when present it must be an array so the definitions
                // keep their order.
                if (item["tools"] is { } tools && tools is not JsonArray)
                    throw new ArgumentException("Tool-search output requires ordered definitions.");
                break;
        }
    }
}
