using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Resolved configuration for one execution context: the selected model,
/// the agent ownership, the optional provider session / thread identifiers
/// and the optional native runtime binding.
/// </summary>
public sealed record ExecutionContextConfiguration(
    ModelSelection Model,
    LlmAgentOwnership Ownership,
    string? LlmSessionId = null,
    string? LlmThreadId = null,
    NativeRuntimeBinding? Runtime = null);

/// <summary>
/// Resolved native runtime policy used when one native lineage is opened.
/// </summary>
public sealed record NativeRuntimeBinding(
    LlmAgentRuntimePolicyKind Policy,
    string? WorkingDirectory);

/// <summary>
/// Live provider/session locator for the active suffix of a native lineage.
/// BoundaryId is set when provider continuity breaks and the next checkpoint
/// starts a new suffix inside the same canonical context lineage.
/// </summary>
public sealed record NativeContextHandle(
    string? SessionId,
    string? ThreadId,
    string? BoundaryId = null);

/// <summary>
/// Durable non-native checkpoint for an explicit context lifecycle component.
/// StoreVersion is ordered within one execution context.
/// </summary>
public sealed record StoredContextCheckpoint(
    Guid Id,
    Guid ExecutionContextId,
    long StoreVersion,
    Inference.InferencePayload Context,
    Guid? HeadNodeId);

/// <summary>
/// Durable native checkpoint for one explicit agent invocation within a
/// possibly established execution-context lineage. Fan-out remains explicit:
/// multiple nodes simply carry distinct handles / parentage under the same
/// <see cref="ExecutionContextId"/>.
/// </summary>
public sealed record StoredNativeCheckpoint(
    Guid Id,
    Guid ExecutionContextId,
    long StoreVersion,
    ExecutionContextConfiguration Configuration,
    NativeContextHandle Handle,
    Guid? HeadNodeId,
    Inference.InferencePayload Context);
