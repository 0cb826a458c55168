using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// The host's projects, sessions, prompt queues, conversations and background resources, as a
/// plugin sees them.
/// </summary>
public interface ISessionManager
{
     Task<ProjectSessionStartResult> StartProjectSessionAsync(ConversationCommandSource source, string task, CancellationToken cancellationToken = default);
     Task<SessionSnapshot> ReadProjectSessionAsync(ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
     Task<ProjectSessionSteerResult> SteerProjectSessionAsync(ConversationCommandSource source, Guid sessionId, string text, CancellationToken cancellationToken = default);
     Task<SessionStopResult> StopProjectSessionAsync(ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
     Task<SessionSnapshot> ResumeProjectSessionAsync(ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
     Task<SessionClearResult> ClearProjectSessionAsync(ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
     Task<SessionSnapshot> RenameProjectSessionAsync(ConversationCommandSource source, Guid sessionId, string title, CancellationToken cancellationToken = default);
     Task ArchiveProjectSessionAsync(ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default);
     Task<ConversationMessageResult> SendMessageAsync(ConversationCommandSource source, ConversationMessageRequest request, CancellationToken cancellationToken = default);
     Task<ConversationMessageResult> CancelQuestionAsync(ConversationCommandSource source, Guid questionId, long expectedRevision, CancellationToken cancellationToken = default);
     Task<IReadOnlyList<ConversationMessageSnapshot>> ReadQuestionsAsync(ConversationCommandSource source, CancellationToken cancellationToken = default);
     Task<IReadOnlyList<ConversationPeerSnapshot>> ReadPeersAsync(ConversationCommandSource source, bool showAll = false, CancellationToken cancellationToken = default);
     Task<ConversationCommandStatus> SetFocusAsync(ConversationCommandSource source, string focus, CancellationToken cancellationToken = default);
     Task<HumanQuestionResult> AskHumanAsync(ConversationCommandSource source, JsonElement payload, Guid? relatedQuestionId = null, CancellationToken cancellationToken = default);
     Task<HumanQuestionResult> CloseHumanQuestionAsync(Guid questionId, HumanQuestionOutcome outcome, CancellationToken cancellationToken = default);
     Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(CancellationToken cancellationToken = default);
     Task<ProjectSnapshot> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
     Task<ProjectConfiguration> GetProjectConfigurationAsync(Guid projectId, CancellationToken cancellationToken = default);
     Task<SessionSnapshot?> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task<bool> IsSessionOpenAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task<SessionSelection> GetSelectionAsync(CancellationToken cancellationToken = default);
     Task<IReadOnlyList<SessionSnapshot>> ListAllSessionsAsync(CancellationToken cancellationToken = default);
     ValueTask<IPluginRegistration> SubscribeProjectsAsync(Func<ProjectChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
     ValueTask<IPluginRegistration> SubscribeSessionsAsync(Func<SessionChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
     ValueTask<IPluginRegistration> SubscribeSelectionAsync(Func<SessionSelection, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
     Task<ProjectSnapshot> AddProjectAsync(ProjectCreate request, CancellationToken cancellationToken = default);
     Task<SessionSnapshot> CreateSessionAsync(Guid projectId, CancellationToken cancellationToken = default);
     Task SelectSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task UpdateProjectAsync(ProjectUpdate request, CancellationToken cancellationToken = default);
     Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
     Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
     Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default);
     Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(bool showArchived = false, CancellationToken cancellationToken = default);
     Task<IReadOnlyList<SessionSnapshot>> ListSessionsAsync(Guid projectId, bool showArchived = false, ConversationKind? kind = null, CancellationToken cancellationToken = default);
     Task<TranscriptResult> ReadTranscriptAsync(ConversationOwner owner, TranscriptPage page, CancellationToken cancellationToken = default);
     ValueTask<IPluginRegistration> SubscribeResponsesAsync(Guid sessionId, Func<PluginResponse, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
     ValueTask<IPluginRegistration> SubscribeAllResponsesAsync(Func<PluginResponse, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
     Task<string?> ReadChatHistoryTextAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task<ModelContextSnapshot> ReadModelContextAsync(ConversationOwner owner, Guid contextId, CancellationToken cancellationToken = default);
     Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextsAsync(ConversationOwner owner, CancellationToken cancellationToken = default);
     Task<Guid> EnqueuePromptAsync(Guid sessionId, PromptInput input, CancellationToken cancellationToken = default);
     Task<DraftPreparationResult> PrepareDraftAsync(Guid sessionId, PreparedPrompt prompt, long expectedDraftRevision, CancellationToken cancellationToken = default);
     Task<SteerResult> SteerAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default);
     Task<SessionStopResult> StopAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task ResumeQueueAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task ClearQueueAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task ReconcilePromptAsync(Guid sessionId, Guid promptId, PromptResolution resolution, CancellationToken cancellationToken = default);
     Task<SessionUpdateResult> UpdateSessionAsync(SessionUpdate request, CancellationToken cancellationToken = default);
     Task<SessionCompactionResult> CompactAsync(Guid sessionId, CancellationToken cancellationToken = default);
     Task<SessionSnapshot> ForkAsync(Guid sessionId, ForkPoint point, string? title, CancellationToken cancellationToken = default);
     Task<OwnerWorkspaceSnapshot?> ReadWorkspaceAsync(ConversationOwner owner, CancellationToken cancellationToken = default);
     Task<SessionWorkspaceOutcome> StartSessionWorkspaceAsync(Guid sessionId, string? branch, string? sourceRef, CancellationToken cancellationToken = default);
     Task<SessionWorkspaceOutcome> StartSessionWorktreeAsync(Guid sessionId, string branch, string? repository, string? sourceRef, CancellationToken cancellationToken = default);
     Task<SessionWorkspaceOutcome> SelectSessionWorktreeAsync(Guid sessionId, string path, CancellationToken cancellationToken = default);
     Task<SessionRepairOutcome> RepairSessionWorkspaceAsync(Guid sessionId, string path, CancellationToken cancellationToken = default);
     Task<IBackgroundResourceObservation> ObserveBackgroundResourcesAsync(Guid? sessionId = null, CancellationToken cancellationToken = default);
     Task<BackgroundResourceSetSnapshot> ListBackgroundResourcesAsync(Guid? sessionId = null, CancellationToken cancellationToken = default);
     Task<IBackgroundOutputObservation> ObserveBackgroundOutputAsync(BackgroundResourceKey key, CancellationToken cancellationToken = default);
     Task<BackgroundOutputRead> ReadBackgroundOutputAsync(BackgroundResourceKey key, string? cursor = null, CancellationToken cancellationToken = default);
     Task<BackgroundStopResult> StopBackgroundResourceAsync(BackgroundResourceKey key, CancellationToken cancellationToken = default);
     Task<IBackgroundTerminalAttachment> AttachBackgroundTerminalAsync(BackgroundResourceKey key, CancellationToken cancellationToken = default);
}
