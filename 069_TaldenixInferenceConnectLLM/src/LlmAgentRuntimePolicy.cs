using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

[JsonDerivedType(typeof(LlmAgentHostRuntimePolicy), nameof(LlmAgentRuntimePolicyKind.Host))]
[JsonDerivedType(typeof(LlmAgentProviderRuntimePolicy), nameof(LlmAgentRuntimePolicyKind.Provider))]
public abstract partial record LlmAgentRuntimePolicy;
