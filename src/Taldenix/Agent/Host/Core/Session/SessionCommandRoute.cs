/*
 * Routes every session, project, prompt, model and permission command to the core sessions
 * service, but only after checking that the service is currently reported available. Each public
 * method reads the Ready property once and forwards its arguments unchanged, so this class adds no
 * state, validation or result mapping of its own. The only exceptions are the two reorder methods,
 * which turn the unavailable error into a result value. Every other method lets the exception
 * escape to the caller. The two injected references are the only state, and they are only read
 * after construction, so calls need no particular order.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Permissions;

namespace Taldenix.Agent.Host.Core.Session;

public sealed class SessionCommandRoute : ISessionCommands
{
    /// <summary>
    /// Read only for its IsAvailable flag, once per command through Ready.
    /// </summary>
    private readonly ISessionsView view;
    /// <summary>
    /// Never used directly by the commands; every forward goes through Ready so that the
    /// availability check cannot be skipped.
    /// </summary>
    private readonly ICoreSessions sessions;

    /// <summary>
    /// Both references are stored without checks. A null view would only show up on the first
    /// command, as a NullReferenceException when Ready reads IsAvailable.
    /// </summary>
    public SessionCommandRoute(ISessionsView view, ICoreSessions sessions)
    {
        this.view = view;
        this.sessions = sessions;
    }

    /// <summary>
    /// Availability is checked once per call. The service may still become unavailable while the
    /// forwarded call is running.
    /// </summary>
    private ICoreSessions Ready =>
        view.IsAvailable
            ? sessions
            : throw new CoreServiceUnavailableException("core.sessions");

    /// <summary>
    /// In these expression-bodied members, Ready is evaluated before any task exists. When the
    /// service is unavailable, the exception is thrown synchronously to the caller rather than
    /// through the returned task.
    /// </summary>
    public Task<ProjectSnapshot> AddProjectAsync(
        ProjectCreate request,
        CancellationToken cancellationToken = default)
        => Ready.AddProjectAsync(request, cancellationToken);

    /// <summary>
    /// Because nothing is awaited here, the core's task is handed back as is, and its faults and
    /// cancellation reach the caller unchanged.
    /// </summary>
    public Task UpdateProjectAsync(
        ProjectUpdate request,
        CancellationToken cancellationToken = default)
        => Ready.UpdateProjectAsync(request, cancellationToken);
    /// <summary>
    /// Unlike most commands here, reordering does not throw when the core service is down. It
    /// reports Unavailable instead.
    /// </summary>
    public async Task<RosterReorderResult> ReorderProjectAsync(
        Guid projectId,
        int position,
        CancellationToken cancellationToken = default)
    {
        // The catch also covers CoreServiceUnavailableException raised by the forwarded call
        // itself, not only by the Ready check.
        try
        {
            // The await has to stay inside the try. Returning the core's task directly would let
            // an unavailable error carried by that task escape the catch and reach the caller.
            return await Ready.ReorderProjectAsync(
                    projectId,
                    position,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (CoreServiceUnavailableException)
        {
            // Other exceptions, including cancellation, still propagate.
            return RosterReorderResult.Unavailable;
        }
    }

    /// <summary>
    /// Follows the same unavailable-to-result mapping as ReorderProjectAsync.
    /// </summary>
    public async Task<RosterReorderResult> ReorderSessionAsync(
        Guid sessionId,
        int position,
        CancellationToken cancellationToken = default)
    {
        // Mirrors ReorderProjectAsync line for line, so any change to the unavailable mapping has
        // to be made in both methods.
        try
        {
            // ConfigureAwait(false) is harmless because nothing after the await needs the caller's
            // synchronization context; the result is only returned.
            return await Ready.ReorderSessionAsync(
                    sessionId,
                    position,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (CoreServiceUnavailableException)
        {
            // Other exceptions, including cancellation, still propagate.
            return RosterReorderResult.Unavailable;
        }
    }

    /// <summary>
    /// Only the id is forwarded. Whether an unknown or already archived project is rejected is
    /// decided by the core service, not here.
    /// </summary>
    public Task ArchiveProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
        => Ready.ArchiveProjectAsync(projectId, cancellationToken);

    public Task DeleteProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
        => Ready.DeleteProjectAsync(projectId, cancellationToken);

    /// <summary>
    /// The core's task is returned directly, so the caller receives whatever snapshot the core
    /// produces.
    /// </summary>
    public Task<SessionSnapshot> CreateSessionAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
        => Ready.CreateSessionAsync(projectId, cancellationToken);

    /// <summary>
    /// Unlike the reorder methods, an unavailable core makes this throw rather than yielding an
    /// outcome value. The route never inspects the outcome the core returns.
    /// </summary>
    public Task<SessionSelectionOutcome> SelectSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.SelectSessionAsync(sessionId, cancellationToken);
    public Task<SessionUpdateResult> UpdateSessionAsync(
        SessionUpdate request,
        CancellationToken cancellationToken = default)
        => Ready.UpdateSessionAsync(request, cancellationToken);

    /// <summary>
    /// Archive, restore and delete each take only the session id and pass through the same gate, so
    /// none of them can run while the core is reported unavailable.
    /// </summary>
    public Task ArchiveSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.ArchiveSessionAsync(sessionId, cancellationToken);

    public Task RestoreSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.RestoreSessionAsync(sessionId, cancellationToken);

    public Task DeleteSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.DeleteSessionAsync(sessionId, cancellationToken);

    /// <summary>
    /// The directory lists and primary are passed through unchanged. Validation, if any, is left to
    /// the core service.
    /// </summary>
    public Task GrantAsync(
        Guid sessionId,
        IReadOnlyList<string> directories,
        string primary,
        IReadOnlyList<string> readDirectories,
        CancellationToken cancellationToken = default)
        => Ready.GrantAsync(
            sessionId,
            directories,
            primary,
            readDirectories,
            cancellationToken);

    /// <summary>
    /// The queued callback and attachment sources are forwarded as given. When and on which thread
    /// queued runs depends on the core service.
    /// </summary>
    public Task<Guid> SendPromptAsync(
        Guid sessionId,
        PromptInput input,
        IReadOnlyList<UserAttachmentSource>? attachmentSources = null,
        Action<Guid, Guid, long>? queued = null,
        CancellationToken cancellationToken = default)
        => Ready.SendPromptAsync(
            sessionId,
            input,
            attachmentSources,
            queued,
            cancellationToken);

    /// <summary>
    /// In this route it differs from SendPromptAsync only by taking no attachment sources and no
    /// queued callback.
    /// </summary>
    public Task<Guid> EnqueuePromptAsync(
        Guid sessionId,
        PromptInput input,
        CancellationToken cancellationToken = default)
        => Ready.EnqueuePromptAsync(sessionId, input, cancellationToken);

    /// <summary>
    /// Both ids are passed as given. This route does not check that the prompt belongs to the
    /// session.
    /// </summary>
    public Task<SteerResult> SteerAsync(
        Guid sessionId,
        Guid promptId,
        CancellationToken cancellationToken = default)
        => Ready.SteerAsync(sessionId, promptId, cancellationToken);

    /// <summary>
    /// A stop request while the core is unavailable throws synchronously instead of returning a
    /// SessionStopResult.
    /// </summary>
    public Task<SessionStopResult> StopAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.StopAsync(sessionId, cancellationToken);

    public Task ClearQueueAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.ClearQueueAsync(sessionId, cancellationToken);

    /// <summary>
    /// Preview and clear are independent forwards with no state kept between them. Availability is
    /// checked separately for each, so a successful preview does not guarantee that the later clear
    /// passes Ready.
    /// </summary>
    public Task<ClearPreview> PreviewClearAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.PreviewClearAsync(sessionId, cancellationToken);

    public Task<SessionClearResult> ClearSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.ClearSessionAsync(sessionId, cancellationToken);

    /// <summary>
    /// As with steering, the prompt id is not matched against the session here.
    /// </summary>
    public Task RemovePromptAsync(
        Guid sessionId,
        Guid promptId,
        CancellationToken cancellationToken = default)
        => Ready.RemovePromptAsync(sessionId, promptId, cancellationToken);

    /// <summary>
    /// The route keeps no record of started edits. The ids given later to Save or Cancel are
    /// forwarded as given, so pairing them with a begun edit is left to the caller and the core.
    /// </summary>
    public Task<QueuedEditStart> BeginQueuedEditAsync(
        Guid sessionId,
        Guid promptId,
        CancellationToken cancellationToken = default)
        => Ready.BeginQueuedEditAsync(
            sessionId,
            promptId,
            cancellationToken);

    /// <summary>
    /// The text and the kept attachment indexes are not checked or interpreted here. Empty text or
    /// an empty list reaches the core unchanged.
    /// </summary>
    public Task<QueuedEditSaveStatus> SaveQueuedEditAsync(
        Guid sessionId,
        Guid promptId,
        Guid editId,
        string text,
        IReadOnlyList<int> keptAttachments,
        CancellationToken cancellationToken = default)
        => Ready.SaveQueuedEditAsync(
            sessionId,
            promptId,
            editId,
            text,
            keptAttachments,
            cancellationToken);

    public Task CancelQueuedEditAsync(
        Guid sessionId,
        Guid promptId,
        Guid editId,
        CancellationToken cancellationToken = default)
        => Ready.CancelQueuedEditAsync(
            sessionId,
            promptId,
            editId,
            cancellationToken);

    /// <summary>
    /// The returned string comes straight from the core and is not parsed here.
    /// </summary>
    public Task<string> ForkForEditAsync(
        Guid sessionId,
        Guid turnId,
        CancellationToken cancellationToken = default)
        => Ready.ForkForEditAsync(sessionId, turnId, cancellationToken);

    public Task<SessionCompactionResult> CompactAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.CompactAsync(sessionId, cancellationToken);

    /// <summary>
    /// Loading and releasing older messages both return counts produced by the core. Neither count
    /// is checked or kept here.
    /// </summary>
    public Task<int> LoadOlderMessagesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.LoadOlderMessagesAsync(sessionId, cancellationToken);

    public Task RecordCommandAsync(
        Guid sessionId,
        string text,
        CancellationToken cancellationToken = default)
        => Ready.RecordCommandAsync(sessionId, text, cancellationToken);

    public Task<int> ReleaseOlderMessagesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.ReleaseOlderMessagesAsync(sessionId, cancellationToken);

    public Task<IReadOnlyList<ChatMessage>> ReadAllMessagesAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => Ready.ReadAllMessagesAsync(sessionId, cancellationToken);

    /// <summary>
    /// Keyed by owner and holder rather than by session id, but gated and forwarded like every
    /// other command.
    /// </summary>
    public Task<AttachmentPreview> ReadAttachmentPreviewAsync(
        ConversationOwner owner,
        Guid holderId,
        Guid previewId,
        CancellationToken cancellationToken = default)
        => Ready.ReadAttachmentPreviewAsync(
            owner,
            holderId,
            previewId,
            cancellationToken);

    public Task SetModelAsync(
        Guid sessionId,
        ModelChoice choice,
        CancellationToken cancellationToken = default)
        => Ready.SetModelAsync(sessionId, choice, cancellationToken);

    /// <summary>
    /// A null level is forwarded as null. What null means for the session is decided by the core.
    /// </summary>
    public Task SetThinkingLevelAsync(
        Guid sessionId,
        Taldenix.Agent.Sdk.Inference.LlmReasoningLevel? level,
        CancellationToken cancellationToken = default)
        => Ready.SetThinkingLevelAsync(
            sessionId,
            level,
            cancellationToken);

    /// <summary>
    /// A null tier follows the same pass-through rule as the thinking level.
    /// </summary>
    public Task SetServiceTierAsync(
        Guid sessionId,
        Taldenix.Agent.Sdk.Inference.LlmServiceTier? tier,
        CancellationToken cancellationToken = default)
        => Ready.SetServiceTierAsync(
            sessionId,
            tier,
            cancellationToken);

    public Task SetModeAsync(
        Guid sessionId,
        PermissionMode mode,
        CancellationToken cancellationToken = default)
        => Ready.SetModeAsync(sessionId, mode, cancellationToken);

    /// <summary>
    /// The flag is forwarded unchanged. This route does not remember the last value.
    /// </summary>
    public Task SetRuntimeBackgroundWorkAsync(
        Guid sessionId,
        bool allowed,
        CancellationToken cancellationToken = default)
        => Ready.SetRuntimeBackgroundWorkAsync(
            sessionId,
            allowed,
            cancellationToken);

    /// <summary>
    /// Not tied to a session, yet still subject to the same availability gate.
    /// </summary>
    public Task RememberAsync(
        ModelChoice choice,
        CancellationToken cancellationToken = default)
        => Ready.RememberAsync(choice, cancellationToken);

    /// <summary>
    /// Read-only calls also throw when the core is reported unavailable. They do not return an
    /// empty list.
    /// </summary>
    public Task<IReadOnlyList<PersonalDenyRule>> GetDeniedActionsAsync(
        CancellationToken cancellationToken = default)
        => Ready.GetDeniedActionsAsync(cancellationToken);

    /// <summary>
    /// The expected hash is forwarded unchanged so the core service can compare it against the
    /// current rule.
    /// </summary>
    public Task<StructuredChangeResult> ChangeDeniedActionAsync(
        string id,
        DenyRule rule,
        string expectedHash,
        CancellationToken cancellationToken = default)
        => Ready.ChangeDeniedActionAsync(id, rule, expectedHash, cancellationToken);
}
