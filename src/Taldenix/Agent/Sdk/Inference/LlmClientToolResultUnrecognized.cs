/*
 * Keeps a client tool result of unrecognized type as its type string plus raw JSON, with a static
 * Create factory.
 */
using System.Text.Json;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmClientToolResultUnrecognized(string Type, JsonElement Content)
    : LlmClientToolResult(UnrecognizedJson.Text(Content, "toolCallId")), IUnrecognizedJson<LlmClientToolResultUnrecognized>
{
    public static new LlmClientToolResultUnrecognized Create(string type, JsonElement content) => new(type, content);
}
