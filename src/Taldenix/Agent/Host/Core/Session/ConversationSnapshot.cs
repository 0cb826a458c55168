using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Immutable snapshot of a remote conversation for UI rendering.
/// </summary>
public sealed record ConversationSnapshot(
    SessionSnapshot Session,
    SessionStatus Status,
    string? ErrorMessage,
    bool Busy,
    IReadOnlyList<ChatMessage> Messages,
    string Streaming,
    string Reasoning,
    string Progress,
    SessionStatisticsSnapshot Stats,
    PermissionMode Mode,
    bool AllowRuntimeBackgroundWork,
    IReadOnlyList<ModelChoice> Models,
    ModelChoice Model,
    LlmReasoningLevel? ThinkingLevel,
    LlmServiceTier? ServiceTier,
    bool CanSteer,
    bool CanSteerAttachments,
    IReadOnlyList<string> ProjectDirectories,
    IReadOnlyList<string> Grants,
    IReadOnlyList<WaitingPrompt> WaitingPrompts,
    string Branch,
    int MessageOffset = 0,
    bool HasOlderMessages = false)
{
    /// <summary>Id of the response currently being generated, used for live script output rendering.</summary>
    public Guid? ActiveResponseId { get; init; }

    /// <summary>Connection ids active in the started listing session.</summary>
    public IReadOnlyList<string> ListingConnections { get; init; } = Array.Empty<string>();

    /// <summary>Absolute index in the session history of the first displayed message.</summary>
    public int HistoryStart { get; init; }

    /// <summary>
    /// Identity comes from the wrapped session, so every snapshot of one session reports the same
    /// Id however its messages or status differ. Record equality still compares all stored members,
    /// so two snapshots with equal Id can be unequal; this property is computed and takes no part
    /// in that comparison.
    /// </summary>
    public Guid Id => Session.Id;
}
