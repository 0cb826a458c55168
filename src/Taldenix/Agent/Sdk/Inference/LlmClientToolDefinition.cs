using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Defines a client-executed tool the model may request.</summary>
/// <remarks>
/// <para>
/// These are concrete <see cref="LlmToolDefinition"/> implementations.
/// <c>OpenAiResponsesModelMessageConverter</c>,
/// <see cref="AnthropicModelMessageConverter"/>, and
/// <see cref="OpenAiChatCompletionsModelMessageConverter"/> translate them (plus anything a custom converter adds) into each
/// provider's wire shape.
/// </para>
/// <para>
/// The SDK does not execute tools. Agent frameworks should inspect
/// <see cref="LlmModelMessageResponse.ToolCalls"/>, run the requested tools locally, then submit
/// <see cref="LlmChatMessage.ToolResults"/> in a subsequent request. The two permanent schema-bearing
/// implementations are <see cref="LlmToolDefinition"/> for general JSON-schema tools and
/// <see cref="LlmShellTool"/> for OpenAI's structural-schema shell function. Unknown provider payloads
/// materialize as <see cref="LlmClientToolDefinitionUnrecognized"/>.
/// </para>
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmToolDefinition), "function")]
[JsonDerivedType(typeof(LlmShellTool), "shell")]
public abstract record LlmClientToolDefinition
{
    /// <summary>Provider-shaped fields the SDK does not model explicitly.</summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
