/*
 * Implements ISessionManager by turning every operation into a JSON-RPC request named
 * "sessions/..." on one StreamJsonRpc connection, so session, project, prompt, workspace and
 * background-resource work is carried out by the remote side. Each public method packs its
 * arguments into a small parameter record and hands it to Call for request/response methods or to
 * Subscribe for push notifications; both pass straight through to RemoteCalls. The connection and
 * the ExtensionHandlers given to the constructor are the only state, and every method shares them.
 * Three methods first receive a HandleReference and wrap its HandleId in a local object that keeps
 * talking over the same connection.
 */
namespace Taldenix.Agent.Extensions;

using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;
using System.Text.Json;

internal sealed class RemoteSessionManager : ISessionManager
{
    /// <summary>
    /// The JSON-RPC channel that every call, subscription and handle-backed wrapper in this class
    /// uses; it is set once in the constructor and never replaced.
    /// </summary>
    private JsonRpc connection;
    /// <summary>
    /// Passed only to RemoteCalls.SubscribeAsync and to each ObservationHandle; plain
    /// request/response calls and the terminal attachment never touch it.
    /// </summary>
    private ExtensionHandlers handlers;

    /// <summary>
    /// Stores both dependencies exactly as given, with no checks, so the caller decides the
    /// lifetime of the connection that every later call will use.
    /// </summary>
    public RemoteSessionManager(JsonRpc connection, ExtensionHandlers handlers)
    {
        this.connection = connection;
        this.handlers = handlers;
    }

    /// <summary>
    /// The project-session methods from here through ArchiveProjectSessionAsync all put the
    /// caller's ConversationCommandSource into the parameter record, so the remote side receives
    /// the source together with the task, session id, text or title.
    /// </summary>
    public Task<ProjectSessionStartResult> StartProjectSessionAsync(
        ConversationCommandSource source,
        string task,
        CancellationToken cancellationToken = default) =>
        this.Call<ProjectSessionStartResult>(
            "sessions/projectStart",
            new ProjectSessionStartParams(source, task),
            cancellationToken);

    /// <summary>
    /// Read, stop, resume and clear all send the same ProjectSessionParams shape (source plus
    /// session id) and differ only in the method name and the result type the reply is read into.
    /// </summary>
    public Task<SessionSnapshot> ReadProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        this.Call<SessionSnapshot>(
            "sessions/projectRead",
            new ProjectSessionParams(source, sessionId),
            cancellationToken);

