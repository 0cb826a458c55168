using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Live provider session: prompt, abort, model/mode/thinking settings, compaction, and state access.
/// Implementations must notify after any observable mutation.
/// </summary>
public interface IAgentSession : IChangeNotifier, IAsyncDisposable
{
    Guid Id { get; }

    string Title { get; }

    string Workspace { get; }

    /// <summary>
    /// Observable state; implementations must notify after it changes, like every other mutable
    /// member here.
    /// </summary>
    SessionStatus Status { get; }

    string? ErrorMessage { get; }

    /// <summary>
    /// True while a run is in progress; callers check it before issuing another prompt or a setting
    /// change.
    /// </summary>
    bool Busy { get; }

    IReadOnlyList<ChatMessage> Messages { get; }

    /// <summary>Count of oldest entries evicted from the in-memory transcript.</summary>
    int MessageOffset { get; }

    /// <summary>Whether the provider still contains older history that is not loaded.</summary>
    bool HasOlderMessages { get; }

    /// <summary>Loads older provider history into the in-memory tail and returns how many entries were added.</summary>
    Task<int> LoadOlderMessagesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases loaded older history. The provider history remains available for a later load-older request.
    /// </summary>
    int ReleaseOlderMessages();

    /// <summary>Captures one ordered conversation view without borrowing mutable frontend state.</summary>
    ConversationTranscriptSnapshot CaptureTranscript();

    /// <summary>
    /// Null when no text is streaming; holds the partial assistant output of the current run.
    /// </summary>
    string? Streaming { get; }

    /// <summary>
    /// Null when the model is not currently emitting reasoning text.
    /// </summary>
    string? Reasoning { get; }

    string? Progress { get; }

    SessionStatisticsSnapshot Stats { get; }

    PermissionMode Mode { get; }

    /// <summary>
    /// Optional host switch for confining background work to in-progress foreground runs.
    /// </summary>
    bool AllowRuntimeBackgroundWork { get; }

    IReadOnlyList<ModelChoice> Models { get; }

    IReadOnlyList<string> ListingConnections { get; }

    /// <summary>
    /// Always one of the entries in Models for a session that has loaded its model list.
    /// </summary>
    ModelChoice Model { get; }

    /// <summary>
    /// Explicit generation reasoning depth for the selected model. Null clears the explicit depth.
    /// </summary>
    LlmReasoningLevel? ThinkingLevel { get; }

    /// <summary>
    /// Explicit billing/latency tier negotiated with the selected provider model. Null clears the tier.
    /// </summary>
    LlmServiceTier? ServiceTier { get; }

    /// <summary>
    /// Both callbacks are optional; a null runId leaves run identity to the implementation, and the
    /// completed callback may return null when no execution context is stored.
    /// </summary>
    Task<SessionRunResult> PromptAsync(
        IReadOnlyList<SessionPromptPart> inputs,
        Func<SessionSubmissionAcknowledgement, ValueTask>? acknowledged = null,
        Func<SessionRunResult, ValueTask<StoredExecutionContext?>>? completed = null,
        Guid? runId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the current run; the pending PromptAsync still completes with its run result.
    /// </summary>
    Task AbortAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Changing the model may leave ThinkingLevel or ServiceTier unsupported, since both are
    /// negotiated per selected model.
    /// </summary>
    Task SetModelAsync(ModelChoice choice, CancellationToken cancellationToken = default);

    Task SetThinkingLevelAsync(LlmReasoningLevel? level, CancellationToken cancellationToken = default);

    Task SetServiceTierAsync(LlmServiceTier? tier, CancellationToken cancellationToken = default);

    Task SetModeAsync(PermissionMode mode, CancellationToken cancellationToken = default);

    Task SetRuntimeBackgroundWorkAsync(bool allowed, CancellationToken cancellationToken = default);

    /// <summary>Compacts the session's conversation context.</summary>
    Task CompactAsync(CancellationToken cancellationToken = default);
}
