namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Transcript cut for one session.
/// </summary>
public sealed record ConversationTranscriptSnapshot(
    Guid RuntimeId,
    Guid? RunId,
    long PublicationSequence,
    IReadOnlyList<ChatMessage> Messages,
    int MessageOffset,
    bool Busy,
    string Streaming,
    string Reasoning,
    string Progress,
    Guid? ActiveResponseId);
