using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Plugin;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Owns runtime sessions and their turn operations.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Creates a session from a source that must still be loaded, editable and,
    /// when one is required, still the same view. The new session is then
    /// ordered, remembered and initialized unless its workspace is blocked.
    /// </summary>
    private Task<ManagedView<SessionSnapshot>> CreateFencedSessionAsync(Guid sessionId, ManagedView<SessionSnapshot>? requiredSource, Func<CancellationToken, Task<StoredSession?>> create, CancellationToken cancellationToken)
        => RunOwnerLifecycleAsync(async notifications =>
        {
            StoredSession session = await WriteRosterAsync<StoredSession>(async () =>
            {
                using (roster.Gate.EnterScope())
                {
                    // Reference equality means the caller's view must still be the one currently
                    // observed; an equal but newer view is refused. Every refusal reports the
                    // session as not available.
                    if (!roster.Sessions.TryGetValue(sessionId, out StoredSession? source)
                        || !IsEditableSession(source)
                        || (requiredSource is not null && !ReferenceEquals(requiredSource, observations.SessionView(sessionId))))
                        throw new KeyNotFoundException($"Session {sessionId} is not available.");
                    SessionStoreChecks.RequireSessionFork(source.Kind);
                }
                // The gate is released before this await, so the source is checked but not locked
                // while the new session is created. A null result is reported the same way as a
                // missing source.
                StoredSession? created = await create(cancellationToken).ConfigureAwait(false);
                if (created is null)
                    throw new KeyNotFoundException($"Session {sessionId} is not available.");
                // The project's session order is refreshed before the session is remembered, so
                // the roster sees it in its place.
                await RefreshSessionOrderAsync(created.ProjectId).ConfigureAwait(false);
                RememberSession(created, true);
                // A session with a blocked workspace is remembered but not initialized.
                // Initialization ignores the caller's token so a session that was already created
                // is not left half started.
                if (!created.WorkspaceBlocked)
                    await FinishSessionInitializationAsync(new ConversationOwner(created.Id), CancellationToken.None).ConfigureAwait(false);
                return created;
            }, message => ReportStoreError(sessionId, message)).ConfigureAwait(false);
            // Attention and owner notifications run only after the roster write has returned.
            await HydrateAttentionAsync(cancellationToken).ConfigureAwait(false);
            await DeferOwnerNotificationAsync(notifications).ConfigureAwait(false);
            return SessionView(session.Id)!;
        }, cancellationToken);

    /// <summary>The directories that stay: those the project does not grant, and those explicitly kept.</summary>
    private static IReadOnlyList<string> RetainedDirectories(IEnumerable<string> directories, ProjectSettingsValues values, IReadOnlyList<string> kept)
        => directories
            .Where(path => !values.GrantedDirectories.Contains(path, StringComparer.Ordinal) || kept.Contains(path, StringComparer.Ordinal))
            .ToList();

    /// <summary>
    /// Commits a project's pending settings change. A project that is gone, a
    /// host that is shutting down, or settings that compose to the same values
    /// leave everything as it is. A failed save keeps the last committed values.
    /// </summary>
    private async Task CommitPendingProjectSettingsAsync(Guid projectId)
    {
        List<Action> runtimeNotifications = [];
        List<Guid> following = [];
        Action managedNotifications = static () => { };
        // This is an early exit only. The project is looked up again under the gate, because it
        // can be removed before the write runs.
        if (!roster.Projects.Any(project => project.Id == projectId))
            return;
        await WriteRosterAsync<bool>(async () =>
        {
            Project? current;
            using (roster.Gate.EnterScope())
            {
                // The pending entry is cleared before the shutdown check, so a commit during
                // shutdown still drops it.
                pendingProjectSettings.Remove(projectId);
                if (lifetime.ShuttingDown)
                    return false;
                current = roster.Projects.FirstOrDefault(candidate => candidate.Id == projectId);
            }
            if (current is null)
                return false;
            Project composed = await ComposeProjectAsync(RowOf(current), CancellationToken.None).ConfigureAwait(false);
            // Settings that compose to the same values cause no save and no notifications.
            if (ProjectSettingsValues.Of(composed).SameAs(ProjectSettingsValues.Of(current)))
                return false;
            StoredProject saved;
            try
            {
                saved = await store.SaveProjectAsync(RowOf(current), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Project {ProjectId} could not take its changed settings; its sessions keep the last committed values", projectId);
                // After logging, the error is rethrown, so nothing is remembered or applied and
                // the sessions keep the last committed values.
                throw;
            }
            // The stored row comes from the save, and the settings values come from the composed
            // project.
            Project project = Compose(saved, ProjectSettingsValues.Of(composed));
            RememberProject(project);
            // Archived projects are remembered, but the settings are not applied to their
            // sessions.
            if (!project.Archived)
                await ApplySavedProjectAsync(project, runtimeNotifications, following, CancellationToken.None).ConfigureAwait(false);
            managedNotifications = await PrepareManagedNotificationsAsync().ConfigureAwait(false);
            return true;
        }, message => ReportProjectStoreError(projectId, message)).ConfigureAwait(false);
        // Publishing happens after the roster write. The lambda reads managedNotifications late,
        // so it picks up the value assigned inside the write, or the no-op when the write returned
        // early.
        await PublishProjectSettingsAsync(Task.CompletedTask, () => managedNotifications, runtimeNotifications, following).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts editing a queued prompt. Only a pending prompt the user typed can be
    /// edited, and only one edit may hold it at a time.
    /// </summary>
    public Task<QueuedEditStart> BeginQueuedEditAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default)
        => RunQueueCommandAsync(sessionId, async control =>
        {
            StoredPromptQueueSnapshot queue = await store.ReadQueueAsync(new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
            // The read is observed before the checks, so the session's queue view matches what the
            // decision was based on.
            ObserveQueue(sessionId, queue);
            StoredQueuedPrompt? prompt = queue.Items.FirstOrDefault(item => item.Input.Id == promptId);
            if (prompt is null || prompt.State != PromptState.Pending || prompt.Input.Origin.Kind != InputOriginKind.User)
                return new QueuedEditStart(QueuedEditStatus.NotWaiting, null);
            // A prompt has at most one hold. A second start is refused instead of replacing the
            // first edit id.
            if (control.Held.ContainsKey(promptId))
                return new QueuedEditStart(QueuedEditStatus.EditedElsewhere, null);
            Guid editId = Guid.NewGuid();
            control.Held.Add(promptId, editId);
            return new QueuedEditStart(QueuedEditStatus.Held, editId);
        }, cancellationToken);

    /// <summary>
    /// Saves the text and kept attachments of a queued prompt under edit, then
    /// releases the hold and restarts the session's prompt pump. An edit that no
    /// longer holds the prompt saves nothing.
    /// </summary>
    public Task<QueuedEditSaveStatus> SaveQueuedEditAsync(Guid sessionId, Guid promptId, Guid editId, string text, IReadOnlyList<int> keptAttachments, CancellationToken cancellationToken = default)
        => RunQueueCommandAsync(sessionId, async control =>
        {
            // A missing or different edit id means this edit lost the hold. The result is HoldEnded
            // while the prompt is still pending, and NotWaiting once it is gone or no longer
            // pending.
            if (!control.Held.TryGetValue(promptId, out Guid held) || held != editId)
            {
                StoredPromptQueueSnapshot queue = await store.ReadQueueAsync(new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
                ObserveQueue(sessionId, queue);
                StoredQueuedPrompt? prompt = queue.Items.FirstOrDefault(item => item.Input.Id == promptId);
                return prompt is not null && prompt.State == PromptState.Pending
                    ? QueuedEditSaveStatus.HoldEnded
                    : QueuedEditSaveStatus.NotWaiting;
            }
            StoredQueueChange<bool> change = await store.UpdatePendingAsync(new ConversationOwner(sessionId), promptId, text, keptAttachments, cancellationToken).ConfigureAwait(false);
            bool saved = ObserveQueue<bool>(change);
            // The hold is released and the pump restarted even when the store did not save, so a
            // failed save never leaves the prompt stuck.
            control.Held.Remove(promptId);
            StartPromptPump(sessionId, control);
            return saved ? QueuedEditSaveStatus.Saved : QueuedEditSaveStatus.NotWaiting;
        }, cancellationToken);
}
