using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Agent;

public interface IAgentHost
{
    /// <summary>
    /// Delivers one model reply for a run; Route and the optional Llm and provider ids identify the
    /// source of the message.
    /// </summary>
    public ValueTask ResponseAsync(
        AgentResponse response,
        CancellationToken cancellationToken);

    /// <summary>
    /// Carries the completion of a tool call back to the transport; notices go through NoticeAsync
    /// instead.
    /// </summary>
    public ValueTask ToolResultAsync(
        AgentToolCompletion completion,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives every AgentProgress subtype, so implementations must switch on the runtime type of
    /// progress.
    /// </summary>
    public ValueTask ProgressAsync(
        AgentProgress progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reports a host-owned notice that is not a normal model response.
    /// Transports should treat this as text, never as a tool completion.
    /// </summary>
    public ValueTask NoticeAsync(
        string text,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reports that policy denied an agent workspace access request.
    /// </summary>
    public ValueTask AccessDeniedAsync(
        string target,
        CancellationToken cancellationToken)
        => ValueTask.CompletedTask;

    /// <summary>
    /// Reports a structured activity event emitted by the agent host.
    /// Transports decide how or whether to surface each event. The default
    /// implementation ignores the event, so existing hosts keep working.
    /// </summary>
    public ValueTask ActivityAsync(
        AgentActivity activity,
        CancellationToken cancellationToken)
        => ValueTask.CompletedTask;

    /// <summary>
    /// Returns host-produced tool results waiting to be prepended to the next
    /// prompt for a turn. The default has nothing; hosts that bridge
    /// asynchronous calls, such as the child delegation bridge, supply these.
    /// </summary>
    public ValueTask<IReadOnlyList<PendingToolReturn>> TakeToolReturnsAsync(
        Guid runId,
        string turnId,
        CancellationToken cancellationToken)
        => ValueTask.FromResult<IReadOnlyList<PendingToolReturn>>(Array.Empty<PendingToolReturn>());

    /// <summary>
    /// Confirms that a host return set was consumed by a terminal turn
    /// completion. Hosts with durable pending-return queues own the mutation;
    /// the shared agent runtime deliberately does not know those queue types.
    /// </summary>
    public ValueTask AcceptToolReturnsAsync(
        Guid runId,
        string turnId,
        IReadOnlyList<PendingToolReturn> returns,
        CancellationToken cancellationToken)
        => ValueTask.CompletedTask;
}

/// <summary>
/// The optional ids default to null, so transports must not rely on any of them being present.
/// </summary>
public sealed record AgentResponse(
    Guid RunId,
    ModelRoute Route,
    LlmChatMessage Message,
    string? LlmSessionId = null,
    string? LlmThreadId = null,
    string? LlmTurnId = null,
    string? LlmItemId = null,
    string? ProviderResponseId = null)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> AttachmentSnapshotPaths { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Abstract base that lets usage, context and compaction updates share ProgressAsync, keyed by run.
/// </summary>
public abstract record AgentProgress(Guid RunId);

/// <summary>
/// RunTotals is cumulative for the run, while RequestUsage, when present, covers only the request
/// named by RequestId.
/// </summary>
public sealed record AgentUsageProgress(
    Guid RunId,
    LlmUsage RunTotals,
    string? RequestId = null,
    LlmUsage? RequestUsage = null) : AgentProgress(RunId);

public sealed record AgentContextProgress(
    Guid RunId,
    LlmAgentContextStatus Status) : AgentProgress(RunId);

public sealed record AgentCompactionProgress(
    Guid RunId,
    LlmAgentCompactedEvent Compacted) : AgentProgress(RunId);
