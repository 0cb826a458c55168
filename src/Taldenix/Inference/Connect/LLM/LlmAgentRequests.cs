/*
 * Agent request options: the approval policy, how prior context is imported, and whether runtime
 * policy is host-controlled or provider-configured.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmAgentApprovalPolicy
{
    Untrusted,
    OnRequest,
    Never
}

public enum LlmAgentContextImport
{
    None,
    Structured,
    OpeningContext
}

public enum LlmAgentRuntimePolicyKind
{
    HostControlled,
    ProviderConfigured
}
