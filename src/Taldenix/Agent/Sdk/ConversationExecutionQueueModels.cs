using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>Transcript-only tool result projection that preserves complete canonical model content.</summary>
public sealed record TranscriptToolResult(
    Guid Id,
    string CallId,
    AgentToolResult Result,
    Guid RunId,
    ToolExecutionDisposition Disposition,
    IReadOnlyList<ToolContentOmission> OmittedContent,
    string? ToolId,
    string? Feature)
{
    /// <summary>
    /// Set only through object initializers, so the record stays immutable after construction; when
    /// no initializer sets it, it stays null.
    /// </summary>
    public HumanQuestionState? HumanState { get; init; }
    /// <summary>
    /// Holds the human's answer text next to HumanState; both default to null independently, so a
    /// consumer should check each one.
    /// </summary>
    public string? HumanAnswer { get; init; }
    /// <summary>
    /// Peer-question fields are separate from the human ones, so one result can carry either kind
    /// of answer, or both.
    /// </summary>
    public ConversationQuestionState? PeerState { get; init; }
    public string? PeerReply { get; init; }
}

/// <summary>Read-only transcript from an immutable store/provider snapshot.</summary>
public sealed record TranscriptResult(
    IReadOnlyList<TranscriptEntry> Entries,
    long? NextCursor);

/// <summary>Read-only resolved execution and ownership context.</summary>
public sealed record ExecutionContextSnapshot(
    Guid Id,
    ConversationOwner Owner,
    ModelSelection Model,
    LlmAgentOwnership Ownership,
    bool IsCurrent,
    long StoreVersion,
    string? LlmSessionId,
    string? LlmThreadId);

/// <summary>Non-mutating context snapshot for later model invocation.</summary>
public sealed record ModelContextSnapshot(
    ExecutionContextSnapshot Execution,
    LlmAgentContext Context,
    IReadOnlyList<ResponseExecutionIdentity> Provenance);
