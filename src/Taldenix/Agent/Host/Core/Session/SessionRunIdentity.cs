/*
 * Identifies one run by a Guid and a model selection; the execution context id must be passed but
 * may be null, and the later members have defaults.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

internal sealed record SessionRunIdentity(
    Guid RunId,
    ModelSelection Model,
    Guid? ExecutionContextId,
    FileScopeSnapshot? Files = null,
    ExecutionPolicy? Policy = null,
    LlmProviderCapabilities? Capabilities = null,
    LlmAgentCapabilities? AgentCapabilities = null,
    long ModelRequestRevision = 0);
