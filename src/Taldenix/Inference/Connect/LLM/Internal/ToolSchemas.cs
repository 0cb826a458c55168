/*
 * Adapts a tool's parameter schema for sending and checks the arguments that come back against it.
 * Wire wraps any schema whose root is not an object type under a required `value` property. Sent
 * strips additionalProperties keywords from that wire form. EvaluateArguments unwraps `value`
 * again before validating against the tool's own schema.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class ToolSchemas
{
    internal static JsonElement Sent(JsonElement schema)
    {
        JsonNode? node = JsonNode.Parse(Wire(schema).GetRawText());
        StructuredOutput.RemoveKeywords(node, static (keyword, _) =>
            keyword == "additionalProperties");
        return JsonSerializer.SerializeToElement(node);
    }

    internal static JsonElement Wire(JsonElement schema)
    {
        if (IsObject(schema)) return schema;

        // A schema without an object root is transmitted below `value`;
        // EvaluateArguments reads the arguments back from there.
        JsonObject wrapped = new()
        {
            ["type"] = "object",
            ["properties"] = new JsonObject { ["value"] = JsonNode.Parse(schema.GetRawText()) },
            ["required"] = new JsonArray("value"),
        };
        return JsonElement.Parse(wrapped.ToJsonString());
    }

    /// <summary>
    /// A root with no type keyword counts as an object. A type array such as ["object","null"] does
    /// not count, so that schema is wrapped.
    /// </summary>
    internal static bool IsObject(JsonElement schema) =>
        schema.ValueKind == JsonValueKind.Object &&
        (!schema.TryGetProperty("type", out JsonElement type) ||
         type.ValueKind == JsonValueKind.String &&
         type.GetString() == "object");

    internal static StructuredOutput.Evaluation EvaluateArguments(
        JsonElement schema, string arguments)
    {
        if (IsObject(schema)) return StructuredOutput.Evaluate(schema, arguments);
        try
        {
            using JsonDocument document = JsonDocument.Parse(arguments);
            // For example, with a {"type":"string"} schema, {"value":"hi"} is checked as "hi"
            // against the original schema.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("value", out JsonElement value))
            {
                return StructuredOutput.Evaluate(schema, value.GetRawText());
            }
        }
        catch (JsonException)
        {
            // Malformed arguments are reported by the evaluation against the wire schema below.
        }
        return StructuredOutput.Evaluate(Wire(schema), arguments);
    }
}
