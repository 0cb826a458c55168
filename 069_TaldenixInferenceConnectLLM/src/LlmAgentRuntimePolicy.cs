using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

[JsonDerivedType(typeof(LlmAgentHostRuntimePolicy), nameof(LlmAgentRuntimePolicyKind.HostControlled))]
[JsonDerivedType(typeof(LlmAgentProviderRuntimePolicy), nameof(LlmAgentRuntimePolicyKind.ProviderConfigured))]
public abstract partial record LlmAgentRuntimePolicy;
