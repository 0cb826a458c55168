namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Minimal peer shape the host exports for project-relation discovery.</summary>
public sealed record StoredConversationPeer(
    Guid Id,
    Guid ProjectId,
    string Title,
    string Focus,
    bool Archived,
    bool Paused,
    bool QuestionHeld);
