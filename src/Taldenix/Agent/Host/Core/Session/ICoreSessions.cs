using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Host.Core.Permissions;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Host side of the operational control plane: roster, selection and per-session
/// lifecycle (create/archive/restore/delete/transcript), the transport listener,
/// prompt input, model and mode. The operational projection's handlers are all
/// thin delegations here; default deployment hosts this same contract
/// in-process, retained exclusively by <see cref="AgentCoreSessionsService"/>.
/// </summary>
public interface ICoreSessions
{
    // Project-level Q&A commands. They resolve a concrete conversation internally,
    // but never return or amend a HostSession.
    Task<Taldenix.Agent.Sdk.ProjectSessionStartResult> StartProjectSessionAsync(string pluginId, Taldenix.Agent.Sdk.ConversationCommandSource source, string task, CancellationToken cancellationToken = default);
    /// <summary>
    /// Read-only project-session commands take no plugin id. Only start and steer attribute the
    /// call to a plugin.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SessionSnapshot> ReadProjectSessionAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Steers by plain text, unlike SteerAsync, which steers an already queued prompt by id.
    /// </summary>
    Task<Taldenix.Agent.Sdk.ProjectSessionSteerResult> SteerProjectSessionAsync(string pluginId, Taldenix.Agent.Sdk.ConversationCommandSource source, Guid sessionId, string text, CancellationToken cancellationToken = default);
    /// <summary>
    /// Project-level stop. Like the other commands here, it addresses the conversation by source
    /// and session id and never hands back a HostSession.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SessionStopResult> StopProjectSessionAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.SessionSnapshot> ResumeProjectSessionAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.SessionClearResult> ClearProjectSessionAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.SessionSnapshot> RenameProjectSessionAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, Guid sessionId, string title, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns nothing, unlike the other project-session commands, which return snapshots or
    /// results.
    /// </summary>
    Task ArchiveProjectSessionAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
    // One attempt per request; the caller retries until acknowledged.
    Task ReportClearParticipantsAsync(IReadOnlyCollection<string> pluginIds, long catalogRevision, CancellationToken cancellationToken = default);
    /// <summary>
    /// Counterpart of ReportClearParticipantsAsync. It carries the same catalog revision, so a
    /// removal is matched to the catalog state it was computed against.
    /// </summary>
    Task ForgetClearParticipantAsync(string pluginId, long catalogRevision, CancellationToken cancellationToken = default);
    // Reads and refreshes ordinary durable liveness and transfers such abandoned
    // durable work to a new worker/stdio owner. Runtime-scoped detached servers are
    // never adopted and are terminated at host/runtime boundaries.
    // Restores the worker after host restart. Generic status restoration follows
    // the same read-refresh-transfer path.
    Task<Taldenix.Agent.Sdk.BackgroundWorkerSnapshot> RestoreBackgroundWorkerAsync(Guid workerId, WorkerCommandAuthority authority, CancellationToken cancellationToken = default);

