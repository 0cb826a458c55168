/*
 * Keeps a hosted-tool entry of an unrecognized type as its type string and raw JSON content.
 */
using System.Text.Json;

namespace Taldenix.Agent.Sdk.Inference;

public sealed record LlmHostedToolUnrecognized(string Type, JsonElement Content)
    : LlmHostedTool, IUnrecognizedJson<LlmHostedToolUnrecognized>
{
    public static LlmHostedToolUnrecognized Create(string type, JsonElement content)
        => new(type, content);
}
