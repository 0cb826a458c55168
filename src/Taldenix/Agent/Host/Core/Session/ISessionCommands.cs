using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Agent.Host.Core.Permissions;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The command surface the desktop and automations use to change
/// sessions, prompts, and preferences. Intent-level and async because
/// sibling processes are the efficient, dependent consumers.
/// </summary>
public interface ISessionCommands
{
    /// <summary>How many settled messages a session's feed shows before
    /// "Load more." One number for every consumer; raise it here.</summary>
    public const int ShownMessages = 50;
    /// <summary>
    /// Creates a project from the request and returns its snapshot, so callers need not read the
    /// roster back to learn what was stored.
    /// </summary>
    Task<ProjectSnapshot> AddProjectAsync(ProjectCreate request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the changes carried by the request; returns nothing, so observers learn the new
    /// state through the project change notifications.
    /// </summary>
    Task UpdateProjectAsync(ProjectUpdate request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves a project to a new roster position; the result reports how the roster came out rather
    /// than assuming the requested position held.
    /// </summary>
    Task<RosterReorderResult> ReorderProjectAsync(Guid projectId, int position, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves a session to a new position in its roster; the result reports the outcome, as for
    /// projects.
    /// </summary>
    Task<RosterReorderResult> ReorderSessionAsync(Guid sessionId, int position, CancellationToken cancellationToken = default);

    /// <summary>Archive a project (reversible).</summary>
    Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    /// <summary>Delete a project.</summary>
    Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    /// <summary>A blank session under a project.</summary>
    Task<SessionSnapshot> CreateSessionAsync(Guid projectId, CancellationToken cancellationToken = default);

    /// <summary>"Open this session": choose it and report the outcome.</summary>
    Task<SessionSelectionOutcome> SelectSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a session update and returns a result instead of throwing, so the caller can tell
    /// what actually changed.
    /// </summary>
    Task<SessionUpdateResult> UpdateSessionAsync(SessionUpdate request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Archives a session; restoring it later goes through RestoreSessionAsync, unlike
    /// DeleteSessionAsync, which has no counterpart here.
    /// </summary>
    Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counterpart of ArchiveSessionAsync, bringing an archived session back into use.
    /// </summary>
    Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Delete a session for good.</summary>
    Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Grant a session access to directories outside its project worktree.</summary>
    Task GrantAsync(Guid sessionId, IReadOnlyList<string> directories, string primary, IReadOnlyList<string> readDirectories, CancellationToken cancellationToken = default);

    /// <summary>Submit a prompt; the prompt id returns at once while the
    /// agent answers in the background.</summary>
    Task<Guid> SendPromptAsync(Guid sessionId, PromptInput input, IReadOnlyList<UserAttachmentSource>? attachmentSources = null, Action<Guid, Guid, long>? queued = null, CancellationToken cancellationToken = default);

    /// <summary>Queue a prompt behind whatever the session is doing now.</summary>
    Task<Guid> EnqueuePromptAsync(Guid sessionId, PromptInput input, CancellationToken cancellationToken = default);

    /// <summary>Steer one prompt now (at its turn boundary).</summary>
    Task<SteerResult> SteerAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default);

    /// <summary>Stop the running turn.</summary>
    Task<SessionStopResult> StopAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Drop every queued prompt.</summary>
    Task ClearQueueAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>What clearing this session removes. Read-only — the confirmation
    /// sheet sizes itself from it.</summary>
    Task<ClearPreview> PreviewClearAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Clear the session's conversation (distinct from compaction, which
    /// summarizes).</summary>
    Task<SessionClearResult> ClearSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Remove a queued prompt before it runs.</summary>
    Task RemovePromptAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default);

    /// <summary>Begin rewriting a queued prompt.</summary>
    Task<QueuedEditStart> BeginQueuedEditAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default);

    /// <summary>Persist the rewrite. Kept attachments are the numbers of surviving
    /// references; unkept ones are removed.</summary>
    Task<QueuedEditSaveStatus> SaveQueuedEditAsync(Guid sessionId, Guid promptId, Guid editId, string text, IReadOnlyList<int> keptAttachments, CancellationToken cancellationToken = default);

    /// <summary>Cancel an edit.</summary>
    Task CancelQueuedEditAsync(Guid sessionId, Guid promptId, Guid editId, CancellationToken cancellationToken = default);

    /// <summary>Fork a new session at the end of one of this conversation's
    /// turns, leaving this one unchanged.</summary>
    Task<string?> ForkForEditAsync(Guid sessionId, Guid turnId, CancellationToken cancellationToken = default);

    /// <summary>Compact the session's conversation history into a summary.</summary>
    Task<SessionCompactionResult> CompactAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Raise the session's settled-message window by one page. Returns
    /// the new count.</summary>
    Task<int> LoadOlderMessagesAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Drop the window back to one page — the "Load less" half. Returns
    /// the floored count.</summary>
    Task<int> ReleaseOlderMessagesAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Record a slash command the client answered without turning it into
    /// a prompt.</summary>
    Task RecordCommandAsync(Guid sessionId, string text, CancellationToken cancellationToken = default);

    /// <summary>Every message in the session, for derived search state.</summary>
    Task<IReadOnlyList<ChatMessage>> ReadAllMessagesAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>A typed attachment preview.</summary>
    Task<AttachmentPreview> ReadAttachmentPreviewAsync(ConversationOwner owner, Guid holderId, Guid previewId, CancellationToken cancellationToken = default);

    /// <summary>This session's model.</summary>
    Task SetModelAsync(Guid sessionId, ModelChoice choice, CancellationToken cancellationToken = default);

    /// <summary>This session's thinking level (null restores the model default).</summary>
    Task SetThinkingLevelAsync(Guid sessionId, LlmReasoningLevel? level, CancellationToken cancellationToken = default);

    /// <summary>This session's service tier (null restores the default).</summary>
    Task SetServiceTierAsync(Guid sessionId, LlmServiceTier? tier, CancellationToken cancellationToken = default);

    /// <summary>This session's permission mode.</summary>
    Task SetModeAsync(Guid sessionId, PermissionMode mode, CancellationToken cancellationToken = default);

    /// <summary>Whether the assistant may run work that continues after its own turn ends
    /// — a per-session runtime switch.</summary>
    Task SetRuntimeBackgroundWorkAsync(Guid sessionId, bool allowed, CancellationToken cancellationToken = default);

    /// <summary>Promote a model choice to the server-wide default new sessions
    /// start from.</summary>
    Task RememberAsync(ModelChoice choice, CancellationToken cancellationToken = default);

    /// <summary>Denied actions.</summary>
    Task<IReadOnlyList<PersonalDenyRule>> GetDeniedActionsAsync(CancellationToken cancellationToken = default);

    /// <summary>Edit one denied action, guarded by the expected hash.</summary>
    Task<StructuredChangeResult> ChangeDeniedActionAsync(string id, DenyRule rule, string expectedHash, CancellationToken cancellationToken = default);
}
