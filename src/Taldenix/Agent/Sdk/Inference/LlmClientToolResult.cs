using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>A provider-agnostic result for a previously requested client tool or function call.</summary>
/// <remarks>
/// <para>
/// <see cref="ToolCallId"/> must equal the originating
/// <see cref="LlmClientToolCall.Id"/>. In both OpenAI and Anthropic, independent tool calls from
/// one assistant turn may be answered in one subsequent user message; separate messages are needed
/// only when the model's reasoning, status, or provider continuation state changes the conversation
/// shape.
/// </para>
/// <para>
/// Providers distinguish ordinary tool output from execution failure. OpenAI Chat Completions does
/// not represent a tool-message error flag, so <c>OpenAiChatCompletionsModelMessageConverter</c>
/// marks the failure in that provider's content. A tool can legitimately perform zero actions and
/// produce an ordinary, empty result.
/// </para>
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmToolResult), "function")]
[JsonDerivedType(typeof(LlmShellCallResult), "shell")]
public abstract record LlmClientToolResult(
    [property: JsonRequired, JsonPropertyOrder(-1)] string ToolCallId)
{
    /// <summary>Provider-shaped fields the SDK does not model explicitly.</summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
