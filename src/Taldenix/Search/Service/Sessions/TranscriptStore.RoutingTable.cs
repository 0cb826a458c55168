/*
 * Builds the transcript store's dispatch table, which maps request names to Entry values pairing a
 * handler with a request class. Most routes come from the Read and Write helpers; a few are built
 * directly to give a specific class: ImportHeavy for import begin and complete, Mutator for
 * tx.begin and import rows, and Interactive for export read and release. Several names
 * deliberately share one handler: the three enqueue names, the two attention names, and the
 * archive and restore pairs, which pass a fixed bool to the same method.
 */
using System.Buffers;
using System.Buffers.Binary;
using Taldenix.LocalServices.Contracts;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;
using Taldenix.Search.Contracts.Sessions;
using SessionContract = Taldenix.Search.Contracts.Sessions;
namespace Taldenix.Search.Service.Sessions;

/// <summary>Transcript-store endpoints and their request classes.</summary>
internal sealed partial class TranscriptStore {
    /// <summary>
    /// Builds the full name-to-entry routing table for the transcript store. Every call allocates a
    /// new dictionary; nothing here caches or shares it. Keys are fixed strings under the
    /// "sessions." prefix, and each key maps to exactly one Entry once the method returns.
    /// </summary>
    private static Dictionary<string, Entry> Build() {
        // Ordinal comparison makes names case-sensitive, so "sessions.readsession" does not find
        // "sessions.ReadSession". The initializer uses indexer syntax, so a key repeated inside it
        // would also silently keep its last value instead of throwing as Add would.
        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal) {
            ["sessions.open"] = Write<OpenArguments, OpenResult>(OpenAsync),
            ["sessions.tx.begin"] = new Entry(BeginAsync, ServiceRequestClass.Mutator),
            ["sessions.tx.commit"] = End(true),
            ["sessions.tx.rollback"] = End(false),
            ["sessions.read.queue"] = Read<QueueReadArguments, SessionRowSet>(ReadQueueFamilyAsync),
            ["sessions.read.worker"] = Read<WorkerReadArguments, SessionRowSet>(ReadWorkerFamilyAsync),
            ["sessions.read.conversation"] = Read<ConversationReadArguments, SessionRowSet>(ReadConversationFamilyAsync),
            ["sessions.read.human"] = Read<HumanReadArguments, SessionRowSet>(ReadHumanFamilyAsync),
            ["sessions.read.usage"] = Read<UsageReadArguments, SessionRowSet>(ReadUsageFamilyAsync),
            ["sessions.read.forkSource"] = Read<ForkSourceReadArguments, ForkSourceRows>(ReadForkSourceFamilyAsync),
            ["sessions.ReadSession"] = Read<IdArguments, SessionWithProject>(ReadSessionAsync),
            ["sessions.ReadPeers"] = Read<ReadPeersArguments, PeerList>(ReadPeersAsync),
            ["sessions.ListActiveSessions"] = Read<NoArguments, SessionList>(ListActiveSessionsAsync),
            ["sessions.ListAllSessions"] = Read<NoArguments, SessionList>(ListAllSessionsAsync),
            ["sessions.ListSessions"] = Read<ListSessionsArguments, SessionList>(ListSessionsAsync),
            ["sessions.ListProjects"] = Read<ListProjectsArguments, ProjectList>(ListProjectsAsync),
            ["sessions.CreateProject"] = Write<CreateProjectArguments, ProjectRowDto>(CreateProjectAsync),
            ["sessions.CreateSession"] = Write<CreateSessionArguments, StoredSessionDto>(CreateSessionAsync),
            ["sessions.SaveProject"] = Write<SaveArguments<ProjectRowDto>, ProjectWithSession>(SaveProjectAsync),
            ["sessions.SaveSession"] = Write<SaveArguments<SessionRowDto>, StoredSessionDto>(SaveSessionAsync),
            ["sessions.ArchiveProject"] = Write<OwnerChangeArguments, NoResult>((call, args) =>
                SetProjectArchivedAsync(call, args, true)),
            ["sessions.RestoreProject"] = Write<OwnerChangeArguments, NoResult>((call, args) =>
                SetProjectArchivedAsync(call, args, false)),
            ["sessions.ArchiveSession"] = Write<OwnerChangeArguments, NoResult>((call, args) =>
                SetSessionArchivedAsync(call, args, true)),
            ["sessions.RestoreSession"] = Write<OwnerChangeArguments, NoResult>((call, args) =>
                SetSessionArchivedAsync(call, args, false)),
            ["sessions.ClearSessionHistory"] = Write<ClearHistoryArguments, SessionRowDto>(ClearSessionHistoryAsync),
            ["sessions.ReorderProject"] = Write<ReorderArguments, ReorderResult>(ReorderProjectAsync),
            ["sessions.ReorderSession"] = Write<ReorderArguments, ReorderResult>(ReorderSessionAsync),
            ["sessions.DeleteProject"] = Write<OwnerChangeArguments, DeleteProgress>(DeleteProjectAsync),
            ["sessions.DeleteSession"] = Write<OwnerChangeArguments, DeleteProgress>(DeleteSessionAsync),
            ["sessions.SetSessionWorkspaceState"] = Write<WorkspaceStateArguments, StoredSessionDto>(SetSessionWorkspaceStateAsync),
            ["sessions.ReadSessionLifecycle"] = Read<OwnerArguments, LifecycleDto>(ReadSessionLifecycleAsync),
            ["sessions.SetSessionLifecycle"] = Write<LifecycleDto, LifecycleDto>(SetSessionLifecycleAsync),
            ["sessions.SaveResumeSessions"] = Write<IdsArguments, NoResult>(SaveResumeSessionsAsync),
            ["sessions.ReadResumeSessions"] = Read<NoArguments, IdList>(ReadResumeSessionsAsync),
            ["sessions.AppendTurn"] = Write<AppendTurnArguments, AppendedTurn>(AppendTurnAsync),
            ["sessions.ReadTurns"] = Read<OwnerArguments, TurnWindow>(ReadTurnsAsync),
            ["sessions.ReadRecentTurns"] = Read<TurnWindowArguments, TurnWindow>(ReadRecentTurnsAsync),
            ["sessions.ReadTurnsBefore"] = Read<TurnWindowArguments, TurnWindow>(ReadTurnsBeforeAsync),
            ["sessions.ReadTurnsFrom"] = Read<TurnWindowArguments, TurnWindow>(ReadTurnsFromAsync),
            ["sessions.ReadTurnPoints"] = Read<OwnerArguments, TurnWindow>(ReadTurnPointsAsync),
            ["sessions.ReadTranscript"] = Read<TranscriptArguments, TranscriptRows>(ReadTranscriptAsync),
            ["sessions.ReadAttachmentGrants"] = Read<OwnerArguments, GrantList>(ReadAttachmentGrantsAsync),
            ["sessions.ReadAttachmentPreview"] = Read<PreviewArguments, PreviewResult>(ReadAttachmentPreviewAsync),
            ["sessions.CreateExecutionContext"] = Write<CreateContextArguments, ExecutionContextRowDto>(CreateExecutionContextAsync),
            ["sessions.ListContexts"] = Read<OwnerArguments, ContextList>(ListContextsAsync),
            ["sessions.ListExecutionContextSnapshots"] = Read<OwnerArguments, ContextSnapshots>(ListExecutionContextSnapshotsAsync),
            ["sessions.ReadContext"] = Read<IdArguments, ContextResult>(ReadContextAsync),
            ["sessions.ReadModelContext"] = Read<OwnerContextArguments, ModelContextRows>(ReadModelContextAsync),
            ["sessions.ReadCurrentContext"] = Read<OwnerArguments, ContextSelectionDto>(ReadCurrentContextAsync),
            ["sessions.ReadCheckpoint"] = Read<IdArguments, CheckpointResult>(ReadCheckpointAsync),
            ["sessions.ReadNativeCheckpoint"] = Read<NativeCheckpointArguments, NativeCheckpointResult>(ReadNativeCheckpointAsync),
            ["sessions.ActivateContext"] = Write<ActivateContextArguments, ContextSelectionDto>(ActivateContextAsync),
            ["sessions.CommitContext"] = Write<CommitContextArguments, ContextStateDto>(CommitContextAsync),
            ["sessions.ReadContextReplacements"] = Read<ReplacementsArguments, ReplacementList>(ReadContextReplacementsAsync),
            ["sessions.ReadUnresolvedContextReplacements"] = Read<NoArguments, UnresolvedReplacementList>(ReadUnresolvedContextReplacementsAsync),
            ["sessions.RecordModelResponse"] = Write<RecordResponseArguments, RecordedTurnRows>(RecordModelResponseAsync),
            ["sessions.ReadModelResponses"] = Read<ResponsesArguments, ResponseRows>(ReadModelResponsesAsync),
            ["sessions.RecordToolResult"] = Write<RecordToolResultArguments, RecordedToolResultRows>(RecordToolResultAsync),
            ["sessions.ReadToolResults"] = Read<ToolResultsArguments, ToolResultRows>(ReadToolResultsAsync),
            ["sessions.ReadToolResultIds"] = Read<OwnerArguments, ToolResultIdList>(ReadToolResultIdsAsync),
            ["sessions.ReadToolResult"] = Read<ToolResultArguments, ToolResultRows>(ReadToolResultAsync),
            ["sessions.RecordToolProjection"] = Write<RecordProjectionArguments, ToolProjectionRowDto>(RecordToolProjectionAsync),
            ["sessions.ReadToolProjections"] = Read<IdArguments, ProjectionList>(ReadToolProjectionsAsync),
            ["sessions.ReadToolProjectionsOfResults"] = Read<IdsArguments, ProjectionList>(ReadToolProjectionsOfResultsAsync),
            ["sessions.SavePromptOriginals"] = Write<SaveOriginalsArguments, NoResult>(SavePromptOriginalsAsync),
            ["sessions.ReadPromptOriginalUnits"] = Read<OwnerIdsArguments, IdList>(ReadPromptOriginalUnitsAsync),
            ["sessions.ReadPromptOriginals"] = Read<OwnerIdsArguments, OriginalList>(ReadPromptOriginalsAsync),
            ["sessions.ReadContextMediaSources"] = Read<IdsArguments, IdList>(ReadContextMediaSourcesAsync),
            ["sessions.ReadContextMedia"] = Read<IdsArguments, MediaList>(ReadContextMediaAsync),
            ["sessions.Enqueue"] = Write<EnqueueArguments, EnqueuedInput>(EnqueueAsync),
            ["sessions.EnqueueFromApplication"] = Write<EnqueueArguments, EnqueuedInput>(EnqueueAsync),
            ["sessions.EnqueueToolReturn"] = Write<EnqueueArguments, EnqueuedInput>(EnqueueAsync),
            ["sessions.ReadQueue"] = Read<OwnerArguments, QueueSnapshotDto>(ReadQueueAsync),
            ["sessions.ReadWaitingPrompts"] = Read<OwnerArguments, WaitingPromptList>(ReadWaitingPromptsAsync),
            ["sessions.ReadInput"] = Read<IdArguments, InputResult>(ReadInputAsync),
            ["sessions.ReadConversationMessage"] = Read<IdArguments, MessageResult>(ReadConversationMessageAsync),
            ["sessions.ReadConversationQuestionDeadline"] = Read<NoArguments, DeadlineResult>(ReadConversationQuestionDeadlineAsync),
            ["sessions.ReadConversationQuestions"] = Read<OwnerArguments, MessageList>(ReadConversationQuestionsAsync),
            ["sessions.ReadConversationContext"] = Read<OwnerArguments, ConversationContextRows>(ReadConversationContextAsync),
            ["sessions.ReadOpenHumanQuestions"] = Read<PluginArguments, HumanQuestionList>(ReadOpenHumanQuestionsAsync),
            ["sessions.TouchHumanQuestionSessions"] = Write<PluginArguments, IdList>(TouchHumanQuestionSessionsAsync),
            ["sessions.ReadSessionAttention"] = Read<AttentionArguments, AttentionList>(ReadSessionAttentionAsync),
            ["sessions.ReadSessionAttentionOfSession"] = Read<AttentionArguments, AttentionList>(ReadSessionAttentionAsync),
            ["sessions.CreateWorker"] = Write<CreateWorkerArguments, StoredSessionDto>(CreateWorkerAsync),
            ["sessions.ReadWorker"] = Read<IdArguments, SessionResult>(ReadWorkerAsync),
            ["sessions.ListWorkers"] = Read<ListWorkersArguments, SessionList>(ListWorkersAsync),
            ["sessions.DeleteWorker"] = Write<OwnerChangeArguments, DeleteProgress>(DeleteWorkerAsync),
            ["sessions.ReadUsage"] = Read<OwnerArguments, UsageResult>(ReadUsageAsync),
            ["sessions.import.begin"] = new Entry(ImportBeginAsync, ServiceRequestClass.ImportHeavy),
            ["sessions.import.rows"] = new Entry(ImportRowsAsync, ServiceRequestClass.Mutator),
            ["sessions.import.complete"] = new Entry(ImportCompleteAsync, ServiceRequestClass.ImportHeavy),
            ["sessions.export"] = Read<NoArguments, ExportResult>(ExportAsync),
            ["sessions.export.read"] = new Entry(ExportReadAsync, ServiceRequestClass.Interactive),
            ["sessions.export.release"] = new Entry(ExportReleaseAsync, ServiceRequestClass.Interactive),
        };
        // Each of these names routes to the same handler, WriteChangesAsync, with the same
        // argument and result types. Nothing in this table tells them apart beyond the key, so a
        // name that needs its own argument shape or request class must go in the initializer above
        // instead of this list.
        foreach (var method in WriteMethods) {
            // The indexer assignment replaces any existing entry without throwing. A name listed
            // both here and in the initializer would quietly lose its specific handler to
            // WriteChangesAsync, because this loop runs after the initializer. Adding a name to
            // both places is therefore a routing change, not a harmless duplicate.
            entries["sessions." + method] = Write<SessionWriteArguments, SessionWriteResult>(WriteChangesAsync);
        }
        // After this point the table holds the named routes from the initializer plus one Write
        // entry for each name in the list above, minus any names that overlapped.
        return entries;
    }
}
