/*
 * Builds each project's effective settings, applies saved project settings to open sessions and
 * publishes the resulting changes, and admits prompts and continuation requests into session
 * queues. When a project's settings change, a single pending flag per project prevents duplicate
 * work. A queued job rereads the project, prepares project snapshot changes and pushes the new
 * rules into matching native sessions. A separate publisher waits for that job and then sends the
 * collected notifications. Every prompt entry point funnels into QueuePromptAsync, which copies
 * and converts the input, builds previews, stores the entry under the session's queue command and
 * starts the prompt pump.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Owns every locally open <see cref="AgentSession"/>. Backend clients request, open, close,
/// and interrupt sessions without depending on the concrete session type.
/// </summary>
public sealed partial class SessionManager : ICoreSessions, IToolReturnSource
{
    /// <summary>
    /// Resolves a stored row into a Project by reading its saved settings, using unconfigured
    /// defaults rooted at the working directory when none are saved, and passing the values through
    /// GuardedAsync before composing.
    /// </summary>
    private async Task<Project> ComposeProjectAsync(StoredProject row, CancellationToken cancellationToken)
    {
        // Registers the settings location before the read, using the roster's name for this id, or
        // the unconfigured default name when the roster has no such project.
        RecordSettingsProject(row, roster.Projects.FirstOrDefault(known => known.Id == row.Id)?.Name);
        var values = await settings.ReadProjectAsync(row.Id, logger, cancellationToken).ConfigureAwait(false);
        if (values is null)
        {
            values = ProjectSettingsValues.Unconfigured(row.WorkingDirectory);
        }
        // Registers the location a second time so that the name from the settings values replaces
        // the name taken from the roster.
        RecordSettingsProject(row, values.Name);
        return Compose(row, await GuardedAsync(values, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Keeps only configured read grants that processReadScope allows. Each entry is compared in
    /// absolute form, but it is returned in its configured form and original order. For example, if
    /// Absolute(["x"]) yields one path "/p/x", the membership test uses "/p/x" while the result
    /// still holds "x".
    /// </summary>
    private async Task<IReadOnlyList<string>> KeptGrantsAsync(
        IReadOnlyList<string> configured,
        string source,
        CancellationToken cancellationToken)
    {
        var allowed = await processReadScope
            .AllowedAsync(configured, source, cancellationToken)
            .ConfigureAwait(false);
        // The list pattern matches only when Absolute returns exactly one non-null path. Otherwise
        // the raw entry itself is looked up in the allowed set.
        return Array.AsReadOnly(configured.Where(entry => allowed.Contains(
            AgentReadScope.Absolute([entry]) is [{ } absolute] ? absolute : entry)).ToArray());
    }

    private void RecordSettingsProject(StoredProject row, string? name)
    {
        // This does nothing when there is no settings location registry, and a null name falls
        // back to the unconfigured default name.
        settingsLocations?.RememberProject(
            row.Id,
            new SettingsProject(
                name ?? ProjectSettingsValues.Unconfigured(row.WorkingDirectory).Name,
                row.WorkingDirectory));
    }

    private string ProjectSettingsFile(Guid projectId)
    {
        // Used only in log text, so without a registry the project id in hyphenated "D" form
        // stands in for a file name.
        return settingsLocations?.ProjectFile(projectId) ?? projectId.ToString("D");
    }

    private async Task SaveProjectSettingsAsync(
        Guid projectId,
        ProjectSettingsValues values,
        CancellationToken cancellationToken)
    {
        // Failures are logged and rethrown. The filter skips logging only when the exception is a
        // cancellation and this call's own token was cancelled, so a cancellation raised for
        // another reason is still logged.
        try
        {
            await settings.SaveProjectAsync(projectId, values, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (
            failure is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            logger.Error(
                failure,
                "The configuration of project {ProjectId} could not be saved to {SettingsFile}",
                projectId,
                ProjectSettingsFile(projectId));
            throw;
        }
    }

    private void ProjectSettingChanged(Guid projectId)
    {
        List<Action> runtimeNotifications;
        List<Guid> following;
        Action? managedNotifications;
        TaskCompletionSource applied;
        // Runs no apply job during shutdown, for ids not in the roster, or when one is already
        // pending; HashSet.Add returns false for a duplicate id.
        using (roster.Gate.EnterScope())
        {
            if (lifetime.ShuttingDown
                || !roster.Projects.Any(project => project.Id == projectId)
                || !pendingProjectSettings.Add(projectId))
            {
                return;
            }
        }

        // These collections are filled by the queued job and read by PublishProjectSettingsAsync
        // only after the applied task finishes.
        runtimeNotifications = [];
        following = [];
        managedNotifications = null;
        // With asynchronous continuations, completing this source does not run the publisher
        // inline on the thread that completes it.
        applied = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(
            async () =>
            {
                // The job uses no caller token, so applying saved settings is not tied to whoever
                // triggered the change.
                var saved = await ReadProjectAsync(projectId, CancellationToken.None).ConfigureAwait(false);
                // This is assigned inside the job, so the publisher receives a lambda that reads
                // the captured variable later rather than its current null value.
                managedNotifications = PrepareProjectNotifications();
                await ApplySavedProjectAsync(
                    saved: saved,
                    runtimeNotifications,
                    following,
                    CancellationToken.None).ConfigureAwait(false);
            },
            failure => logger.Error(
                failure,
                "The configuration of project {ProjectId} could not be applied",
                projectId),
            applied);
        // Fire-and-forget: nothing awaits publishing, and the caller returns as soon as the job is
        // queued.
        _ = PublishProjectSettingsAsync(
            applied.Task,
            () => managedNotifications,
            runtimeNotifications,
            following);
    }

    /// <summary>
    /// Publishes only after a successful apply. A faulted or cancelled apply publishes nothing.
    /// </summary>
    private async Task PublishProjectSettingsAsync(
        Task applied,
        Func<Action?> managedNotifications,
        List<Action> runtimeNotifications,
        List<Guid> following)
    {
        try
        {
            await applied.ConfigureAwait(false);
        }
        catch (Exception)
        {
            return;
        }
        // Sends the project changes first, then each session's runtime notification, and then asks
        // each matched session to follow its primary, one session at a time.
        Raise(managedNotifications(), null);
        foreach (var notify in runtimeNotifications)
        {
            notify();
        }
        foreach (var id in following)
        {
            await FollowPrimaryAsync(id).ConfigureAwait(false);
        }
    }

    private async Task ApplySavedProjectAsync(
        Project saved,
        List<Action> runtimeNotifications,
        List<Guid> following,
        CancellationToken cancellationToken)
    {
        // Only native sessions that belong to the saved project are updated. Every matched session
        // is queued to follow its primary, even when ApplySavedProject returns no notification.
        foreach (var session in Open)
        {
            if (session is not NativeSession native || !Belongs(session, saved))
            {
                continue;
            }
            var (directories, denies) = await RulesForAsync(native, saved, cancellationToken).ConfigureAwait(false);
            var notify = native.ApplySavedProject(directories, denies, saved.SystemPrompt);
            if (notify is not null)
            {
                runtimeNotifications.Add(notify);
            }
            following.Add(native.Id);
        }
    }

    public async Task<ProjectConfiguration> GetProjectConfigurationAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        // A project with no known directory is reported as KeyNotFoundException rather than a null
        // result.
        var directory = await GetProjectDirectoryAsync(projectId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Project {projectId} is not available.");
        return await ProjectConfigurationFile.ReadAsync(directory, cancellationToken).ConfigureAwait(false);
    }

    public Task<ProjectSnapshot?> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Answered synchronously from the observed view. The result is null when the view has no
        // entry for this id.
        return Task.FromResult(ProjectView(projectId)?.Current);
    }

    public async ValueTask<IPluginRegistration> SubscribeProjectsAsync(
        Func<ProjectChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        return await observations.ProjectChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads under the roster gate and throws ObjectDisposedException once shutdown has begun.
    /// </summary>
    internal ManagedView<ProjectSnapshot>? ProjectView(Guid projectId)
    {
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A project identity cannot be empty.", nameof(projectId));
        }
        using var scope = roster.Gate.EnterScope();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        return observations.ProjectView(projectId);
    }

    public async Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(
        bool showArchived = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Archived projects require a fresh read from storage, which must finish before the gate
        // is entered because the gate's scope cannot be held across an await.
        IEnumerable<Project>? fresh = showArchived
            ? await ReadProjectsAsync(cancellationToken, showArchived: true).ConfigureAwait(false)
            : null;
        using var scope = roster.Gate.EnterScope();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        return Array.AsReadOnly(RosterProjects(fresh ?? roster.Projects, showArchived)
            .Select(ProjectSnapshotFor).ToArray());
    }

    /// <summary>
    /// Copies the directory lists into new read-only arrays, and a null AdditionalDirectories
    /// becomes an empty list. The busy and unread counts are taken from published sessions at the
    /// moment of the call.
    /// </summary>
    private ProjectSnapshot ProjectSnapshotFor(Project project) => new(
            project.Id,
            project.Name,
            project.WorkingDirectory,
            Array.AsReadOnly(project.AdditionalDirectories?.ToArray() ?? []),
            project.Instructions,
            project.DefaultModel,
            project.FilePermission,
            project.Archived,
            project.Revision)
        {
            SessionId = project.SessionId,
            Position = project.Position,
            ReadDirectories = Array.AsReadOnly(project.ReadDirectories.ToArray()),
            AgentName = project.AgentName,
            Icon = project.Icon,
            Color = project.Color,
            WorkingSessionCount = observations.PublishedSessions.Count(view =>
                view.Current.ProjectId == project.Id && view.Current.IsBusy),
            UnreadSessionCount = observations.PublishedSessions.Count(view =>
                view.Current.ProjectId == project.Id && view.Current.HasUnread),
        };

    private Action PrepareProjectNotifications()
    {
        ViewChanges<ProjectSnapshot> changes;
        using (roster.Gate.EnterScope())
        {
            // During shutdown the filter yields no projects, so reconciliation sees an empty set.
            changes = observations.ReconcileProjects(
                roster.Projects
                    .Where(project => !lifetime.ShuttingDown && !project.Archived)
                    .Select(project => (project.Id, ProjectSnapshotFor(project))),
                areEquivalent: (current, snapshot) =>
                    current with
                    {
                        GrantedDirectories = snapshot.GrantedDirectories,
                        ReadDirectories = snapshot.ReadDirectories,
                    } == snapshot
                    && current.ReadDirectories.SequenceEqual(snapshot.ReadDirectories, StringComparer.Ordinal)
                    && current.GrantedDirectories.SequenceEqual(snapshot.GrantedDirectories, StringComparer.Ordinal),
                repair: current =>
                {
                    // Rebuilds a snapshot from the roster entry with the same id, and keeps the
                    // current snapshot when that project is gone.
                    var project = roster.Projects.FirstOrDefault(project => project.Id == current.Id);
                    return project is null ? current : ProjectSnapshotFor(project);
                });
        }

        // Reconciliation happens under the gate, while the returned action sends the changes
        // later, outside it.
        return () => changes.Send(observations.ProjectChanges, (kind, snapshot) => new ProjectChanged(kind, snapshot));
    }

    public Task<Guid> EnqueuePromptAsync(
        Guid sessionId,
        PromptInput input,
        CancellationToken cancellationToken = default)
    {
        // Queue variants pass release false and no attachment sources, so a stopped session stays
        // stopped.
        return QueuePreparedAsync(sessionId, null, input, cancellationToken);
    }

    public Task<Guid> EnqueueFeaturePromptAsync(
        Guid sessionId,
        string featureId,
        PromptInput input,
        CancellationToken cancellationToken = default)
    {
        // A feature prompt needs a non-blank feature id, which routes storage to
        // EnqueueFromFeatureAsync.
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        return QueuePreparedAsync(sessionId, featureId, input, cancellationToken);
    }

    private Task<Guid> QueuePreparedAsync(
        Guid sessionId,
        string? featureId,
        PromptInput input,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Only the first diagnostic with Error severity is reported. Warnings and other severities
        // do not block the prompt.
        var diagnostic = input.Provenance?.Diagnostics.FirstOrDefault(item => item.Severity == PromptProjectionSeverity.Error);
        if (diagnostic is not null)
        {
            throw new ArgumentException(
                $"This prompt cannot be sent as prepared: {diagnostic.Message}",
                nameof(input));
        }
        return QueuePromptAsync(sessionId, input, release: false, sources: null, cancellationToken, featureId);
    }

    public Task<DraftPreparationResult> PrepareDraftAsync(
        Guid sessionId,
        PreparedPrompt prompt,
        long expectedDraftRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedDraftRevision);
        cancellationToken.ThrowIfCancellationRequested();
        // Drafts are always unavailable here: a session is required. The arguments are still validated so
        // callers fail the same way they would elsewhere.
        return Task.FromResult(new DraftPreparationResult(DraftPreparationStatus.Unavailable, 0, DraftIsEmpty: true));
    }

    /// <summary>
    /// Send variants pass release true, so after storing the prompt a stopped session is released
    /// before the pump starts.
    /// </summary>
    public Task<Guid> SendPromptAsync(
        Guid sessionId,
        PromptInput input,
        IReadOnlyList<UserAttachmentSource>? attachmentSources = null,
        Action<Guid, Guid, long>? queued = null,
        CancellationToken cancellationToken = default)
        => QueuePromptAsync(sessionId, input, release: true, attachmentSources, cancellationToken, queued: queued);

    public Task<Guid> SendFeaturePromptAsync(
        Guid sessionId,
        string featureId,
        PromptInput input,
        IReadOnlyList<UserAttachmentSource>? attachmentSources = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        return QueuePromptAsync(sessionId, input, release: true, attachmentSources, cancellationToken, featureId);
    }

    private async Task<Guid> QueuePromptAsync(
        Guid sessionId,
        PromptInput input,
        bool release,
        IReadOnlyList<UserAttachmentSource>? sources,
        CancellationToken cancellationToken,
        string? featureId = null,
        ConversationCommandSource? projectSource = null,
        Action<Guid, Guid, long>? queued = null)
    {
        // The command scope lasts for the whole call, including attachment conversion and the
        // queue command.
        using var command = BeginCommand(false, false);
        RequireNewWorkAdmitted();
        if (projectSource is not null)
        {
            // The project session is checked here and again inside the queue command, because the
            // session may change during the awaits in between.
            RequireProjectSession(projectSource, sessionId);
        }
        input = OwnedInput(input);
        await RecoverQueuesOnceAsync(cancellationToken).ConfigureAwait(false);
        // The attachments from before conversion are kept, because AttachSourcesAsync receives
        // them alongside the converted previews.
        var attached = input.Attachments;
        var (converted, previews) = await ConvertForQueueAsync(input, cancellationToken).ConfigureAwait(false);
        input = converted;
        // Collects snapshot directories created while attaching sources. Any that remain in the
        // list are deleted in the finally block.
        var snapshots = new List<string>();
        try
        {
            previews = await AttachSourcesAsync(attached, previews, sources, snapshots, cancellationToken).ConfigureAwait(false);
            return await RunQueueCommandAsync(sessionId, async control =>
        {
            if (projectSource is not null)
            {
                RequireProjectSession(projectSource, sessionId);
            }
            var change = featureId is null
                ? await store.EnqueueAsync(new ConversationOwner(sessionId), input, previews, cancellationToken)
                    .ConfigureAwait(false)
                : await store.EnqueueFromFeatureAsync(
                    new ConversationOwner(sessionId), featureId, input, previews, projectSource?.Owner, cancellationToken)
                    .ConfigureAwait(false);
            // The callback receives the session id, the new entry id and the queue revision, and
            // it runs before the change is observed.
            queued?.Invoke(sessionId, change.Value.Id, change.Queue.Revision);
            var saved = ObserveQueue(change);
            // The snapshot directories are managed files rather than persisted inputs. Once a durable
            // operation completes successfully, the saved attachment reference owns the same bytes.
            snapshots.Clear();
            // Question attention is refreshed only after the entry is stored and the pending
            // snapshots are released from cleanup.
            await RefreshQuestionAttentionAsync(sessionId, cancellationToken)
                .ConfigureAwait(false);
            if (release)
            {
                await ReleaseStoppedSessionAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            }
            // The pump starts last, after the optional release, and uses the control handed in by
            // the queue command.
            StartPromptPump(sessionId, control);
            return saved.Id;
        }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and on failure. After a successful store the list is empty, so only
            // a failed attempt removes its snapshots.
            foreach (var directory in snapshots)
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
        }
    }

    private static PromptInput OwnedInput(PromptInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Attachments);
        // An input with no visible text and no attachments still becomes a valid prompt, because
        // ContinuationText is substituted for the text.
        if (string.IsNullOrWhiteSpace(input.Text) && input.Attachments.Count == 0)
        {
            input = input with { Text = ContinuationText };
        }
        // Each attachment's bytes are copied into a new array, so later changes to the caller's
        // buffer do not reach the queued input.
        return input with
        {
            Attachments = input.Attachments
                .Select(file => file with { Data = file.Data.ToArray() })
                .ToArray(),
        };
    }

    private async Task<(PromptInput Input, IReadOnlyList<PreparedAttachmentPreview> Previews)> ConvertForQueueAsync(
        PromptInput input,
        CancellationToken cancellationToken)
    {
        input = await conversions.ConvertAsync(input, cancellationToken).ConfigureAwait(false);
        // Previews are prepared only when conversion leaves attachments. Otherwise the result is
        // an empty list.
        var prepared = input.Attachments.Count == 0
            ? []
            : await previews.PrepareAsync(AttachmentPreviewSources.Of(input), cancellationToken).ConfigureAwait(false);
        return (input, prepared);
    }

    /// <summary>
    /// Creates the continuations holder lazily and at most once per field. CompareExchange returns
    /// null when this thread's instance was stored, and the final read then returns it. When
    /// another thread won, its instance is returned and this one is dropped.
    /// </summary>
    internal SessionContinuations Continuations
        => Volatile.Read(ref continuations)
            ?? System.Threading.Interlocked.CompareExchange(
                ref continuations,
                new SessionContinuations(this, logger),
                null)
            ?? continuations;

    /// <summary>
    /// Ask one session to continue after the turn that is running now. If the session is idle,
    /// the continuation starts immediately; otherwise it runs on the owner after the active
    /// turn finishes. Concurrent requests for the same session coalesce into one continuation.
    /// </summary>
    internal async Task<ContinuationRequestOutcome> RequestContinuationAsync(
        ConversationOwner owner,
        ContinuationStopPolicy stopPolicy,
        CancellationToken cancellationToken)
    {
        using var command = TryBeginCommand(false, false);
        if (command is null)
        {
            // If no command can begin, for example during shutdown, the request reports that commands are suspended
            // instead of throwing.
            return ContinuationRequestOutcome.CommandsSuspended;
        }
        await RecoverQueuesOnceAsync(cancellationToken).ConfigureAwait(false);
        // The per-session prompt control gate is held across the owner check, the lifecycle read
        // and the pump start, so these steps see one consistent state.
        var control = PromptControlFor(owner.Id);
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsPromptOwner(owner.Id, control, out var native, out _))
            {
                return ContinuationRequestOutcome.OwnerUnavailable;
            }
            var lifecycle = await RequireSessionLifecycleAsync(owner, cancellationToken)
                .ConfigureAwait(false);
            // With RequireNotStopped, a stopped session is refused. Other policies let a stopped
            // session through.
            if (stopPolicy is ContinuationStopPolicy.RequireNotStopped && lifecycle.Status is SessionStatus.Stopped)
            {
                return ContinuationRequestOutcome.OwnerStopped;
            }
            if (stopPolicy is ContinuationStopPolicy.Release)
            {
                // For release, the stopped session is released first so the continuation can run.
                await ReleaseStoppedSessionAsync(owner.Id, CancellationToken.None).ConfigureAwait(false);
            }
            // Setting AskAgain before starting the pump tells the pump to run another turn. A pump
            // that is already running picks up the flag instead of starting a second one.
            control.AskAgain = true;
            StartPromptPump(owner.Id, control);
            return ContinuationRequestOutcome.Accepted;
        }
        finally
        {
            // Runs on every path after the gate is entered, including early refusals, so a session
            // change is raised even when no continuation was accepted.
            ReleasePromptControl(control, null);
            Raise(null, owner.Id);
        }
    }

    /// <summary>
    /// Maps a stored input to the run source it counts as. A user input counts only without a
    /// plugin or worker id, and a communication counts only when it answers a human question. Every
    /// other origin yields null.
    /// </summary>
    private static RunInput? RunInputFor(StoredPromptInput input) => input.Origin.Kind switch
    {
        InputOriginKind.User when input.Origin.PluginId is null && input.Origin.WorkerId is null
            => new RunInput(input.Id, RunInputSource.Person, null),
        InputOriginKind.Communication when input.Origin.HumanQuestionId is not null
            => new RunInput(input.Id, RunInputSource.HumanAnswer, null),
        InputOriginKind.Application => new RunInput(input.Id, RunInputSource.Feature, input.Origin.PluginId),
        InputOriginKind.Worker => new RunInput(input.Id, RunInputSource.Worker, input.Origin.PluginId),
        _ => null,
    };
}
