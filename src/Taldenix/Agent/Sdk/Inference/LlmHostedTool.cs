using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

// Base type for hosted tools. Each concrete tool maps to a `derived-types/tool/LLM-HOSTED-*-TOOL.json` schema. Tool
// configurations are not executed by the SDK — they are forwarded to the inference service.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmWebSearchTool), "web-search")]
[JsonDerivedType(typeof(LlmCodeExecutionTool), "code-execution")]
[JsonDerivedType(typeof(LlmImageGenerationTool), "image-generation")]
[JsonDerivedType(typeof(LlmDocumentSearchTool), "document-search")]
[JsonDerivedType(typeof(LlmRemoteMcpTool), "remote-mcp")]
[JsonDerivedType(typeof(LlmSocialSearchTool), "social-search")]
public abstract record LlmHostedTool
{
    /// <summary>
    /// Tool fields the SDK does not model are captured here so forwarding a tool to the inference
    /// service keeps them.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
