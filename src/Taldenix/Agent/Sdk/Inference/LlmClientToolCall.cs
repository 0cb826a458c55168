using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>A provider-agnostic tool or function call emitted by a model response.</summary>
/// <remarks>
/// <para>
/// <see cref="Id"/> is the provider's call identifier. OpenAI calls this <c>call_id</c>; Anthropic
/// calls it <c>id</c> on its <c>tool_use</c> blocks. When a tool result is supplied back to the model,
/// <see cref="LlmClientToolResult.ToolCallId"/> must match the corresponding call's <see cref="Id"/>.
/// </para>
/// <para>
/// The SDK does not execute tools. Agent frameworks inspect assistant messages' <c>ToolCalls</c>,
/// run the requested tools locally, and send results back as messages whose <c>ToolResults</c>
/// reference each call ID.
/// </para>
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmToolCall), "function")]
[JsonDerivedType(typeof(LlmShellCall), "shell")]
public abstract record LlmClientToolCall(
    [property: JsonRequired, JsonPropertyOrder(-1)] string Id)
{
    /// <summary>Provider-shaped fields the SDK does not model explicitly.</summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