    /// <summary>
    /// The steering text goes out unchanged next to the session id; the reply is read as a
    /// ProjectSessionSteerResult.
    /// </summary>
    public Task<ProjectSessionSteerResult> SteerProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        string text,
        CancellationToken cancellationToken = default) =>
        this.Call<ProjectSessionSteerResult>(
            "sessions/projectSteer",
            new ProjectSessionSteerParams(source, sessionId, text),
            cancellationToken);

    public Task<SessionStopResult> StopProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        this.Call<SessionStopResult>(
            "sessions/projectStop",
            new ProjectSessionParams(source, sessionId),
            cancellationToken);

    public Task<SessionSnapshot> ResumeProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        this.Call<SessionSnapshot>(
            "sessions/projectResume",
            new ProjectSessionParams(source, sessionId),
            cancellationToken);

    public Task<SessionClearResult> ClearProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        this.Call<SessionClearResult>(
            "sessions/projectClear",
            new ProjectSessionParams(source, sessionId),
            cancellationToken);

    /// <summary>
    /// Rename sends the new title and reads the reply as a full SessionSnapshot, so the caller gets
    /// the session's state after the change rather than a bare status.
    /// </summary>
    public Task<SessionSnapshot> RenameProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        string title,
        CancellationToken cancellationToken = default) =>
        this.Call<SessionSnapshot>(
            "sessions/projectRename",
            new ProjectSessionRenameParams(source, sessionId, title),
            cancellationToken);

    /// <summary>
    /// The interface returns a plain Task, but the request is still typed as EmptyResult; the
    /// Task&lt;EmptyResult&gt; widens to Task, so callers only observe completion or failure. Every
    /// other Task-returning method below follows the same pattern.
    /// </summary>
    public Task ArchiveProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        this.Call<EmptyResult>(
            "sessions/projectArchive",
            new ProjectSessionParams(source, sessionId),
            cancellationToken);

    /// <summary>
    /// The whole ConversationMessageRequest is nested inside SendMessageParams together with the
    /// source rather than being flattened into separate arguments.
    /// </summary>
    public Task<ConversationMessageResult> SendMessageAsync(
        ConversationCommandSource source,
        ConversationMessageRequest request,
        CancellationToken cancellationToken = default) =>
        this.Call<ConversationMessageResult>(
            "sessions/sendMessage",
            new SendMessageParams(source, request),
            cancellationToken);

    /// <summary>
    /// The expected revision is forwarded unchanged with the question id; this method does nothing
    /// with it locally.
    /// </summary>
    public Task<ConversationMessageResult> CancelQuestionAsync(
        ConversationCommandSource source,
        Guid questionId,
        long expectedRevision,
        CancellationToken cancellationToken = default) =>
        this.Call<ConversationMessageResult>(
            "sessions/cancelQuestion",
            new CancelQuestionParams(source, questionId, expectedRevision),
            cancellationToken);

    /// <summary>
    /// A read with no filter beyond the caller's source, so ConversationSourceParams carries only
    /// that one value.
    /// </summary>
    public Task<IReadOnlyList<ConversationMessageSnapshot>> ReadQuestionsAsync(
        ConversationCommandSource source,
        CancellationToken cancellationToken = default) =>
        this.Call<IReadOnlyList<ConversationMessageSnapshot>>(
            "sessions/readQuestions",
            new ConversationSourceParams(source),
            cancellationToken);

    /// <summary>
    /// showAll defaults to false and is always written into ReadPeersParams, so the request carries
    /// an explicit value even when the caller omits it.
    /// </summary>
    public Task<IReadOnlyList<ConversationPeerSnapshot>> ReadPeersAsync(
        ConversationCommandSource source,
        bool showAll = false,
        CancellationToken cancellationToken = default) =>
        this.Call<IReadOnlyList<ConversationPeerSnapshot>>(
            "sessions/readPeers",
            new ReadPeersParams(source, showAll),
            cancellationToken);

    public Task<ConversationCommandStatus> SetFocusAsync(
        ConversationCommandSource source,
        string focus,
        CancellationToken cancellationToken = default) =>
        this.Call<ConversationCommandStatus>(
            "sessions/setFocus",
            new SetFocusParams(source, focus),
            cancellationToken);

    /// <summary>
    /// The payload is a raw JsonElement passed through without inspection; relatedQuestionId stays
    /// null unless the caller links this question to an earlier one.
    /// </summary>
    public Task<HumanQuestionResult> AskHumanAsync(
        ConversationCommandSource source,
        JsonElement payload,
        Guid? relatedQuestionId = null,
        CancellationToken cancellationToken = default) =>
        this.Call<HumanQuestionResult>(
            "sessions/askHuman",
            new AskHumanParams(source, payload, relatedQuestionId),
            cancellationToken);

    /// <summary>
    /// Unlike AskHumanAsync, closing a question sends no ConversationCommandSource, only the
    /// question id and the outcome.
    /// </summary>
    public Task<HumanQuestionResult> CloseHumanQuestionAsync(
        Guid questionId,
        HumanQuestionOutcome outcome,
        CancellationToken cancellationToken = default) =>
        this.Call<HumanQuestionResult>(
            "sessions/closeHumanQuestion",
            new CloseHumanQuestionParams(questionId, outcome),
            cancellationToken);

    /// <summary>
    /// RemoteCalls.NoParameters stands in for the request object on every method that has no
    /// arguments, so all argument-free calls share one request shape.
    /// </summary>
    public Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(
        CancellationToken cancellationToken = default) =>
        this.Call<IReadOnlyList<HumanQuestionSnapshot>>(
            "sessions/readOpenHumanQuestions",
            RemoteCalls.NoParameters,
            cancellationToken);

    public Task<ProjectSnapshot> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Call<ProjectSnapshot>("sessions/getProject", new ProjectIdParams(projectId), cancellationToken);

    public Task<ProjectConfiguration> GetProjectConfigurationAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Call<ProjectConfiguration>("sessions/getProjectConfiguration", new ProjectIdParams(projectId), cancellationToken);

    /// <summary>
    /// The result type is nullable, so a null reply passes straight back to the caller instead of
    /// being treated as an error here.
    /// </summary>
    public Task<SessionSnapshot?> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<SessionSnapshot?>("sessions/getSession", new SessionIdParams(sessionId), cancellationToken);

    /// <summary>
    /// Returns the remote side's yes/no answer directly, with no local caching, so two calls can
    /// disagree if the session changes in between.
    /// </summary>
    public Task<bool> IsSessionOpenAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<bool>("sessions/isSessionOpen", new SessionIdParams(sessionId), cancellationToken);

    public Task<SessionSelection> GetSelectionAsync(CancellationToken cancellationToken = default)
        => Call<SessionSelection>("sessions/getSelection", RemoteCalls.NoParameters, cancellationToken);

    public Task<IReadOnlyList<SessionSnapshot>> ListAllSessionsAsync(CancellationToken cancellationToken = default)
        => Call<IReadOnlyList<SessionSnapshot>>("sessions/listAllSessions", RemoteCalls.NoParameters, cancellationToken);

    /// <summary>
    /// Subscribe sends a subscription request and returns an IPluginRegistration; the callback
    /// receives ProjectChanged values, and RemoteCalls.SubscribeAsync is given the handlers to
    /// deliver them.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeProjectsAsync(Func<ProjectChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => Subscribe<ProjectChanged>("sessions/subscribeProjects", RemoteCalls.NoParameters, callback, cancellationToken);

    /// <summary>
    /// Same subscription path as SubscribeProjectsAsync; only the method name and the
    /// SessionChanged payload type differ.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeSessionsAsync(Func<SessionChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => Subscribe<SessionChanged>("sessions/subscribeSessions", RemoteCalls.NoParameters, callback, cancellationToken);

    public ValueTask<IPluginRegistration> SubscribeSelectionAsync(Func<SessionSelection, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => Subscribe<SessionSelection>("sessions/subscribeSelection", RemoteCalls.NoParameters, callback, cancellationToken);

    /// <summary>
    /// RequestParams&lt;T&gt; wraps the caller's whole request object, which is how add,
    /// update-project and update-session send their payloads.
    /// </summary>
    public Task<ProjectSnapshot> AddProjectAsync(ProjectCreate request, CancellationToken cancellationToken = default)
        => Call<ProjectSnapshot>("sessions/addProject", new RequestParams<ProjectCreate>(request), cancellationToken);

    public Task<SessionSnapshot> CreateSessionAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Call<SessionSnapshot>("sessions/createSession", new ProjectIdParams(projectId), cancellationToken);

    /// <summary>
    /// Selecting a session returns no data; whether the selection changed can be observed through
    /// SubscribeSelectionAsync or GetSelectionAsync.
    /// </summary>
    public Task SelectSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/selectSession", new SessionIdParams(sessionId), cancellationToken);

    public Task UpdateProjectAsync(ProjectUpdate request, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/updateProject", new RequestParams<ProjectUpdate>(request), cancellationToken);

    public Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/archiveProject", new ProjectIdParams(projectId), cancellationToken);

    public Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/restoreProject", new ProjectIdParams(projectId), cancellationToken);

    public Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/deleteProject", new ProjectIdParams(projectId), cancellationToken);

    public Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/archiveSession", new SessionIdParams(sessionId), cancellationToken);

    public Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/restoreSession", new SessionIdParams(sessionId), cancellationToken);

    public Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/deleteSession", new SessionIdParams(sessionId), cancellationToken);

    /// <summary>
    /// showArchived defaults to false, so archived projects are requested only when the caller asks
    /// for them explicitly.
    /// </summary>
    public Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(bool showArchived = false, CancellationToken cancellationToken = default)
        => Call<IReadOnlyList<ProjectSnapshot>>("sessions/listProjects", new ShowArchivedParams(showArchived), cancellationToken);

    /// <summary>
    /// kind may be null and is sent as null inside ListSessionsParams; this class adds no filter of
    /// its own.
    /// </summary>
    public Task<IReadOnlyList<SessionSnapshot>> ListSessionsAsync(Guid projectId, bool showArchived = false, ConversationKind? kind = null, CancellationToken cancellationToken = default)
        => Call<IReadOnlyList<SessionSnapshot>>("sessions/listSessions", new ListSessionsParams(projectId, showArchived, kind), cancellationToken);

    /// <summary>
    /// The owner and page are sent together, so paging through a transcript means calling again
    /// with the next TranscriptPage.
    /// </summary>
    public Task<TranscriptResult> ReadTranscriptAsync(ConversationOwner owner, TranscriptPage page, CancellationToken cancellationToken = default)
        => Call<TranscriptResult>("sessions/readTranscript", new ReadTranscriptParams(owner, page), cancellationToken);

    /// <summary>
    /// The per-session subscription sends the session id as its request, while
    /// SubscribeAllResponsesAsync sends NoParameters; both deliver PluginResponse values to the
    /// callback.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeResponsesAsync(Guid sessionId, Func<PluginResponse, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => Subscribe<PluginResponse>("sessions/subscribeResponses", new SessionIdParams(sessionId), callback, cancellationToken);

    public ValueTask<IPluginRegistration> SubscribeAllResponsesAsync(Func<PluginResponse, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => Subscribe<PluginResponse>("sessions/subscribeAllResponses", RemoteCalls.NoParameters, callback, cancellationToken);

    /// <summary>
    /// Nullable result; a null reply is returned to the caller as is.
    /// </summary>
    public Task<string?> ReadChatHistoryTextAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<string?>("sessions/readChatHistoryText", new SessionIdParams(sessionId), cancellationToken);

    public Task<ModelContextSnapshot> ReadModelContextAsync(ConversationOwner owner, Guid contextId, CancellationToken cancellationToken = default)
        => Call<ModelContextSnapshot>("sessions/readModelContext", new ModelContextParams(owner, contextId), cancellationToken);

    public Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextsAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
        => Call<IReadOnlyList<ExecutionContextSnapshot>>("sessions/listExecutionContexts", new OwnerParams(owner), cancellationToken);

    /// <summary>
    /// The returned Guid is produced by the remote side, and it is the id the caller later passes
    /// to SteerAsync or ReconcilePromptAsync.
    /// </summary>
    public Task<Guid> EnqueuePromptAsync(Guid sessionId, PromptInput input, CancellationToken cancellationToken = default)
        => Call<Guid>("sessions/enqueuePrompt", new EnqueuePromptParams(sessionId, input), cancellationToken);

    /// <summary>
    /// expectedDraftRevision travels with the prompt in PrepareDraftParams; the outcome is read as
    /// a DraftPreparationResult.
    /// </summary>
    public Task<DraftPreparationResult> PrepareDraftAsync(Guid sessionId, PreparedPrompt prompt, long expectedDraftRevision, CancellationToken cancellationToken = default)
        => Call<DraftPreparationResult>("sessions/prepareDraft", new PrepareDraftParams(sessionId, prompt, expectedDraftRevision), cancellationToken);

    public Task<SteerResult> SteerAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default)
        => Call<SteerResult>("sessions/steer", new PromptParams(sessionId, promptId), cancellationToken);

    public Task<SessionStopResult> StopAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<SessionStopResult>("sessions/stop", new SessionIdParams(sessionId), cancellationToken);

    public Task ResumeQueueAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/resumeQueue", new SessionIdParams(sessionId), cancellationToken);

    public Task ClearQueueAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<EmptyResult>("sessions/clearQueue", new SessionIdParams(sessionId), cancellationToken);

    /// <summary>
    /// Sends the session id, the prompt id and the chosen resolution in one record and expects no
    /// data back.
    /// </summary>
    public Task ReconcilePromptAsync(Guid sessionId, Guid promptId, PromptResolution resolution, CancellationToken cancellationToken = default)
        => Call<EmptyResult>(
            "sessions/reconcilePrompt",
            new ReconcilePromptParams(sessionId, promptId, resolution),
            cancellationToken);

    public Task<SessionUpdateResult> UpdateSessionAsync(SessionUpdate request, CancellationToken cancellationToken = default)
        => Call<SessionUpdateResult>("sessions/updateSession", new RequestParams<SessionUpdate>(request), cancellationToken);

    public Task<SessionCompactionResult> CompactAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => Call<SessionCompactionResult>("sessions/compact", new SessionIdParams(sessionId), cancellationToken);

    /// <summary>
    /// title is optional and forwarded as null when absent; the reply is read as the
    /// SessionSnapshot of the new forked session.
    /// </summary>
    public Task<SessionSnapshot> ForkAsync(Guid sessionId, ForkPoint point, string? title, CancellationToken cancellationToken = default)
        => Call<SessionSnapshot>("sessions/fork", new ForkParams(sessionId, point, title), cancellationToken);

    public Task<OwnerWorkspaceSnapshot?> ReadWorkspaceAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
        => Call<OwnerWorkspaceSnapshot?>("sessions/readWorkspace", new OwnerParams(owner), cancellationToken);

    /// <summary>
    /// Here both the branch and the source ref may be null, whereas StartSessionWorktreeAsync
    /// requires a branch and also accepts an optional repository.
    /// </summary>
    public Task<SessionWorkspaceOutcome> StartSessionWorkspaceAsync(
        Guid sessionId,
        string? branch,
        string? sourceRef,
        CancellationToken cancellationToken = default)
        => Call<SessionWorkspaceOutcome>(
            "sessions/startWorkspace",
            new StartWorkspaceParams(sessionId, branch, sourceRef),
            cancellationToken);

    public Task<SessionWorkspaceOutcome> StartSessionWorktreeAsync(
        Guid sessionId,
        string branch,
        string? repository,
        string? sourceRef,
        CancellationToken cancellationToken = default)
        => Call<SessionWorkspaceOutcome>(
            "sessions/startWorktree",
            new StartWorktreeParams(sessionId, branch, repository, sourceRef),
            cancellationToken);

    /// <summary>
    /// Selecting and repairing both send a session id and a path, but the replies are read as
    /// different outcome types.
    /// </summary>
    public Task<SessionWorkspaceOutcome> SelectSessionWorktreeAsync(Guid sessionId, string path, CancellationToken cancellationToken = default)
        => Call<SessionWorkspaceOutcome>(
            "sessions/selectWorktree",
            new SessionPathParams(sessionId, path),
            cancellationToken);

    public Task<SessionRepairOutcome> RepairSessionWorkspaceAsync(Guid sessionId, string path, CancellationToken cancellationToken = default)
        => Call<SessionRepairOutcome>(
            "sessions/repairWorkspace",
            new RepairWorkspaceParams(sessionId, path),
            cancellationToken);

    /// <summary>
    /// A null sessionId is sent inside BackgroundSessionParams unchanged; the remote reply is a
    /// handle rather than the data itself.
    /// </summary>
    public async Task<IBackgroundResourceObservation> ObserveBackgroundResourcesAsync(Guid? sessionId = null, CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) lets the rest of the method resume on any thread, since it only
        // builds wrapper objects and does not depend on the caller's context.
        var observation = await Call<HandleReference>("sessions/observeBackgroundResources", new BackgroundSessionParams(sessionId), cancellationToken).ConfigureAwait(false);
        // The returned HandleId is wrapped in an ObservationHandle that receives the connection
        // and handlers, and the observation gets the same connection, so later reads go through
        // the same channel.
        return new RemoteResourceObservation(connection, new ObservationHandle(connection, handlers, observation.HandleId));
    }

    public Task<BackgroundResourceSetSnapshot> ListBackgroundResourcesAsync(Guid? sessionId = null, CancellationToken cancellationToken = default)
        => Call<BackgroundResourceSetSnapshot>("sessions/listBackgroundResources", new BackgroundSessionParams(sessionId), cancellationToken);

    /// <summary>
    /// Same two-step shape as ObserveBackgroundResourcesAsync: request a handle keyed by the
    /// resource, then wrap it in a local observation object.
    /// </summary>
    public async Task<IBackgroundOutputObservation> ObserveBackgroundOutputAsync(
        BackgroundResourceKey key,
        CancellationToken cancellationToken = default)
    {
        var observation = await Call<HandleReference>(
            "sessions/observeBackgroundOutput",
            new BackgroundKeyParams(key),
            cancellationToken).ConfigureAwait(false);
        // Only the wrapper type differs from the resource observation; the handle is built from
        // the same connection, handlers and HandleId.
        return new RemoteOutputObservation(connection, new ObservationHandle(connection, handlers, observation.HandleId));
    }

    /// <summary>
    /// cursor defaults to null and is sent in BackgroundReadParams; a caller reading output in
    /// pieces passes whatever position the previous BackgroundOutputRead gave it.
    /// </summary>
    public Task<BackgroundOutputRead> ReadBackgroundOutputAsync(
        BackgroundResourceKey key,
        string? cursor = null,
        CancellationToken cancellationToken = default) => Call<BackgroundOutputRead>(
            "sessions/readBackgroundOutput",
            new BackgroundReadParams(key, cursor),
            cancellationToken);

    public Task<BackgroundStopResult> StopBackgroundResourceAsync(
        BackgroundResourceKey key,
        CancellationToken cancellationToken = default) => Call<BackgroundStopResult>(
            "sessions/stopBackgroundResource",
            new BackgroundKeyParams(key),
            cancellationToken);

    /// <summary>
    /// The terminal attachment also starts by requesting a handle, but it is not wrapped in an
    /// ObservationHandle.
    /// </summary>
    public async Task<IBackgroundTerminalAttachment> AttachBackgroundTerminalAsync(BackgroundResourceKey key, CancellationToken cancellationToken = default)
    {
        var attachment = await Call<HandleReference>("sessions/attachBackgroundTerminal", new BackgroundKeyParams(key), cancellationToken).ConfigureAwait(false);
        // The wrapper gets the connection, the raw HandleId and the original key, but not the
        // handlers.
        return new RemoteTerminalAttachment(connection, attachment.HandleId, key);
    }

    /// <summary>
    /// The single path for request/response calls: the method name and request object go to
    /// RemoteCalls.InvokeAsync on the stored connection, and the reply is read as T.
    /// </summary>
    private Task<T> Call<T>(string method, object? request, CancellationToken cancellationToken) =>
        RemoteCalls.InvokeAsync<T>(connection, method, request, cancellationToken);

    /// <summary>
    /// The single path for subscriptions: unlike Call, it also passes the handlers, and it returns
    /// the registration produced by RemoteCalls.SubscribeAsync.
    /// </summary>
    private ValueTask<IPluginRegistration> Subscribe<T>(string method, object? request, Func<T, CancellationToken, ValueTask> callback, CancellationToken cancellationToken) =>
        RemoteCalls.SubscribeAsync<T>(connection, handlers, method, request, callback, cancellationToken);
}
