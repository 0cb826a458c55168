using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Broker-private provenance retained beside the Agent SDK's neutral prompt input.
/// </summary>
public sealed record InputOrigin(
    InputOriginKind Kind,
    Guid? WorkerId = null,
    string? PluginId = null,
    Guid? MessageId = null,
    Guid? QuestionId = null,
    ConversationOwner? Sender = null)
{
    /// <summary>
    /// Set only through object initializers; these members are not part of the positional
    /// constructor or Deconstruct.
    /// </summary>
    public Guid? HumanQuestionId { get; init; }
    public string? InvocationId { get; init; }
    public Guid? TargetRunId { get; init; }
    public PeerMessageView? Peer { get; init; }
}

/// <summary>
/// Auditable binding between a prompt item, one model-turn claim and its outcome.
/// </summary>
public sealed record InputSubmissionAttempt(
    Guid ClaimId,
    Guid RunId,
    string LlmTurnId,
    InputAcceptance Acceptance,
    InputRunOutcome? Outcome = null,
    bool ConsumptionConfirmed = false);

/// <summary>
/// Record equality compares the Attempts list by reference, not item by item.
/// </summary>
public sealed record StoredPromptInput(
    Guid Id,
    ConversationOwner Owner,
    long Sequence,
    PromptInput Input,
    InputOrigin Origin,
    Inference.InferencePayload OmittedAttachments,
    IReadOnlyList<InputSubmissionAttempt> Attempts,
    bool Discarded,
    string? Diagnostic)
{
    /// <summary>
    /// Stays null unless set in an initializer; it is excluded from the positional constructor and
    /// Deconstruct.
    /// </summary>
    public long? ActivitySequence { get; init; }
}
