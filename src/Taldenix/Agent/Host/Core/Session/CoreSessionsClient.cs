/*
 * Exposes the Core session, project, transcript, background-resource, worker and question
 * operations to plugin code by forwarding each ICoreSessions call to whatever service instance the
 * CoreServiceHandle supplies. Nearly every method builds a lambda that calls the same-named member
 * on that service with the captured arguments and the token the handle passes in. The lambda wraps
 * the returned Task in a ValueTask to fit the handle's delegate shape, and the method turns the
 * handle's ValueTask back into a Task with AsTask. GetSelectionAsync instead goes through
 * CoreServiceWait, and it is the only user of the notifier and the TimeProvider. Process-start
 * tickets are the one piece of shared mutable state: BeginProcessStartAsync stores a retention per
 * ticket id, ReadAdmittedProcessPolicyAsync runs inside it, and EndProcessStartAsync removes and
 * disposes it, so calls must follow that Begin, Read, End order.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// A plugin-held client whose every operation resolves the current
/// Core service through a retained handle.
/// </summary>
public sealed class CoreSessionsClient : ICoreSessions
{
    /// <summary>
    /// The client keeps no service reference of its own; every call gets its service instance from
    /// this handle, through InvokeAsync, InvokeRetainingAsync or InvokeWithinAsync.
    /// </summary>
    private readonly CoreServiceHandle<ICoreSessions> sessions;
    /// <summary>
    /// Read only by GetSelectionAsync, where it is handed to CoreServiceWait together with the
    /// handle and the clock; no other method uses it.
    /// </summary>
    private readonly IChangeNotifier publication;
    /// <summary>
    /// Clock passed to CoreServiceWait in GetSelectionAsync and nowhere else, so whatever
    /// TimeProvider the constructor receives is the one that wait uses.
    /// </summary>
    private readonly TimeProvider time;

    /// <summary>
    /// Assigns the three dependencies as given, without checks; all three fields are readonly, so
    /// these instances serve the client for its whole lifetime.
    /// </summary>
    public CoreSessionsClient(
        CoreServiceHandle<ICoreSessions> sessions,
        IChangeNotifier publication,
        TimeProvider time)
    {
        this.sessions = sessions;
        this.publication = publication;
        this.time = time;
    }

    /// <summary>
    /// The plugin id, command source and task text are captured by the lambda and forwarded
    /// unchanged. The caller's cancellationToken goes to the handle, while the service receives the
    /// token the handle supplies to the lambda.
    /// </summary>
    public Task<ProjectSessionStartResult> StartProjectSessionAsync(
        string pluginId,
        ConversationCommandSource source,
        string task,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ProjectSessionStartResult>(
                service.StartProjectSessionAsync(pluginId, source, task, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Returns the service's snapshot as-is. Most members below repeat this pattern: new
    /// ValueTask&lt;T&gt;(Task&lt;T&gt;) adapts the service call to the handle's delegate, and
    /// AsTask converts the handle's result back to the Task the interface promises.
    /// </summary>
    public Task<SessionSnapshot> ReadProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSnapshot>(
                service.ReadProjectSessionAsync(source, sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Unlike the read above, steering also carries the plugin id, so the service receives both the
    /// plugin and the source of the steer. The text is passed unmodified, with no trimming or empty
    /// check here.
    /// </summary>
    public Task<ProjectSessionSteerResult> SteerProjectSessionAsync(
        string pluginId,
        ConversationCommandSource source,
        Guid sessionId,
        string text,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ProjectSessionSteerResult>(service.SteerProjectSessionAsync(
                pluginId,
                source,
                sessionId,
                text,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Stop, resume and clear share one shape: a source and a session id go in, and the service
    /// result comes out, with no local state touched.
    /// </summary>
    public Task<SessionStopResult> StopProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionStopResult>(
                service.StopProjectSessionAsync(source, sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Resume yields a SessionSnapshot, the same type ReadProjectSessionAsync returns, and hands it
    /// back untouched.
    /// </summary>
    public Task<SessionSnapshot> ResumeProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSnapshot>(
                service.ResumeProjectSessionAsync(source, sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Returns SessionClearResult, the same type as ClearSessionAsync further down, which takes
    /// only the session id and no command source.
    /// </summary>
    public Task<SessionClearResult> ClearProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionClearResult>(
                service.ClearProjectSessionAsync(source, sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The new title is forwarded as given; this client checks neither its length nor whether it is
    /// empty.
    /// </summary>
    public Task<SessionSnapshot> RenameProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        string title,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSnapshot>(service.RenameProjectSessionAsync(
                source,
                sessionId,
                title,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// There is no result to carry, so the lambda wraps the service Task in the non-generic
    /// ValueTask.
    /// </summary>
    public Task ArchiveProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(
                service.ArchiveProjectSessionAsync(source, sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The caller's collection instance is captured and handed on; the client does not copy it.
    /// </summary>
    public Task ReportClearParticipantsAsync(
        IReadOnlyCollection<string> pluginIds,
        long catalogRevision,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ReportClearParticipantsAsync(
                pluginIds,
                catalogRevision,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Single-id counterpart of ReportClearParticipantsAsync. Both pass the catalog revision
    /// through unchanged, and the client neither compares nor tracks revisions.
    /// </summary>
    public Task ForgetClearParticipantAsync(
        string pluginId,
        long catalogRevision,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ForgetClearParticipantAsync(
                pluginId,
                catalogRevision,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Preview and clear take only the session id. Nothing links the two calls in this client: a
    /// preview result is not cached, and it is not checked before ClearSessionAsync.
    /// </summary>
    public Task<ClearPreview> PreviewClearAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ClearPreview>(service.PreviewClearAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Id-only clear; compare ClearProjectSessionAsync, which also passes a command source.
    /// </summary>
    public Task<SessionClearResult> ClearSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionClearResult>(service.ClearSessionAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The worker authority is required and non-nullable here, unlike most worker methods lower
    /// down, where it is nullable and defaults to null.
    /// </summary>
    public Task<BackgroundWorkerSnapshot> RestoreBackgroundWorkerAsync(
        Guid workerId,
        WorkerCommandAuthority authority,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<BackgroundWorkerSnapshot>(
                service.RestoreBackgroundWorkerAsync(workerId, authority, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Adds no behaviour of its own; the project id reaches the service unchanged and the
    /// ProjectSnapshot comes back as produced.
    /// </summary>
    public Task<ProjectSnapshot> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ProjectSnapshot>(service.GetProjectAsync(projectId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Forwards the same project id as GetProjectAsync but to the configuration member, returning a
    /// ProjectConfiguration instead of a snapshot.
    /// </summary>
    public Task<ProjectConfiguration> GetProjectConfigurationAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ProjectConfiguration>(
                service.GetProjectConfigurationAsync(projectId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Reads one session by id. ReadSessionSnapshotAsync further down forwards the same kind of id
    /// to a different service member and requires a token.
    /// </summary>
    public Task<SessionSnapshot> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSnapshot>(service.GetSessionAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    ///     Reads the landing selection through <see cref="CoreServiceWait"/>,
    ///     which also observes the Core publication.
    /// </summary>
    public Task<SessionSelection> GetSelectionAsync(CancellationToken cancellationToken = default)
    {
        // This is the only method that bypasses sessions.InvokeAsync. CoreServiceWait.InvokeAsync
        // receives the handle, notifier and clock and already returns a Task, so no AsTask is
        // applied, and the caller's cancellationToken is passed straight to it.
        return CoreServiceWait.InvokeAsync(
            sessions,
            publication,
            time,
            (service, token) => new ValueTask<SessionSelection>(service.GetSelectionAsync(token)),
            cancellationToken);
    }

    /// <summary>
    /// The list is returned as the service produced it; the client neither copies nor sorts the
    /// sessions.
    /// </summary>
    public Task<IReadOnlyList<SessionSnapshot>> ListAllSessionsAsync(
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<SessionSnapshot>>(service.ListAllSessionsAsync(token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The ProjectCreate request object is passed through whole, and this client does not validate
    /// it.
    /// </summary>
    public Task<ProjectSnapshot> AddProjectAsync(
        ProjectCreate request,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ProjectSnapshot>(service.AddProjectAsync(request, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Creates a session under the given project id and hands back the service's snapshot of it.
    /// </summary>
    public Task<SessionSnapshot> CreateSessionAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSnapshot>(service.CreateSessionAsync(projectId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The outcome object comes back uninterpreted; the client keeps no selection state of its own
    /// to update.
    /// </summary>
    public Task<SessionSelectionOutcome> SelectSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSelectionOutcome>(service.SelectSessionAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// No result is returned, so a caller that wants the updated state has to read it back, for
    /// example with GetProjectAsync.
    /// </summary>
    public Task UpdateProjectAsync(
        ProjectUpdate request,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.UpdateProjectAsync(request, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The position integer is forwarded without range checks, so a negative or oversized value
    /// reaches the service as given.
    /// </summary>
    public Task<RosterReorderResult> ReorderProjectAsync(
        Guid projectId,
        int position,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<RosterReorderResult>(
                service.ReorderProjectAsync(projectId, position, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Same as ReorderProjectAsync but keyed by session id; the two share the RosterReorderResult
    /// type.
    /// </summary>
    public Task<RosterReorderResult> ReorderSessionAsync(
        Guid sessionId,
        int position,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<RosterReorderResult>(
                service.ReorderSessionAsync(sessionId, position, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Archive, restore and delete, first for projects and then for sessions, are six identical
    /// void forwarders that differ only in the service member and id they pass.
    /// </summary>
    public Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ArchiveProjectAsync(projectId, token)),
            cancellationToken).AsTask();

    public Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.RestoreProjectAsync(projectId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Delete is forwarded like archive, and the client holds no project cache that would need
    /// invalidating afterwards.
    /// </summary>
    public Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.DeleteProjectAsync(projectId, token)),
            cancellationToken).AsTask();

    public Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ArchiveSessionAsync(sessionId, token)),
            cancellationToken).AsTask();

    public Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.RestoreSessionAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// No local cleanup follows a delete. In particular, startTickets is keyed by ticket id, not
    /// session id, and is left untouched.
    /// </summary>
    public Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.DeleteSessionAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// showArchived defaults to false and is forwarded even when left at its default, so the
    /// service always receives an explicit flag.
    /// </summary>
    public Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(
        bool showArchived = false,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<ProjectSnapshot>>(
                service.ListProjectsAsync(showArchived, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// kind is nullable and defaults to null; a null is passed on as null rather than replaced with
    /// some default kind.
    /// </summary>
    public Task<IReadOnlyList<SessionSnapshot>> ListSessionsAsync(
        Guid projectId,
        bool showArchived = false,
        ConversationKind? kind = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<SessionSnapshot>>(
                service.ListSessionsAsync(projectId, showArchived, kind, token)),
            cancellationToken).AsTask();

    // ----------------------------------------------------------------
    // Turn and transcript
    // ----------------------------------------------------------------

    public Task<TranscriptResult> ReadTranscriptAsync(
        ConversationOwner owner,
        TranscriptPage page,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<TranscriptResult>(service.ReadTranscriptAsync(owner, page, token)),
            cancellationToken).AsTask();
    /// <summary>
    /// The string? result is returned exactly as the service produced it. A null result reaches the
    /// caller unchanged rather than becoming an empty string.
    /// </summary>
    public Task<string?> ReadChatHistoryTextAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<string?>(service.ReadChatHistoryTextAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The nullable snapshot passes through the same way, so callers must handle a null.
    /// </summary>
    public Task<ModelContextSnapshot?> ReadModelContextAsync(ConversationOwner owner, Guid contextId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ModelContextSnapshot?>(service.ReadModelContextAsync(owner, contextId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The ConversationOwner value is captured as given; the list comes back without copying.
    /// </summary>
    public Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextsAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<ExecutionContextSnapshot>>(service.ListExecutionContextsAsync(owner, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The returned Guid is not recorded here, because the client keeps no per-prompt state.
    /// </summary>
    public Task<Guid> EnqueuePromptAsync(
        Guid sessionId,
        PromptInput input,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.EnqueuePromptAsync(sessionId, input, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Same as EnqueuePromptAsync with a feature id between session id and input, in the order the
    /// service member takes them.
    /// </summary>
    public Task<Guid> EnqueueFeaturePromptAsync(
        Guid sessionId,
        string featureId,
        PromptInput input,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.EnqueueFeaturePromptAsync(
                sessionId,
                featureId,
                input,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Both the session id and the prompt id are forwarded without being checked against anything
    /// held locally.
    /// </summary>
    public Task<SteerResult> SteerAsync(
        Guid sessionId,
        Guid promptId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SteerResult>(service.SteerAsync(sessionId, promptId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Stops by session id alone, without the command source that StopProjectSessionAsync carries;
    /// both return SessionStopResult.
    /// </summary>
    public Task<SessionStopResult> StopAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionStopResult>(service.StopAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// ResumeQueueAsync and ClearQueueAsync are void forwarders. The client holds no queue, so
    /// every queue operation acts only on the service.
    /// </summary>
    public Task ResumeQueueAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ResumeQueueAsync(sessionId, token)),
            cancellationToken).AsTask();

    public Task ClearQueueAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ClearQueueAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The resolution value travels with both ids, in the order session, prompt, resolution, in
    /// both the client and service signatures.
    /// </summary>
    public Task ReconcilePromptAsync(
        Guid sessionId,
        Guid promptId,
        PromptResolution resolution,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ReconcilePromptAsync(
                sessionId,
                promptId,
                resolution,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The whole SessionUpdate request is forwarded, and the SessionUpdateResult is returned
    /// untouched.
    /// </summary>
    public Task<SessionUpdateResult> UpdateSessionAsync(
        SessionUpdate request,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionUpdateResult>(service.UpdateSessionAsync(request, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Compaction is requested per session id, and the service's SessionCompactionResult is
    /// returned directly.
    /// </summary>
    public Task<SessionCompactionResult> CompactAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionCompactionResult>(service.CompactAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The int result is passed back unchanged; the client does no arithmetic with it.
    /// </summary>
    public Task<int> LoadOlderMessagesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<int>(service.LoadOlderMessagesAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The command text is forwarded as given, including empty or whitespace-only strings.
    /// </summary>
    public Task RecordCommandAsync(
        Guid sessionId,
        string text,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.RecordCommandAsync(sessionId, text, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Counterpart of LoadOlderMessagesAsync, with the same int result type, also passed through
    /// without change.
    /// </summary>
    public Task<int> ReleaseOlderMessagesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<int>(service.ReleaseOlderMessagesAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Returns the full message list; unlike ReadTranscriptAsync, this member takes no paging
    /// argument.
    /// </summary>
    public Task<IReadOnlyList<ChatMessage>> ReadAllMessagesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<ChatMessage>>(service.ReadAllMessagesAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Three identifiers reach the service in the order owner, holder id, preview id. Swapping the
    /// two Guids would still compile, so call sites must keep that order.
    /// </summary>
    public Task<AttachmentPreview> ReadAttachmentPreviewAsync(
        ConversationOwner owner,
        Guid holderId,
        Guid previewId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<AttachmentPreview>(service.ReadAttachmentPreviewAsync(
                owner,
                holderId,
                previewId,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The path string is forwarded with no normalisation, and the bool answer is the service's.
    /// </summary>
    public Task<bool> HasAttachmentGrantAsync(
        Guid sessionId,
        string path,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<bool>(service.HasAttachmentGrantAsync(sessionId, path, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The fork point and title are forwarded as given, and the service's snapshot is returned
    /// unchanged.
    /// </summary>
    public Task<SessionSnapshot> ForkAsync(
        Guid sessionId,
        ForkPoint point,
        string title,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSnapshot>(service.ForkAsync(
                sessionId,
                point,
                title,
                token)),
            cancellationToken).AsTask();

    // ----------------------------------------------------------------
    // Background resources
    // ----------------------------------------------------------------

    public Task<IBackgroundResourceObservation> ObserveBackgroundResourcesAsync(
        Guid? sessionId = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IBackgroundResourceObservation>(service.ObserveBackgroundResourcesAsync(
                sessionId,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// sessionId is a nullable Guid that defaults to null and is forwarded as null when omitted;
    /// ObserveBackgroundResourcesAsync above handles it the same way.
    /// </summary>
    public Task<BackgroundResourceSetSnapshot> ListBackgroundResourcesAsync(
        Guid? sessionId = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<BackgroundResourceSetSnapshot>(
                service.ListBackgroundResourcesAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The observation object comes straight from the service; the client neither tracks nor
    /// disposes it.
    /// </summary>
    public Task<IBackgroundOutputObservation> ObserveBackgroundOutputAsync(
        BackgroundResourceKey key,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IBackgroundOutputObservation>(
                service.ObserveBackgroundOutputAsync(key, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// cursor defaults to null and is forwarded as given. The client stores no cursor between
    /// reads, so a caller paging through output supplies the position itself.
    /// </summary>
    public Task<BackgroundOutputRead> ReadBackgroundOutputAsync(
        BackgroundResourceKey key,
        string? cursor = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<BackgroundOutputRead>(
                service.ReadBackgroundOutputAsync(key, cursor, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Stops the resource named by the key and returns the service's result; the client closes no
    /// observation or attachment of its own.
    /// </summary>
    public Task<BackgroundStopResult> StopBackgroundResourceAsync(
        BackgroundResourceKey key,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<BackgroundStopResult>(
                service.StopBackgroundResourceAsync(key, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The terminal attachment is handed straight to the caller; this client keeps no reference to
    /// it.
    /// </summary>
    public Task<IBackgroundTerminalAttachment> AttachBackgroundTerminalAsync(
        BackgroundResourceKey key,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IBackgroundTerminalAttachment>(
                service.AttachBackgroundTerminalAsync(key, token)),
            cancellationToken).AsTask();

    // ----------------------------------------------------------------
    // Project launch resolution and process-start admission
    // ----------------------------------------------------------------

    public Task<ProjectResolution> ResolveProjectIdAsync(
        Guid? projectId,
        Guid? sessionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ProjectResolution>(service.ResolveProjectIdAsync(
                projectId,
                sessionId,
                token)),
            cancellationToken).AsTask();

    // The ticket outlives the call that obtains it: each ticket retains the
    // Core version it was begun on, and EndProcessStartAsync releases that
    // retention once the ticket has ended.
    private readonly ConcurrentDictionary<Guid, CoreServiceRetention> startTickets = new();

    /// <summary>
    /// cancellationToken has no default and sits before the two optional store arguments, so every
    /// caller must pass one. InvokeRetainingAsync is the only handle call here that returns a
    /// retention together with the result.
    /// </summary>
    public async Task<ProcessStartTicket> BeginProcessStartAsync(
        HostScopeTarget scope,
        CancellationToken cancellationToken,
        string? storePluginId = null,
        string? sharedTemporaryStorePath = null)
    {
        // The handle's result is deconstructed into the ticket and its retention. The store plugin
        // id and shared temporary path are forwarded as given, including null.
        var (ticket, retention) = await sessions.InvokeRetainingAsync(
            (service, token) => new ValueTask<ProcessStartTicket>(service.BeginProcessStartAsync(
                scope,
                token,
                storePluginId,
                sharedTemporaryStorePath)),
            cancellationToken).ConfigureAwait(false);
        // The ticket is what the service returned and the retention keeps its service version
        // alive. The retention is owned by this client from here on, and EndProcessStartAsync is
        // the only place that disposes it.
        // The entry is stored only after the awaited start completes. If the start throws or is
        // cancelled, nothing is added, so ReadAdmittedProcessPolicyAsync and EndProcessStartAsync
        // treat the id as unknown. The indexer assigns rather than adds, so a repeated id replaces
        // the stored retention.
        startTickets[ticket.Id] = retention;
        // The same ticket object is returned. Its Id is the key that
        // ReadAdmittedProcessPolicyAsync and EndProcessStartAsync look up.
        return ticket;
    }

    /// <summary>
    /// Valid only between BeginProcessStartAsync and EndProcessStartAsync for the same id, because
    /// the lookup below succeeds only while a retention is stored for it.
    /// </summary>
    public Task<ExecutionPolicy?> ReadAdmittedProcessPolicyAsync(
        Guid ticketId,
        CancellationToken cancellationToken)
    {
        // An unknown id yields a faulted Task carrying ObjectDisposedException rather than a
        // synchronous throw, so callers see it on await. For example, calling this after
        // EndProcessStartAsync(id) has removed the entry, or with the id of a begin that was
        // cancelled, fails this way.
        if (!startTickets.TryGetValue(ticketId, out var retention))
            return Task.FromException<ExecutionPolicy?>(
                new ObjectDisposedException(nameof(ProcessStartTicket)));
        // InvokeWithinAsync runs the delegate within the stored retention, instead of the plain
        // InvokeAsync path every other forwarder uses, so the read goes through the same retention
        // the begin produced.
        return sessions.InvokeWithinAsync(
            retention,
            (service, token) => new ValueTask<ExecutionPolicy?>(service.ReadAdmittedProcessPolicyAsync(ticketId, token)),
            cancellationToken).AsTask();
    }

    /// <summary>
    /// Takes no cancellation token, and the inner call passes CancellationToken.None, so a caller
    /// cannot cancel the ending of a ticket.
    /// </summary>
    public async Task EndProcessStartAsync(Guid ticketId)
    {
        // TryRemove makes ending idempotent: a second call, or a call for an id never begun, finds
        // nothing and returns a completed task without touching the service. Only the caller that
        // wins the removal continues, so the retention is disposed at most once.
        if (!startTickets.TryRemove(ticketId, out var retention)) return;
        // The using block disposes the retention after the service's end call finishes, and also
        // when that call throws. Either way, the entry is already gone from the dictionary.
        using (retention)
        {
            // The end call runs within the retention before it is disposed; reversing the order
            // would dispose the retention this call is meant to run inside.
            await sessions.InvokeWithinAsync(
                retention,
                (service, _) => new ValueTask(service.EndProcessStartAsync(ticketId)),
                CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Requires a token, with no default, and returns the service's bool as-is.
    /// </summary>
    public Task<bool> PublishScopeAsync(
        HostScopeTarget target,
        CancellationToken cancellationToken)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<bool>(service.PublishScopeAsync(target, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Overload of the earlier ReadTranscriptAsync that adds a nullable toolFeature and requires a
    /// token. Even with a null toolFeature it calls the four-argument service overload, not the
    /// three-argument one.
    /// </summary>
    public Task<TranscriptResult> ReadTranscriptAsync(
        ConversationOwner owner,
        TranscriptPage page,
        string? toolFeature,
        CancellationToken cancellationToken)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<TranscriptResult>(service.ReadTranscriptAsync(owner, page, toolFeature, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Requires a token, unlike GetSessionAsync, and forwards to the service's own
    /// ReadSessionSnapshotAsync rather than to GetSessionAsync.
    /// </summary>
    public Task<SessionSnapshot> ReadSessionSnapshotAsync(Guid sessionId, CancellationToken cancellationToken)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionSnapshot>(service.ReadSessionSnapshotAsync(sessionId, token)),
            cancellationToken).AsTask();

    // ----------------------------------------------------------------
    // Tool-run preparation and session settings
    // ----------------------------------------------------------------

    public Task<ToolRunFacts> PrepareSessionToolRunAsync(
        Guid sessionId,
        CancellationToken cancellationToken)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ToolRunFacts>(service.PrepareSessionToolRunAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// expectedRevision is forwarded as given, and no revision comparison happens here.
    /// </summary>
    public Task<ToolRunFacts> PrepareWorkerToolRunAsync(
        Guid workerId,
        long expectedRevision,
        CancellationToken cancellationToken)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ToolRunFacts>(service.PrepareWorkerToolRunAsync(
                workerId,
                expectedRevision,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The arguments go in the order session, directories, primary, read directories. The two lists
    /// share a type, so swapping them at a call site compiles but changes the meaning.
    /// </summary>
    public Task GrantAsync(
        Guid sessionId,
        IReadOnlyList<string> directories,
        string? primary,
        IReadOnlyList<string> readDirectories,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.GrantAsync(
                sessionId,
                directories,
                primary,
                readDirectories,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The queued callback is never invoked by this client; it is only passed to the service, which
    /// decides whether and when to call it. A null callback and null attachment sources are
    /// forwarded as null.
    /// </summary>
    public Task<Guid> SendPromptAsync(
        Guid sessionId,
        PromptInput input,
        IReadOnlyList<UserAttachmentSource>? attachmentSources = null,
        Action<Guid, Guid, long>? queued = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.SendPromptAsync(
                sessionId,
                input,
                attachmentSources,
                queued,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Unlike SendPromptAsync, this feature variant takes no queued callback; attachment sources
    /// still default to null and are forwarded.
    /// </summary>
    public Task<Guid> SendFeaturePromptAsync(
        Guid sessionId,
        string featureId,
        PromptInput input,
        IReadOnlyList<UserAttachmentSource>? attachmentSources = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.SendFeaturePromptAsync(
                sessionId,
                featureId,
                input,
                attachmentSources,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Removes a prompt by session id and prompt id; nothing local needs updating, since the client
    /// keeps no queue.
    /// </summary>
    public Task RemovePromptAsync(
        Guid sessionId,
        Guid promptId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.RemovePromptAsync(sessionId, promptId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// BeginQueuedEditAsync, SaveQueuedEditAsync and CancelQueuedEditAsync keep no edit state in
    /// this client, so the caller supplies the editId that save and cancel take.
    /// </summary>
    public Task<QueuedEditStart> BeginQueuedEditAsync(
        Guid sessionId,
        Guid promptId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<QueuedEditStart>(service.BeginQueuedEditAsync(
                sessionId,
                promptId,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// keptAttachments is a list of integers forwarded unchanged, with no range or duplicate checks
    /// here; the text is also passed as given.
    /// </summary>
    public Task<QueuedEditSaveStatus> SaveQueuedEditAsync(
        Guid sessionId,
        Guid promptId,
        Guid editId,
        string text,
        IReadOnlyList<int> keptAttachments,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<QueuedEditSaveStatus>(service.SaveQueuedEditAsync(
                sessionId,
                promptId,
                editId,
                text,
                keptAttachments,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Takes the same three ids as save, without the text and attachments.
    /// </summary>
    public Task CancelQueuedEditAsync(
        Guid sessionId,
        Guid promptId,
        Guid editId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.CancelQueuedEditAsync(
                sessionId,
                promptId,
                editId,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Returns a string from the service rather than the SessionSnapshot that ForkAsync returns.
    /// </summary>
    public Task<string> ForkForEditAsync(
        Guid sessionId,
        Guid turnId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<string>(service.ForkForEditAsync(sessionId, turnId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// SetModelAsync, SetThinkingLevelAsync, SetServiceTierAsync and SetModeAsync each set one
    /// session setting and return no value.
    /// </summary>
    public Task SetModelAsync(
        Guid sessionId,
        ModelChoice choice,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.SetModelAsync(sessionId, choice, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// A null level is forwarded as null; the client does not turn it into a default reasoning
    /// level.
    /// </summary>
    public Task SetThinkingLevelAsync(
        Guid sessionId,
        LlmReasoningLevel? level,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.SetThinkingLevelAsync(sessionId, level, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Same null handling as the thinking level: a null tier reaches the service unchanged.
    /// </summary>
    public Task SetServiceTierAsync(
        Guid sessionId,
        LlmServiceTier? tier,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.SetServiceTierAsync(sessionId, tier, token)),
            cancellationToken).AsTask();

    public Task SetModeAsync(
        Guid sessionId,
        PermissionMode mode,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.SetModeAsync(sessionId, mode, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The allowed flag is forwarded for this session and is not remembered locally.
    /// </summary>
    public Task SetRuntimeBackgroundWorkAsync(
        Guid sessionId,
        bool allowed,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.SetRuntimeBackgroundWorkAsync(
                sessionId,
                allowed,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Unlike the setters above, takes no session id, only the model choice.
    /// </summary>
    public Task RememberAsync(
        ModelChoice choice,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.RememberAsync(choice, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Takes no arguments beyond the token and returns the rule list unchanged.
    /// </summary>
    public Task<IReadOnlyList<PersonalDenyRule>> GetDeniedActionsAsync(
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<PersonalDenyRule>>(service.GetDeniedActionsAsync(token)),
            cancellationToken).AsTask();

    /// <summary>
    /// id and expectedHash are both nullable and forwarded as null when absent; the client neither
    /// computes nor compares any hash.
    /// </summary>
    public Task<StructuredChangeResult> ChangeDeniedActionAsync(
        string? id,
        DenyRule rule,
        string? expectedHash,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<StructuredChangeResult>(service.ChangeDeniedActionAsync(
                id,
                rule,
                expectedHash,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Takes the same ConversationOwner type as the transcript and model-context reads and returns
    /// the service's workspace snapshot.
    /// </summary>
    public Task<OwnerWorkspaceSnapshot> ReadWorkspaceAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<OwnerWorkspaceSnapshot>(service.ReadWorkspaceAsync(owner, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The bool comes from the service on every call; there is no local cache of open sessions.
    /// </summary>
    public Task<bool> IsSessionOpenAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<bool>(service.IsSessionOpenAsync(sessionId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The caller's token goes to the handle, and the service waits on the token the handle passes
    /// in.
    /// </summary>
    public Task WaitForRunSettlementAsync(Guid sessionId, Guid runId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.WaitForRunSettlementAsync(sessionId, runId, token)),
            cancellationToken).AsTask();

    // ----------------------------------------------------------------
    // Application input, host restart and work stops
    // ----------------------------------------------------------------

    public Task<Guid> EnqueueApplicationInputAsync(
        Guid sessionId,
        string text,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.EnqueueApplicationInputAsync(sessionId, text, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The arguments go in the order session, invocation id, text. Both strings share a type, so
    /// their order matters at call sites.
    /// </summary>
    public Task<Guid> EnqueueToolReturnAsync(
        Guid sessionId,
        string invocationId,
        string text,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.EnqueueToolReturnAsync(
                sessionId,
                invocationId,
                text,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Returns a preparation object; the client stores nothing that links it to the preparationId
    /// CancelHostRestartAsync takes.
    /// </summary>
    public Task<HostRestartPreparation> PrepareHostRestartAsync(
        Guid upgradeId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<HostRestartPreparation>(service.PrepareHostRestartAsync(upgradeId, token)),
            cancellationToken).AsTask();

    public Task CancelHostRestartAsync(
        Guid preparationId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.CancelHostRestartAsync(preparationId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// offersProceedNow defaults to true and requesterId to null, and both are forwarded even at
    /// their defaults. The returned Guid is not recorded; the later work-stop calls each take a
    /// requestId from the caller.
    /// </summary>
    public Task<Guid> BeginWorkStopAsync(
        WorkStopOperation operation,
        string label,
        bool offersProceedNow = true,
        Guid? requesterId = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.BeginWorkStopAsync(
                operation,
                label,
                offersProceedNow,
                requesterId,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// WaitForWorkStoppedAsync, StopRemainingWorkAsync, MarkWorkStopProceedingAsync and
    /// EndWorkStopAsync are void forwarders keyed by requestId, and the client enforces no order
    /// between them.
    /// </summary>
    public Task WaitForWorkStoppedAsync(Guid requestId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.WaitForWorkStoppedAsync(requestId, token)),
            cancellationToken).AsTask();

    public Task StopRemainingWorkAsync(Guid requestId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.StopRemainingWorkAsync(requestId, token)),
            cancellationToken).AsTask();

    public Task MarkWorkStopProceedingAsync(Guid requestId, CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.MarkWorkStopProceedingAsync(requestId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// completed is forwarded as given; the client keeps no work-stop record to close.
    /// </summary>
    public Task EndWorkStopAsync(
        Guid requestId,
        bool completed,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.EndWorkStopAsync(requestId, completed, token)),
            cancellationToken).AsTask();

    // ----------------------------------------------------------------
    // Worktrees, workspaces and background workers
    // ----------------------------------------------------------------

    public Task<SessionWorktreeOutcome> StartSessionWorktreeAsync(
        Guid sessionId,
        string branch,
        string? repository,
        string? sourceRef,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionWorktreeOutcome>(service.StartSessionWorktreeAsync(
                sessionId,
                branch,
                repository,
                sourceRef,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Selects a worktree by path; the path is neither normalised nor checked here.
    /// </summary>
    public Task<SessionWorktreeOutcome> SelectSessionWorktreeAsync(
        Guid sessionId,
        string path,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionWorktreeOutcome>(service.SelectSessionWorktreeAsync(sessionId, path, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Returns the same outcome type as the worktree methods but takes no repository argument,
    /// unlike StartSessionWorktreeAsync.
    /// </summary>
    public Task<SessionWorktreeOutcome> StartSessionWorkspaceAsync(
        Guid sessionId,
        string branch,
        string? sourceRef,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionWorktreeOutcome>(service.StartSessionWorkspaceAsync(
                sessionId,
                branch,
                sourceRef,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Returns SessionRepairOutcome, a different type from the worktree and workspace start
    /// outcomes.
    /// </summary>
    public Task<SessionRepairOutcome> RepairSessionWorkspaceAsync(
        Guid sessionId,
        string path,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<SessionRepairOutcome>(service.RepairSessionWorkspaceAsync(sessionId, path, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Takes no identifiers, only the token, so the choice of session rests entirely with the
    /// service.
    /// </summary>
    public Task RestoreLastSessionAsync(
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.RestoreLastSessionAsync(token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The authority is required and non-nullable here, as in RestoreBackgroundWorkerAsync and
    /// FinishBackgroundWorkerAsync, whereas the later worker methods accept a null authority.
    /// </summary>
    public Task<TranscriptResult> ReadBackgroundWorkerTranscriptAsync(
        Guid workerId,
        TranscriptPage page,
        WorkerCommandAuthority authority,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<TranscriptResult>(service.ReadBackgroundWorkerTranscriptAsync(
                workerId,
                page,
                authority,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The response text is forwarded unchanged, and the ConversationCommandStatus is returned as
    /// the service gives it.
    /// </summary>
    public Task<ConversationCommandStatus> FinishBackgroundWorkerAsync(
        Guid workerId,
        string response,
        WorkerCommandAuthority authority,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ConversationCommandStatus>(service.FinishBackgroundWorkerAsync(
                workerId,
                response,
                authority,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Forwards the enabled flag for the plugin id; nothing in this client reacts to the change.
    /// </summary>
    public Task SetPluginFamilyEnabledAsync(
        string pluginId,
        bool enabled,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.SetPluginFamilyEnabledAsync(
                pluginId,
                enabled,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The plugin id comes first, then the source and the whole request object, matching the order
    /// of the other plugin-scoped calls.
    /// </summary>
    public Task<ConversationMessageResult> SendConversationMessageAsync(
        string pluginId,
        ConversationCommandSource source,
        ConversationMessageRequest request,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ConversationMessageResult>(service.SendConversationMessageAsync(
                pluginId,
                source,
                request,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// expectedRevision is forwarded with the question id; no revision is read or compared here.
    /// </summary>
    public Task<ConversationMessageResult> CancelConversationQuestionAsync(
        string pluginId,
        ConversationCommandSource source,
        Guid questionId,
        long expectedRevision,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ConversationMessageResult>(service.CancelConversationQuestionAsync(
                pluginId,
                source,
                questionId,
                expectedRevision,
                token)),
            cancellationToken).AsTask();

    public Task<IReadOnlyList<ConversationMessageSnapshot>> ReadConversationQuestionsAsync(
        ConversationCommandSource source,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<ConversationMessageSnapshot>>(
                service.ReadConversationQuestionsAsync(source, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The JsonElement payload is forwarded without parsing here. relatedQuestionId is nullable but
    /// has no default, so every caller must pass it, even when null.
    /// </summary>
    public Task<HumanQuestionResult> AskHumanAsync(
        string pluginId,
        ConversationCommandSource source,
        JsonElement payload,
        Guid? relatedQuestionId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<HumanQuestionResult>(service.AskHumanAsync(
                pluginId,
                source,
                payload,
                relatedQuestionId,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Closes a question by id with an outcome and returns the same result type as AskHumanAsync.
    /// </summary>
    public Task<HumanQuestionResult> CloseHumanQuestionAsync(
        string pluginId,
        Guid questionId,
        HumanQuestionOutcome outcome,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<HumanQuestionResult>(service.CloseHumanQuestionAsync(
                pluginId,
                questionId,
                outcome,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Reads open questions for the given plugin id and returns the list unchanged.
    /// </summary>
    public Task<IReadOnlyList<HumanQuestionSnapshot>> ReadOpenHumanQuestionsAsync(
        string pluginId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<HumanQuestionSnapshot>>(
                service.ReadOpenHumanQuestionsAsync(pluginId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// showAll has no default, so every caller states it explicitly.
    /// </summary>
    public Task<IReadOnlyList<ConversationPeerSnapshot>> ReadConversationPeersAsync(
        ConversationCommandSource source,
        bool showAll,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<ConversationPeerSnapshot>>(
                service.ReadConversationPeersAsync(source, showAll, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The focus string is forwarded as given, with no validation here.
    /// </summary>
    public Task<ConversationCommandStatus> SetConversationFocusAsync(
        ConversationCommandSource source,
        string focus,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<ConversationCommandStatus>(service.SetConversationFocusAsync(
                source,
                focus,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// authority defaults to null and is forwarded as null when omitted.
    /// </summary>
    public Task<WorkerOptionsSnapshot> ReadWorkerOptionsAsync(
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<WorkerOptionsSnapshot>(service.ReadWorkerOptionsAsync(authority, token)),
            cancellationToken).AsTask();

    public Task<WorkerListViewSnapshot> ReadWorkerListViewAsync(
        Guid parentId,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<WorkerListViewSnapshot>(service.ReadWorkerListViewAsync(parentId, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Unlike ReadBackgroundWorkerTranscriptAsync, this view read takes a transcript page but no
    /// authority.
    /// </summary>
    public Task<WorkerViewSnapshot> ReadWorkerViewAsync(
        Guid workerId,
        TranscriptPage page,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<WorkerViewSnapshot>(service.ReadWorkerViewAsync(workerId, page, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The whole WorkerViewStop request is forwarded, with no result returned.
    /// </summary>
    public Task StopWorkerFromViewAsync(
        WorkerViewStop request,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.StopWorkerFromViewAsync(request, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The returned Guid is not stored, because the client keeps no list of worker ids.
    /// </summary>
    public Task<Guid> StartBackgroundWorkerAsync(
        string pluginId,
        BackgroundWorkerRequest request,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<Guid>(service.StartBackgroundWorkerAsync(
                pluginId,
                request,
                authority,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// attachmentPaths and authority are both optional and forwarded as null when omitted; the
    /// prompt text is passed as given.
    /// </summary>
    public Task ContinueBackgroundWorkerAsync(
        string pluginId,
        Guid workerId,
        string prompt,
        WorkerCommandAuthority? authority = null,
        IReadOnlyList<string>? attachmentPaths = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.ContinueBackgroundWorkerAsync(
                pluginId,
                workerId,
                prompt,
                authority,
                attachmentPaths,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Deletion passes the plugin id, worker id and optional authority, and returns no value.
    /// </summary>
    public Task DeleteBackgroundWorkerAsync(
        string pluginId,
        Guid workerId,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask(service.DeleteBackgroundWorkerAsync(
                pluginId,
                workerId,
                authority,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// The nullable snapshot passes through, so a null from the service reaches the caller
    /// unchanged.
    /// </summary>
    public Task<BackgroundWorkerSnapshot?> GetBackgroundWorkerAsync(
        Guid workerId,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<BackgroundWorkerSnapshot?>(
                service.GetBackgroundWorkerAsync(workerId, authority, token)),
            cancellationToken).AsTask();

    /// <summary>
    /// query and authority both default to null; the client does not substitute a default query.
    /// </summary>
    public Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListBackgroundWorkersAsync(
        BackgroundWorkerQuery? query = null,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<IReadOnlyList<BackgroundWorkerSnapshot>>(service.ListBackgroundWorkersAsync(
                query,
                authority,
                token)),
            cancellationToken).AsTask();

    /// <summary>
    /// Stopping returns a non-nullable snapshot, unlike the nullable one from
    /// GetBackgroundWorkerAsync.
    /// </summary>
    public Task<BackgroundWorkerSnapshot> StopBackgroundWorkerAsync(
        Guid workerId,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
        => sessions.InvokeAsync(
            (service, token) => new ValueTask<BackgroundWorkerSnapshot>(service.StopBackgroundWorkerAsync(
                workerId,
                authority,
                token)),
            cancellationToken).AsTask();
}