    Task<Taldenix.Agent.Sdk.ProjectSnapshot> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.ProjectConfiguration> GetProjectConfigurationAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.SessionSnapshot> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current selection, which SelectSessionAsync and RestoreLastSessionAsync change.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SessionSelection> GetSelectionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Lists sessions across all projects, unlike ListSessionsAsync, which is scoped to one
    /// project.
    /// </summary>
    Task<IReadOnlyList<Taldenix.Agent.Sdk.SessionSnapshot>> ListAllSessionsAsync(CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.ProjectSnapshot> AddProjectAsync(Taldenix.Agent.Sdk.ProjectCreate request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates a session under an existing project id.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SessionSnapshot> CreateSessionAsync(Guid projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an outcome rather than throwing, so a selection that cannot be applied is reported
    /// to the caller.
    /// </summary>
    Task<SessionSelectionOutcome> SelectSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task UpdateProjectAsync(Taldenix.Agent.Sdk.ProjectUpdate request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The position is an integer index in the roster. The result reports how the reorder landed.
    /// </summary>
    Task<RosterReorderResult> ReorderProjectAsync(Guid projectId, int position, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same contract as ReorderProjectAsync, applied to a session within the roster.
    /// </summary>
    Task<RosterReorderResult> ReorderSessionAsync(Guid sessionId, int position, CancellationToken cancellationToken = default);
    Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion is separate from archiving. RestoreProjectAsync reverses only an archive.
    /// </summary>
    Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
    Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion is separate from archiving. RestoreSessionAsync reverses only an archive.
    /// </summary>
    Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Archived projects are hidden unless requested.
    /// </summary>
    Task<IReadOnlyList<Taldenix.Agent.Sdk.ProjectSnapshot>> ListProjectsAsync(bool showArchived = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null kind applies no conversation-kind filter. Archived sessions are hidden by default.
    /// </summary>
    Task<IReadOnlyList<Taldenix.Agent.Sdk.SessionSnapshot>> ListSessionsAsync(Guid projectId, bool showArchived = false, Taldenix.Agent.Sdk.ConversationKind? kind = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload has a defaulted token. The overload that adds a tool feature requires an
    /// explicit token, so a three-argument call binds here.
    /// </summary>
    Task<Taldenix.Agent.Sdk.TranscriptResult> ReadTranscriptAsync(Taldenix.Agent.Sdk.ConversationOwner owner, Taldenix.Agent.Sdk.TranscriptPage page, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the chat history as a single text block rather than as rows.
    /// </summary>
    Task<string> ReadChatHistoryTextAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.ModelContextSnapshot> ReadModelContextAsync(Taldenix.Agent.Sdk.ConversationOwner owner, Guid contextId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Taldenix.Agent.Sdk.ExecutionContextSnapshot>> ListExecutionContextsAsync(Taldenix.Agent.Sdk.ConversationOwner owner, CancellationToken cancellationToken = default);
    /// <summary>
    /// Plain enqueue. EnqueueFeaturePromptAsync adds a feature id that is recorded as
    /// selected-feature metadata.
    /// </summary>
    Task<Guid> EnqueuePromptAsync(Guid sessionId, Taldenix.Agent.Sdk.PromptInput input, CancellationToken cancellationToken = default);
    /// <summary>Ordinary user prompt observed by a feature, stored once as
    /// ordinary user content and recorded as selected-feature metadata.</summary>
    Task<Guid> EnqueueFeaturePromptAsync(Guid sessionId, string featureId, Taldenix.Agent.Sdk.PromptInput input, CancellationToken cancellationToken = default);
    /// <summary>
    /// Steers with a prompt that is already queued, identified by its id.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SteerResult> SteerAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Session-level stop. The result type is shared with StopProjectSessionAsync.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SessionStopResult> StopAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task ResumeQueueAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Clears only the prompt queue. ClearSessionAsync handles clearing the session.
    /// </summary>
    Task ClearQueueAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports what ClearSessionAsync would remove, without clearing anything.
    /// </summary>
    Task<ClearPreview> PreviewClearAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.SessionClearResult> ClearSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Applies a resolution to one queued prompt, addressed by session and prompt id.
    /// </summary>
    Task ReconcilePromptAsync(Guid sessionId, Guid promptId, Taldenix.Agent.Sdk.PromptResolution resolution, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a result for the update, so partial or rejected changes are reported rather than
    /// thrown.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SessionUpdateResult> UpdateSessionAsync(Taldenix.Agent.Sdk.SessionUpdate request, CancellationToken cancellationToken = default);
    /// <summary>Request the automatic compaction that would otherwise wait until
    /// the next turn boundary. It still goes through the normal admission path.</summary>
    Task<Taldenix.Agent.Sdk.SessionCompactionResult> CompactAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>Loads up to one client-local page older than the retained window.</summary>
    Task<int> LoadOlderMessagesAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>Records an exact slash-command control row with explicit AgentCore authority.</summary>
    Task RecordCommandAsync(Guid sessionId, string text, CancellationToken cancellationToken = default);
    /// <summary>Releases only client-loaded history to the remaining retain window.</summary>
    Task<int> ReleaseOlderMessagesAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns every message regardless of the loaded window that LoadOlderMessagesAsync and
    /// ReleaseOlderMessagesAsync manage.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> ReadAllMessagesAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Addresses a preview through its owner and holder, not through a session id.
    /// </summary>
    Task<AttachmentPreview> ReadAttachmentPreviewAsync(Taldenix.Agent.Sdk.ConversationOwner owner, Guid holderId, Guid previewId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks a single path against the session's attachment grants, such as those recorded by
    /// GrantAsync.
    /// </summary>
    Task<bool> HasAttachmentGrantAsync(Guid sessionId, string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates a new session from a fork point with the given title and returns its snapshot.
    /// </summary>
    Task<Taldenix.Agent.Sdk.SessionSnapshot> ForkAsync(Guid sessionId, Taldenix.Agent.Sdk.ForkPoint point, string title, CancellationToken cancellationToken = default);
    // Effect methods use the same discrete attachment primitive for every retained
    // terminal kind; query and cleanup do not touch live infrastructure.
    Task<Taldenix.Agent.Sdk.IBackgroundResourceObservation> ObserveBackgroundResourcesAsync(Guid? sessionId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null session id widens the listing beyond one session.
    /// </summary>
    Task<Taldenix.Agent.Sdk.BackgroundResourceSetSnapshot> ListBackgroundResourcesAsync(Guid? sessionId = null, CancellationToken cancellationToken = default);
    Task<Taldenix.Agent.Sdk.IBackgroundOutputObservation> ObserveBackgroundOutputAsync(Taldenix.Agent.Sdk.BackgroundResourceKey key, CancellationToken cancellationToken = default);
    /// <summary>
    /// The cursor is optional, so the first read can omit it.
    /// </summary>
    Task<Taldenix.Agent.Sdk.BackgroundOutputRead> ReadBackgroundOutputAsync(Taldenix.Agent.Sdk.BackgroundResourceKey key, string? cursor = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stops one background resource, addressed by its key.
    /// </summary>
    Task<Taldenix.Agent.Sdk.BackgroundStopResult> StopBackgroundResourceAsync(Taldenix.Agent.Sdk.BackgroundResourceKey key, CancellationToken cancellationToken = default);
    /// <summary>Backend-neutral terminal attachment used by remote clients.</summary>
    Task<Taldenix.Agent.Sdk.IBackgroundTerminalAttachment> AttachBackgroundTerminalAsync(Taldenix.Agent.Sdk.BackgroundResourceKey key, CancellationToken cancellationToken = default);

    /// <summary>Resolve project ownership from explicit context via AgentCore;
    /// denies when only an unattributed working directory is available.</summary>
    Task<ProjectResolution> ResolveProjectIdAsync(Guid? projectId, Guid? sessionId, CancellationToken cancellationToken = default);
    /// <summary>Reserve admission and return the exact executable path observed while allowed.</summary>
    Task<ProcessStartTicket> BeginProcessStartAsync(
        Taldenix.Agent.Sdk.HostScopeTarget scope,
        CancellationToken cancellationToken,
        string? storePluginId = null,
        string? sharedTemporaryStorePath = null);
    /// <summary>
    /// Takes the ticket id returned by BeginProcessStartAsync, so the policy it reads is the one
    /// tied to that particular admission reservation and not to the scope in general.
    /// </summary>
    Task<Taldenix.Agent.Sdk.ExecutionPolicy> ReadAdmittedProcessPolicyAsync(Guid ticketId, CancellationToken cancellationToken);
    /// <summary>
    /// Releases the reservation made by BeginProcessStartAsync. It takes no cancellation token, so
    /// a caller whose start was cancelled can still end the ticket.
    /// </summary>
    Task EndProcessStartAsync(Guid ticketId);
    /// <summary>
    /// Returns a flag instead of throwing, so callers branch on whether the scope publication took
    /// effect.
    /// </summary>
    Task<bool> PublishScopeAsync(Taldenix.Agent.Sdk.HostScopeTarget target, CancellationToken cancellationToken);

    /// <summary>Read an addressed conversation transcript on behalf of authenticated
    /// read-only remote front-ends (the console bridge). Requires read authority;
    /// no prompt, model-preference or editor state is changed.</summary>
    Task<Taldenix.Agent.Sdk.TranscriptResult> ReadTranscriptAsync(Taldenix.Agent.Sdk.ConversationOwner owner, Taldenix.Agent.Sdk.TranscriptPage page, string? toolFeature, CancellationToken cancellationToken);

    /// <summary>Read the authoritative row-shaped session transcript on behalf
    /// of an authenticated read-only remote client, without registering a
    /// listener or changing selection or editor state. Returns null when no
    /// in-memory/store-backed session exists for <paramref name="sessionId"/>.</summary>
    Task<Taldenix.Agent.Sdk.SessionSnapshot?> ReadSessionSnapshotAsync(Guid sessionId, CancellationToken cancellationToken);

    /// <summary>Prepare one standard-tool run envelope. Behavior adjacency is
    /// attached to exactly the same prompt identity used for provider context.</summary>
    Task<ToolRunFacts> PrepareSessionToolRunAsync(Guid sessionId, CancellationToken cancellationToken);
    /// <summary>
    /// The expected revision ties the prepared run to the worker state the caller last read.
    /// Session runs have no such guard.
    /// </summary>
    Task<ToolRunFacts> PrepareWorkerToolRunAsync(Guid workerId, long expectedRevision, CancellationToken cancellationToken);

    /// <summary>Grant one or more extra directories to one session (persisted in
    /// SQLite). <paramref name="primary"/> becomes that session's working
    /// directory; additional directories are writable terms of its outward
    /// authority (transition: directories the process and its isolated work
    /// must be able to write). <paramref name="readDirectories"/> are
    /// additional readable roots without elevating write authority.</summary>
    Task GrantAsync(
        Guid sessionId,
        IReadOnlyList<string> directories,
        string? primary,
        IReadOnlyList<string> readDirectories,
        CancellationToken cancellationToken = default);

    /// <summary>Ordinary application-scope request to send ordinary user text.
    /// The host persists it as one sense of ordinary user content and then
    /// runs it through the one authoritative next-sense decision.</summary>
    /// <param name="attachmentSources">Non-null but empty means "no attachments";
    /// omit or pass null to preserve legacy permission-prompt visibility. See
    /// <see cref="SendConversationMessageAsync"/> for the full contract.</param>
    /// <param name="queued">Invoked exactly once when the prompt is durably
    /// enqueued, before the send waits for its observation turn to complete;
    /// carries the created prompt id and the in-process queue admission
    /// observed at that instant.</param>
    Task<Guid> SendPromptAsync(
        Guid sessionId,
        Taldenix.Agent.Sdk.PromptInput input,
        IReadOnlyList<UserAttachmentSource>? attachmentSources = null,
        Action<Guid, Guid, long>? queued = null,
        CancellationToken cancellationToken = default);

    /// <summary>Feature-owned project-session call: prompt identity includes and
    /// progress is attributed to explicit feature id.</summary>
    Task<Guid> SendFeaturePromptAsync(Guid sessionId, string featureId, Taldenix.Agent.Sdk.PromptInput input,
        IReadOnlyList<UserAttachmentSource>? attachmentSources = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes one queued prompt by id.
    /// </summary>
    Task RemovePromptAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the start of an edit. Its edit id must be passed to save or cancel.
    /// </summary>
    Task<Taldenix.Agent.Plugin.QueuedEditStart> BeginQueuedEditAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The kept attachments are given as integers alongside the replacement text. The returned
    /// status reports whether the save applied.
    /// </summary>
    Task<Taldenix.Agent.Plugin.QueuedEditSaveStatus> SaveQueuedEditAsync(Guid sessionId, Guid promptId, Guid editId, string text, IReadOnlyList<int> keptAttachments, CancellationToken cancellationToken = default);
    /// <summary>
    /// Abandons the edit identified by the edit id from BeginQueuedEditAsync.
    /// </summary>
    Task CancelQueuedEditAsync(Guid sessionId, Guid promptId, Guid editId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no value is produced for the given turn.
    /// </summary>
    Task<string?> ForkForEditAsync(Guid sessionId, Guid turnId, CancellationToken cancellationToken = default);
    // Atomic provider-approved context configuration. `null` in SetModelAsync
    // follows the application default until that session chooses explicitly.
    Task SetModelAsync(Guid sessionId, Taldenix.Agent.Sdk.ModelChoice choice, CancellationToken cancellationToken = default);
    /// <summary>
    /// Accepts a null level, so the reasoning setting can be left without an explicit value.
    /// </summary>
    Task SetThinkingLevelAsync(Guid sessionId, Taldenix.Agent.Sdk.Inference.LlmReasoningLevel? level, CancellationToken cancellationToken = default);
    /// <summary>
    /// Accepts a null tier, matching SetThinkingLevelAsync.
    /// </summary>
    Task SetServiceTierAsync(Guid sessionId, Taldenix.Agent.Sdk.Inference.LlmServiceTier? tier, CancellationToken cancellationToken = default);
    /// <summary>
    /// The mode is non-nullable here, unlike the thinking level and service tier.
    /// </summary>
    Task SetModeAsync(Guid sessionId, Taldenix.Agent.Sdk.PermissionMode mode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Toggles whether this session may run runtime background work.
    /// </summary>
    Task SetRuntimeBackgroundWorkAsync(Guid sessionId, bool allowed, CancellationToken cancellationToken = default);

    /// <summary>Remember the model the user chose with /model as the application
    /// default (persisted in the private preferences database).</summary>
    Task RememberAsync(Taldenix.Agent.Sdk.ModelChoice choice, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lists the personal deny rules that ChangeDeniedActionAsync edits by id.
    /// </summary>
    Task<IReadOnlyList<PersonalDenyRule>> GetDeniedActionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The expected hash binds the change to the rule content the caller last read, so a concurrent
    /// edit is not silently overwritten.
    /// </summary>
    Task<Taldenix.Agent.Sdk.StructuredChangeResult> ChangeDeniedActionAsync(
        string id,
        Taldenix.Agent.Host.Core.Permissions.DenyRule rule,
        string expectedHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Workspace state is read per conversation owner, so it works for owners other than sessions.
    /// </summary>
    Task<Taldenix.Agent.Sdk.OwnerWorkspaceSnapshot> ReadWorkspaceAsync(Taldenix.Agent.Sdk.ConversationOwner owner, CancellationToken cancellationToken = default);
    /// <summary>Whether a durable HostSession conversation still exists. Used by
    /// addressed ConversationService commands to preserve retired-session errors.</summary>
    Task<bool> IsSessionOpenAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>Wait until no direct standard-tool run slot remains and its owner
    /// is either terminated or finalising after its process and listener drain.</summary>
    Task WaitForRunSettlementAsync(Guid sessionId, Guid runId, CancellationToken cancellationToken = default);
    /// <summary>Queue local authority input that yields at the current sense.</summary>
    Task<Guid> EnqueueApplicationInputAsync(Guid sessionId, string text, CancellationToken cancellationToken = default);
    /// <summary>Queue the tool observation returned by a host control operation.</summary>
    Task<Guid> EnqueueToolReturnAsync(Guid sessionId, string invocationId, string text, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by an upgrade id. The returned preparation carries its own id, which the cancel call
    /// uses.
    /// </summary>
    Task<HostRestartPreparation> PrepareHostRestartAsync(Guid upgradeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the preparation id from PrepareHostRestartAsync, not the upgrade id.
    /// </summary>
    Task CancelHostRestartAsync(Guid preparationId, CancellationToken cancellationToken = default);

    /// <summary>Creates the singleton interactive stop/update choice. Returns its
    /// request id; denies if another interactive workflow is already open.</summary>
    Task<Guid> BeginWorkStopAsync(WorkStopOperation operation, string label, bool offersProceedNow = true,
        Guid? requesterId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by the request id returned from BeginWorkStopAsync, like every other work-stop call.
    /// </summary>
    Task WaitForWorkStoppedAsync(Guid requestId, CancellationToken cancellationToken = default);
    /// <summary>Cancels any remaining host-held work through the same host-owned
    /// quiescence task used by the request. Calling it after
    /// stopped event is an idempotent no-op; it never opens a second choice.</summary>
    Task StopRemainingWorkAsync(Guid requestId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Records that the open stop choice is proceeding. It is keyed by the same request id.
    /// </summary>
    Task MarkWorkStopProceedingAsync(Guid requestId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Closes the work-stop request. The completed flag reports whether the stop finished or was
    /// abandoned.
    /// </summary>
    Task EndWorkStopAsync(Guid requestId, bool completed, CancellationToken cancellationToken = default);

    /// <summary>Stage a derived Git workspace branch; never switches or resets
    /// Taldenix's source worktree.</summary>
    Task<SessionWorktreeOutcome> StartSessionWorkspaceAsync(Guid sessionId, string branch, string? sourceRef, CancellationToken cancellationToken = default);
    /// <summary>DEPRECATED branch-named bridge; compatibility clients receive the
    /// new workspace-backed outcome mapped to their worktree contract.</summary>
    [Obsolete("Use StartSessionWorkspaceAsync")]
    Task<SessionWorktreeOutcome> StartSessionWorktreeAsync(Guid sessionId, string branch, string? repository, string? sourceRef, CancellationToken cancellationToken = default);
    /// <summary>New-session selector; existing only by stable id/source identity.</summary>
    Task<SessionWorktreeOutcome> SelectSessionWorktreeAsync(Guid sessionId, string path, CancellationToken cancellationToken = default);
    /// <summary>Passive doctor-owned repair for one known workspace source path.</summary>
    Task<Taldenix.Agent.Sdk.SessionRepairOutcome> RepairSessionWorkspaceAsync(Guid sessionId, string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no session id. The session to restore is chosen by the host.
    /// </summary>
    Task RestoreLastSessionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Enables or disables a plugin family as a whole, identified by plugin id.
    /// </summary>
    Task SetPluginFamilyEnabledAsync(string pluginId, bool enabled, CancellationToken cancellationToken = default);

    /// <summary>User-facing feature message or control action with exact source
    /// authority. Provider context is separate and never becomes application input.</summary>
    Task<Taldenix.Agent.Sdk.ConversationMessageResult> SendConversationMessageAsync(string pluginId, Taldenix.Agent.Sdk.ConversationCommandSource source, Taldenix.Agent.Sdk.ConversationMessageRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The expected revision lets the cancel apply only to the question state the caller saw.
    /// </summary>
    Task<Taldenix.Agent.Sdk.ConversationMessageResult> CancelConversationQuestionAsync(string pluginId, Taldenix.Agent.Sdk.ConversationCommandSource source, Guid questionId, long expectedRevision, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads only by command source, with no plugin id.
    /// </summary>
    Task<IReadOnlyList<Taldenix.Agent.Sdk.ConversationMessageSnapshot>> ReadConversationQuestionsAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, CancellationToken cancellationToken = default);
    // Human-question request, host-owned response deadline (non-timeout reply),
    // close by the requester (Opened or Asked), and visibly non-terminal open reads.
    Task<Taldenix.Agent.Sdk.HumanQuestionResult> AskHumanAsync(string pluginId, Taldenix.Agent.Sdk.ConversationCommandSource source, JsonElement payload, Guid? relatedQuestionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The requester closes its own question with an explicit outcome.
    /// </summary>
    Task<Taldenix.Agent.Sdk.HumanQuestionResult> CloseHumanQuestionAsync(string pluginId, Guid questionId, Taldenix.Agent.Sdk.HumanQuestionOutcome outcome, CancellationToken cancellationToken = default);
    /// <summary>
    /// Open questions are read per plugin.
    /// </summary>
    Task<IReadOnlyList<Taldenix.Agent.Sdk.HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(string pluginId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The show-all flag widens the listing beyond the default set of peers.
    /// </summary>
    Task<IReadOnlyList<Taldenix.Agent.Sdk.ConversationPeerSnapshot>> ReadConversationPeersAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, bool showAll, CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned status reports whether the focus change was accepted.
    /// </summary>
    Task<Taldenix.Agent.Sdk.ConversationCommandStatus> SetConversationFocusAsync(Taldenix.Agent.Sdk.ConversationCommandSource source, string focus, CancellationToken cancellationToken = default);

    // Background workers are AgentCore authority. `authority` identifies an
    // acting worker; null means only its owning project and explicit effects.
    Task<Taldenix.Agent.Sdk.WorkerOptionsSnapshot> ReadWorkerOptionsAsync(WorkerCommandAuthority? authority = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by the parent id rather than a worker id, so it lists the workers under one parent.
    /// </summary>
    Task<WorkerListViewSnapshot> ReadWorkerListViewAsync(Guid parentId, CancellationToken cancellationToken = default);
    Task<WorkerViewSnapshot> ReadWorkerViewAsync(Guid workerId, Taldenix.Agent.Sdk.TranscriptPage page, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stop request raised from the worker view. Its identifying fields live in WorkerViewStop.
    /// </summary>
    Task StopWorkerFromViewAsync(WorkerViewStop request, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null authority means only the owning project and explicit effects apply, as stated above.
    /// A non-null authority identifies the worker that is acting.
    /// </summary>
    Task<Guid> StartBackgroundWorkerAsync(string pluginId, Taldenix.Agent.Sdk.BackgroundWorkerRequest request, WorkerCommandAuthority? authority = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Attachment paths are optional. Null means the continuation carries no attachments.
    /// </summary>
    Task ContinueBackgroundWorkerAsync(string pluginId, Guid workerId, string prompt, WorkerCommandAuthority? authority = null, IReadOnlyList<string>? attachmentPaths = null, CancellationToken cancellationToken = default);
    Task DeleteBackgroundWorkerAsync(string pluginId, Guid workerId, WorkerCommandAuthority? authority = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null rather than failing when no worker matches the id under the given authority.
    /// </summary>
    Task<Taldenix.Agent.Sdk.BackgroundWorkerSnapshot?> GetBackgroundWorkerAsync(Guid workerId, WorkerCommandAuthority? authority = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Taldenix.Agent.Sdk.BackgroundWorkerSnapshot>> ListBackgroundWorkersAsync(Taldenix.Agent.Sdk.BackgroundWorkerQuery? query = null, WorkerCommandAuthority? authority = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the worker snapshot after the stop, so callers can see the resulting state without a
    /// separate read.
    /// </summary>
    Task<Taldenix.Agent.Sdk.BackgroundWorkerSnapshot> StopBackgroundWorkerAsync(Guid workerId, WorkerCommandAuthority? authority = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike most worker commands, the authority here is required rather than optional, so a
    /// transcript read must always name the acting worker.
    /// </summary>
    Task<Taldenix.Agent.Sdk.TranscriptResult> ReadBackgroundWorkerTranscriptAsync(Guid workerId, Taldenix.Agent.Sdk.TranscriptPage page, WorkerCommandAuthority authority, CancellationToken cancellationToken = default);
    /// <summary>
    /// Authority is required, as for the transcript read. The response may be null, so a worker can
    /// finish without returning text.
    /// </summary>
    Task<Taldenix.Agent.Sdk.ConversationCommandStatus> FinishBackgroundWorkerAsync(Guid workerId, string? response, WorkerCommandAuthority authority, CancellationToken cancellationToken = default);
}

/// <summary>Host-retained worker authority with one present transition and one
/// revision only across apply/discard. Effect methods stay on its service.</summary>
public interface IFileScopeFactory
{
    /// <param name="readDataStore">Provides BYO credentials/temp/cache read implication.</param>
    IManagedFileScope Create(Func<Taldenix.Agent.Sdk.FileScopeSnapshot> readCurrent, Func<CancellationToken, Task<Taldenix.Agent.Sdk.ExecutionPolicy>> readPolicy, Func<CancellationToken, Task<string?>>? readDataStore = null);
}

/// <summary>Host-owned processing-state hold shared by policy, admission effects
/// and keep-awake events. It knows nothing about any plugin or tool.</summary>
public interface IIdleSleepActivity
{
    /// <summary>
    /// Callers check this before relying on Hold to have any effect.
    /// </summary>
    bool IsSupported { get; }
    /// <summary>
    /// Takes a reason for the hold. Release takes no argument, so holds are not matched by reason.
    /// </summary>
    void Hold(string reason);
    /// <summary>
    /// Ends a hold taken by Hold.
    /// </summary>
    void Release();
}

/// <summary>Disposable same-scope admission. Dispose releases only this lease.</summary>
public interface IProcessStartAdmission : IDisposable
{
    /// <summary>
    /// The scope this admission lease was granted for. Dispose releases only this lease.
    /// </summary>
    Taldenix.Agent.Sdk.HostScopeTarget Scope { get; }
    /// <summary>
    /// The policy captured when the lease was granted. ReadCurrentPolicyAsync reflects later
    /// narrowing publications.
    /// </summary>
    Taldenix.Agent.Sdk.ExecutionPolicy Policy { get; }
    /// <summary>Starts under the initial lease, then follows narrowing publications.</summary>
    Task<Taldenix.Agent.Sdk.ExecutionPolicy> ReadCurrentPolicyAsync(CancellationToken cancellationToken);
}
