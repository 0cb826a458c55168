/*
 * Declares the persistence contract for the agent host, and extends IUsageStore so the same store
 * also handles token usage. It covers projects and their session roster, conversations and
 * background workers, execution contexts and proposed replacements, prompt queues, tool results,
 * human questions, turn transcripts, attachments and forks. Many mutations take an expected
 * revision or queue revision alongside the id. Many return a StoredQueueChange wrapper rather than
 * a bare value. Types chain between methods: claim lists from TryClaimAsync and
 * ClaimToolReturnsAsync are what ResolveClaimsAsync accepts, and a ContextCommit feeds
 * CommitContextAsync, PrepareContextReplacementAsync, SettleWorkerRunAsync and CompleteRunAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public enum ProjectResolutionStatus { Resolved, Invalid, Unavailable, Closed }
/// <summary>
/// Outcomes a roster reorder can report. ReorderProjectAsync and ReorderSessionAsync return
/// RosterReorderResult rather than this enum directly.
/// </summary>
public enum RosterReorderStatus
{
    Applied,
    NotFound,
    Unavailable,
}

public interface ISessionStore : IUsageStore
{
    Task<StoredSession> ReadSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredConversationPeer>> ReadConversationPeersAsync(
        bool showArchived,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredSession>> ListActiveSessionsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ListSessionsAsync, neither this method nor ListActiveSessionsAsync is scoped to a
    /// project or a conversation kind.
    /// </summary>
    Task<IReadOnlyList<StoredSession>> ListAllSessionsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The resume set is written as ConversationOwner values, and ReadResumeSessionsAsync returns
    /// the same type.
    /// </summary>
    Task SaveResumeSessionsAsync(
        IReadOnlyList<ConversationOwner> sessions,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a free-text note and returns a list of queue changes, each carrying a Guid.
    /// </summary>
    Task<IReadOnlyList<StoredQueueChange<Guid>>> PrepareSessionResumptionAsync(
        string note,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ConversationOwner>> ReadResumeSessionsAsync(
        CancellationToken cancellationToken = default);

    Task<StoredSessionLifecycle> ReadSessionLifecycleAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The whole lifecycle is passed in with no separate owner parameter, unlike
    /// ReadSessionLifecycleAsync.
    /// </summary>
    Task<StoredSessionLifecycle> SetSessionLifecycleAsync(
        StoredSessionLifecycle lifecycle,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The current time and an optional question timeout come from the caller rather than a clock.
    /// CancelConversationQuestionAsync and ExpireConversationQuestionsAsync likewise take the time
    /// as an argument.
    /// </summary>
    Task<ConversationMessageResult> AcceptConversationMessageAsync(
        string pluginId,
        ConversationCommandSource source,
        ConversationMessageRequest request,
        DateTimeOffset now,
        TimeSpan? questionTimeout,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Addresses the question by id together with the revision the caller expects. pluginId and
    /// source identify who issues the cancel.
    /// </summary>
    Task<ConversationMessageResult> CancelConversationQuestionAsync(
        string pluginId,
        ConversationCommandSource source,
        Guid questionId,
        long expectedRevision,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<ConversationMessageSnapshot> ReadConversationMessageAsync(
        Guid messageId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no owner, so it is not scoped to one conversation, and its result is nullable.
    /// </summary>
    Task<DateTimeOffset?> ReadConversationQuestionDeadlineAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uses the caller-supplied time and returns message snapshots rather than ids.
    /// </summary>
    Task<IReadOnlyList<ConversationMessageSnapshot>> ExpireConversationQuestionsAsync(
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ConversationMessageSnapshot>> ReadConversationQuestionsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task<StoredConversationContext> ReadConversationContextAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<StoredProject> CreateProjectAsync(
        string workingDirectory,
        string sessionTitle,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Projects and sessions are reordered by separate methods with the same shape: an id plus a
    /// target int position.
    /// </summary>
    Task<RosterReorderResult> ReorderProjectAsync(
        Guid projectId,
        int position,
        CancellationToken cancellationToken = default);

    Task<RosterReorderResult> ReorderSessionAsync(
        Guid sessionId,
        int position,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// model defaults to null and workspaceBlocked to false. SetSessionWorkspaceStateAsync changes
    /// the blocked flag together with an optional error text.
    /// </summary>
    Task<StoredSession> CreateSessionAsync(
        Guid projectId,
        string title,
        ModelSelection? model = null,
        bool workspaceBlocked = false,
        CancellationToken cancellationToken = default);

    Task<StoredSession> SetSessionWorkspaceStateAsync(
        Guid sessionId,
        bool blocked,
        string? workspaceError,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Workers come back as StoredSession, the same type as ordinary sessions. They are read
    /// through ReadWorkerAsync or through ListWorkersAsync with an optional query.
    /// </summary>
    Task<StoredSession> CreateWorkerAsync(
        WorkerCreation creation,
        CancellationToken cancellationToken = default);

    Task<StoredSession> ReadWorkerAsync(
        Guid workerId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredSession>> ListWorkersAsync(
        BackgroundWorkerQuery? query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller supplies the turn number, the start time and the elapsed TimeSpan for the turn.
    /// </summary>
    Task<StoredSession> RecordWorkerActiveTimeAsync(
        Guid workerId,
        long turnNumber,
        DateTimeOffset started,
        TimeSpan activeTime,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archive, continue, delete and the three workspace steps all take expectedRevision, so each
    /// call names the worker revision it was made against.
    /// </summary>
    Task<StoredSession> ArchiveWorkerAsync(
        Guid workerId,
        long expectedRevision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Continuing takes a new prompt, the owning plugin id and attachment preview ids.
    /// DeleteWorkerAsync also requires ownerPluginId.
    /// </summary>
    Task<StoredSession> ContinueWorkerAsync(
        Guid workerId,
        long expectedRevision,
        string ownerPluginId,
        string prompt,
        IReadOnlyList<Guid> attachmentPreviewIds,
        CancellationToken cancellationToken = default);

    Task DeleteWorkerAsync(
        Guid workerId,
        long expectedRevision,
        string ownerPluginId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// context is nullable while usage is required, so a run can be settled with usage but without
    /// a context commit.
    /// </summary>
    Task<StoredSession> SettleWorkerRunAsync(
        Guid workerId,
        ContextCommit? context,
        UsageSettlement usage,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a queue change that wraps the session, unlike SettleWorkerRunAsync, which returns
    /// the bare session.
    /// </summary>
    Task<StoredQueueChange<StoredSession>> CompleteWorkerAsync(
        WorkerCompletion completion,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Workspace handling is split into steps. This step takes only the revision,
    /// FinishWorkerWorkspaceAsync supplies the acquisition, and RecordWorkerWorkspaceCleanupAsync
    /// takes the cleanup record.
    /// </summary>
    Task<StoredSession> BeginWorkerWorkspaceAsync(
        Guid workerId,
        long expectedRevision,
        CancellationToken cancellationToken = default);

    Task<StoredSession> FinishWorkerWorkspaceAsync(
        Guid workerId,
        long expectedRevision,
        WorkerWorkspaceAcquisition acquisition,
        CancellationToken cancellationToken = default);

    Task<StoredSession> RecordWorkerWorkspaceCleanupAsync(
        Guid workerId,
        long expectedRevision,
        WorkerWorkspaceCleanup cleanup,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Contexts are created per owner from a configuration. ListContextsAsync and
    /// ListExecutionContextSnapshotsAsync return that owner's contexts, in stored form and in
    /// snapshot form respectively.
    /// </summary>
    Task<StoredExecutionContext> CreateExecutionContextAsync(
        ConversationOwner owner,
        ExecutionContextConfiguration configuration,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredExecutionContext>> ListContextsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextSnapshotsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task<StoredModelContext> ReadModelContextAsync(ConversationOwner owner,
        Guid contextId, CancellationToken cancellationToken = default);

    Task<StoredExecutionContext> ReadContextAsync(
        Guid contextId,
        CancellationToken cancellationToken = default);

    Task<StoredContextSelection> ReadCurrentContextAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activation is checked against two counters: expectedSelectionRevision for the owner's
    /// selection, and expectedStoreVersion, which is passed alongside the chosen contextId.
    /// </summary>
    Task<StoredContextSelection> ActivateContextAsync(
        ConversationOwner owner,
        long expectedSelectionRevision,
        Guid contextId,
        long expectedStoreVersion,
        CancellationToken cancellationToken = default);

    Task<StoredExecutionContext> CommitContextAsync(
        ContextCommit commit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Prepares a replacement from the original commit and a proposed payload.
    /// AcceptContextReplacementAsync, with the payload to keep, or RejectContextReplacementAsync
    /// then addresses it by replacementId alone.
    /// </summary>
    Task<StoredContextReplacement> PrepareContextReplacementAsync(
        ContextCommit original,
        Inference.InferencePayload proposal,
        CancellationToken cancellationToken = default);

    Task<StoredExecutionContext> AcceptContextReplacementAsync(
        Guid replacementId,
        Inference.InferencePayload acceptedContext,
        CancellationToken cancellationToken = default);

    Task<StoredContextReplacement> RejectContextReplacementAsync(
        Guid replacementId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredContextReplacement>> ReadContextReplacementsAsync(
        ConversationOwner owner,
        Guid? contextId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no owner, so the result is not scoped to one conversation.
    /// </summary>
    Task<IReadOnlyList<UnresolvedContextReplacement>> ReadUnresolvedContextReplacementsAsync(
        CancellationToken cancellationToken = default);

    Task<StoredContextCheckpoint> ReadCheckpointAsync(
        Guid checkpointId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ReadCheckpointAsync, which needs only a checkpoint id, this looks up by owner,
    /// context and an optional boundaryId, and may return null.
    /// </summary>
    Task<StoredNativeCheckpoint?> ReadNativeCheckpointAsync(
        ConversationOwner owner, Guid contextId, string? boundaryId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// responseId and plainText may be null. previews has no default and is not nullable, so
    /// callers pass an empty list when there are no previews.
    /// </summary>
    Task<RecordedResponse> RecordModelResponseAsync(
        ConversationOwner owner,
        ResponseExecutionIdentity execution,
        Inference.InferencePayload message,
        string text,
        IReadOnlyList<PreparedAttachmentPreview> previews,
        Guid? responseId,
        string? plainText,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredResponse>> ReadModelResponsesAsync(
        ConversationOwner owner,
        Guid? contextId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// disposition defaults to Unattempted and previews to null, so a call that omits both passes
    /// those values.
    /// </summary>
    Task<RecordedToolResult> RecordToolResultAsync(
        ConversationOwner owner,
        Guid runId,
        string invocationId,
        ToolOrigin origin,
        AgentToolResult result,
        string text,
        ToolExecutionDisposition disposition = ToolExecutionDisposition.Unattempted,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Two overloads: this one returns evidence for many sessions keyed by session id, and the next
    /// returns evidence for one session. Both take the set of plugin ids to hide.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, SessionAttentionEvidence>> ReadSessionAttentionAsync(
        IReadOnlySet<string> hiddenPluginIds,
        CancellationToken cancellationToken = default);

    Task<SessionAttentionEvidence> ReadSessionAttentionAsync(
        Guid sessionId,
        IReadOnlySet<string> hiddenPluginIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the raw JSON payload and an optional related question id. CloseHumanQuestionAsync ends
    /// a question by id and takes an outcome, the running run if there is one, and a timeout for a
    /// related question.
    /// </summary>
    Task<HumanQuestionResult> AskHumanAsync(
        Guid sessionId, Guid runId, string invocationId,
        string pluginId, System.Text.Json.JsonElement payload,
        Guid? relatedQuestionId, DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<StoredQueueChange<HumanQuestionResult>> CloseHumanQuestionAsync(
        Guid questionId,
        string pluginId,
        HumanQuestionOutcome outcome,
        Guid? runningRunId,
        TimeSpan? relatedQuestionTimeout,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Claims tool returns for a run and an optional turn id, using the same claim list type as
    /// TryClaimAsync. SettleToolReturnsAsync then applies an InputRunOutcome for that run.
    /// </summary>
    Task<StoredQueueChange<IReadOnlyList<StoredPromptClaim>>> ClaimToolReturnsAsync(
        ConversationOwner owner, Guid runId, string? turnId,
        CancellationToken cancellationToken = default);

    Task<StoredPromptQueueSnapshot> SettleToolReturnsAsync(
        ConversationOwner owner,
        Guid runId,
        InputRunOutcome outcome,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(
        string pluginId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Guid>> TouchHumanQuestionSessionsAsync(
        string pluginId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredToolResult>> ReadToolResultsAsync(
        ConversationOwner owner,
        Guid? runId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Maps string keys to result Guids for one owner. ReadToolResultAsync fetches a single result
    /// by its Guid.
    /// </summary>
    Task<IReadOnlyDictionary<string, Guid>> ReadToolResultIdsAsync(
        ConversationOwner owner, CancellationToken cancellationToken = default);

    Task<StoredToolResult> ReadToolResultAsync(ConversationOwner owner, Guid resultId,
        CancellationToken cancellationToken = default);

    Task<StoredToolProjection> RecordToolProjectionAsync(
        Guid resultId,
        ToolProjectionDestination destination,
        ToolResultProjection projection,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredToolProjection>> ReadToolProjectionsAsync(
        Guid resultId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Originals are stored per unit Guid. ReadPromptOriginalUnitsAsync returns a set of ids, and
    /// ReadPromptOriginalsAsync returns the payloads for the requested ids.
    /// </summary>
    Task SavePromptOriginalsAsync(
        ConversationOwner owner,
        IReadOnlyDictionary<Guid, Inference.InferencePayload> originals,
        CancellationToken cancellationToken = default);

    Task<IReadOnlySet<Guid>> ReadPromptOriginalUnitsAsync(ConversationOwner owner,
        IReadOnlyCollection<Guid> unitIds, CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<Guid, Inference.InferencePayload>> ReadPromptOriginalsAsync(
        ConversationOwner owner, IReadOnlyCollection<Guid> unitIds,
        CancellationToken cancellationToken = default);

    Task<IReadOnlySet<Guid>> ReadContextMediaSourcesAsync(
        IReadOnlyCollection<Guid> sourceIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Bytes are keyed by source id and an int part index, so one source can yield several byte
    /// arrays.
    /// </summary>
    Task<IReadOnlyDictionary<(Guid SourceId, int PartIndex), byte[]>> ReadContextMediaAsync(
        IReadOnlyCollection<Guid> sourceIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch form of ReadToolProjectionsAsync, returning one list per result id.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<StoredToolProjection>>>
        ReadToolProjectionsAsync(
            IReadOnlyCollection<Guid> resultIds,
            CancellationToken cancellationToken = default);

    /// <summary>
    /// The four enqueue methods differ by origin: plain input with optional previews, a feature
    /// with an optional sender, application text, and a tool return tied to an invocation id. All
    /// of them return the stored input inside a queue change.
    /// </summary>
    Task<StoredQueueChange<StoredPromptInput>> EnqueueAsync(
        ConversationOwner owner,
        PromptInput input,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null,
        CancellationToken cancellationToken = default);

    Task<StoredQueueChange<StoredPromptInput>> EnqueueFromFeatureAsync(
        ConversationOwner owner, string featureId, PromptInput input,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null,
        ConversationOwner? sender = null,
        CancellationToken cancellationToken = default);

    Task<StoredQueueChange<StoredPromptInput>> EnqueueFromApplicationAsync(
        ConversationOwner owner,
        string text,
        CancellationToken cancellationToken = default);

    Task<StoredQueueChange<StoredPromptInput>> EnqueueToolReturnAsync(
        ConversationOwner owner,
        string invocationId,
        string text,
        CancellationToken cancellationToken = default);

    Task<StoredPromptQueueSnapshot> ReadQueueAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WaitingPrompt>> ReadWaitingPromptsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task<StoredPromptInput> ReadInputAsync(
        Guid inputId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Claiming is guarded by expectedQueueRevision and is tied to runId. promptId and llmTurnId
    /// are optional.
    /// </summary>
    Task<StoredQueueChange<IReadOnlyList<StoredPromptClaim>>> TryClaimAsync(
        ConversationOwner owner,
        long expectedQueueRevision,
        Guid runId,
        Guid? promptId = null,
        string? llmTurnId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a claim list of the type TryClaimAsync returns and applies one InputAcceptance value
    /// to the whole list, with an optional turn id and reason.
    /// </summary>
    Task<StoredPromptQueueSnapshot> ResolveClaimsAsync(
        ConversationOwner owner,
        IReadOnlyList<StoredPromptClaim> claims,
        InputAcceptance acceptance,
        string? llmTurnId = null,
        string? reason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reconcile, clear and remove each take an AttachmentOmission along with their target.
    /// </summary>
    Task<StoredPromptQueueSnapshot> ReconcileInputAsync(
        ConversationOwner owner,
        Guid promptId,
        PromptResolution resolution,
        AttachmentOmission omission,
        CancellationToken cancellationToken = default);

    Task<StoredPromptQueueSnapshot> ClearPendingAsync(
        ConversationOwner owner,
        AttachmentOmission omission,
        CancellationToken cancellationToken = default);

    Task<StoredPromptQueueSnapshot> RemovePendingAsync(
        ConversationOwner owner,
        Guid promptId,
        AttachmentOmission omission,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// text is nullable and keptAttachments is a list of ints. The result wraps a bool in a queue
    /// change.
    /// </summary>
    Task<StoredQueueChange<bool>> UpdatePendingAsync(
        ConversationOwner owner,
        Guid promptId,
        string? text,
        IReadOnlyList<int> keptAttachments,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends a run with an outcome, an omission and the lifecycle to store. context,
    /// confirmedInputIds and usage default to null, and the result wraps an execution context in a
    /// queue change.
    /// </summary>
    Task<StoredQueueChange<StoredExecutionContext>> CompleteRunAsync(
        ConversationOwner owner,
        Guid runId,
        InputRunOutcome outcome,
        AttachmentOmission omission,
        StoredSessionLifecycle lifecycle,
        ContextCommit? context = null,
        IReadOnlyList<Guid>? confirmedInputIds = null,
        UsageSettlement? usage = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Not scoped to one owner. It returns snapshots keyed by ConversationOwner.
    /// </summary>
    Task<IReadOnlyDictionary<ConversationOwner, StoredPromptQueueSnapshot>> RecoverQueuesAsync(
        AttachmentOmission omission,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// showArchived defaults to false here and in ListSessionsAsync, but ReadConversationPeersAsync
    /// requires it.
    /// </summary>
    Task<IReadOnlyList<StoredProject>> ListProjectsAsync(
        bool showArchived = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// SaveProjectAsync and SaveSessionAsync both take a whole record and return a stored record.
    /// </summary>
    Task<StoredProject> SaveProjectAsync(
        StoredProject project,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archive, restore and delete, for both projects and sessions, take only an id and return no
    /// value.
    /// </summary>
    Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredSession>> ListSessionsAsync(
        Guid projectId,
        bool showArchived = false,
        ConversationKind? kind = null,
        CancellationToken cancellationToken = default);

    Task<StoredSession> SaveSessionAsync(
        StoredSession session,
        CancellationToken cancellationToken = default);

    Task ArchiveSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task RestoreSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    Task DeleteSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends a turn with a role string. inputId, message, peer and plainText are nullable.
    /// </summary>
    Task<StoredTurn> AppendTurnAsync(
        ConversationOwner owner,
        string role,
        string text,
        Guid? inputId,
        Inference.InferencePayload? message,
        PeerMessageView? peer,
        string? plainText,
        CancellationToken cancellationToken = default);

    Task<Guid> BindForkCheckpointAsync(
        Guid sessionId,
        Guid sourceCheckpointId,
        InputForkCheckpoint checkpoint,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChatMessage>> ReadTurnsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Turn reads come in three windows: recent turns up to limit, turns before a given turn id up
    /// to limit, and turns from an int sequence number.
    /// </summary>
    Task<StoredTurnWindow> ReadRecentTurnsAsync(ConversationOwner owner, int limit,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChatMessage>> ReadTurnsBeforeAsync(ConversationOwner owner,
        Guid beforeTurnId, int limit, CancellationToken cancellationToken = default);

    Task<StoredTurnWindow> ReadTurnsFromAsync(ConversationOwner owner,
        int fromSequence, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StoredTurn>> ReadTurnPointsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task<StoredTranscript> ReadTranscriptAsync(ConversationOwner owner,
        TranscriptPage page, string? toolFeature,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AttachmentGrant>> ReadAttachmentGrantsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);

    Task<AttachmentPreview> ReadAttachmentPreviewAsync(
        ConversationOwner owner, Guid holderId,
        Guid previewId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Two fork overloads: one starts from a stored checkpoint id, the other from a
    /// NativeForkCommit. Both take the new title.
    /// </summary>
    Task<StoredSession> ForkAsync(
        Guid sessionId,
        Guid checkpointId,
        string title,
        CancellationToken cancellationToken = default);

    Task<StoredSession> ForkAsync(
        Guid sessionId, NativeForkCommit fork, string title,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a list of WorkStopTarget values and returns a list of queue changes carrying Guids.
    /// </summary>
    Task<IReadOnlyList<StoredQueueChange<Guid>>> EnqueueWorkStopInputsAsync(
        IReadOnlyList<WorkStopTarget> targets,
        CancellationToken cancellationToken = default);
}
