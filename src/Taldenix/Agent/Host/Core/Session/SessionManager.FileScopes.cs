/*
 * Reacts to changes in a live session, shows failures as toasts, tracks whether the data store is
 * paused, and drains session events at shutdown. It also resolves file scopes for projects,
 * sessions, workers and the application, and handles focus, fork and application-input commands.
 * Roster, execution and policy state is read and changed under `roster.Gate`. Slower effects such
 * as notifications, store I/O, publishing scope authority and awaiting tasks run after the lock is
 * released. Every change to scope owners goes through `ChangeScopeOwners`: the change and the
 * building of the authority publication happen under the lock, and the publication itself is
 * invoked after the lock is released.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions
{
    /// <summary>Handles a changed session located through the current ownership snapshot.</summary>
    private async ValueTask OnSessionChangedAsync(
        NativeSession session,
        CancellationToken cancellationToken)
    {
        // Rereads `MessageOffset` until it is the same before and after reading `Messages`, so the
        // offset and the list belong together. For example, if the offset reads 40 and is 42 on
        // the recheck, the loop reads both again.
        int offset;
        IReadOnlyList<ChatMessage> messages;
        do
        {
            offset = session.MessageOffset;
            messages = session.Messages;
        } while (offset != session.MessageOffset);
        // Busy state and attention evidence are captured once before the lock, so every decision
        // below uses the same snapshot.
        var running = session.Busy;
        var attentionEvidence = session.AttentionEvidence;
        var completed = false;
        bool usageRefresh, restart;
        PromptControl? wake;
        ModelRoute? route;
        // Returns with no side effects when shutdown or a roster import is under way, or when this
        // session is no longer an open execution.
        lock (roster.Gate)
        {
            if (lifetime.ShuttingDown || lifetime.ImportingRoster
                || !executions.IsOpen(session))
            {
                return;
            }
            // `ObserveBusy` reports whether account usage should be refreshed; the refresh itself
            // is started after the lock is released.
            usageRefresh = executions.ObserveBusy(session.Id, running);
            ObserveAttention(session.Id, attentionEvidence);
            wake = executions.ExistingControl(session.Id);
            // The session counts as selected only while it is the roster selection and the app is
            // frontmost; it can be visible only if the window is also not minimized.
            var selected = roster.Selected == session.Id && focus.IsFrontmost;
            var conceivablyVisible = selected && !window.Minimized;
            var acknowledge = observations.ObserveProgress(
                session.Id, messages, offset, running, conceivablyVisible);
            roster.Bump(1);
            // A completion toast is wanted only when progress was acknowledged, the session is
            // idle, and the user is not looking at it. For example, `acknowledge` true, `running`
            // false and `selected` false gives `completed` true.
            completed = acknowledge && !running && !(selected && focus.IsFrontmost);
            // A pending restart is considered only once the turn has stopped running.
            restart = !running
                && executions.RestartPending(session.Id);
        }
        if (usageRefresh)
        {
            // The route from the runtime snapshot's model is preferred over the stored model's
            // route; when neither exists, no refresh starts.
            route = session.RuntimeSnapshot?.Model.Route ?? session.Model?.Route;
            if (route is not null)
            {
                // The refresh task is discarded rather than awaited, so this handler does not wait
                // on account usage.
                _ = RefreshAccountUsageAsync(route.ConnectionId, true);
            }
        }
        // A pending restart takes precedence over waking the prompt pump. The pump is woken only
        // when the session is idle and a control already exists; otherwise nothing is scheduled.
        var wakeTask = restart
            ? RestartAfterTurnAsync(session)
            : !running && wake is not null
            ? WakePromptPumpAsync(session.Id, wake) : Task.CompletedTask;
        // Naming from the first prompt is started on every change, whatever the busy state.
        var persistence = NameFromFirstPromptAsync(session);
        // The completion notice carries the session title and runs only when a notifier is
        // configured.
        var notification = completed && notifier is not null
            ? NotifyCompletionAsync(notifier, session.Title) : Task.CompletedTask;
        // Listeners hear about the change before any of the started tasks is awaited.
        RaiseSessionChange(session.Id);
        // For worker sessions that have a worker execution, the worker runtime update is awaited
        // before the other tasks.
        if (session.Kind == ConversationKind.Worker
            && workers.Execution(session.Id) is { } execution)
        {
            await WorkerRuntimeChangedAsync(execution, cancellationToken)
                .ConfigureAwait(false);
        }
        // Waits for the wake or restart, the naming and the notification together; a fault from
        // any of them surfaces here.
        await Task.WhenAll(wakeTask, persistence, notification)
            .ConfigureAwait(false);
    }
    /// <summary>Shows one attenuated denial without a conversation failure.</summary>
    private async Task ShowAccessDeniedAsync(string target)
    {
        // Without a notifier the denial is dropped silently.
        if (notifier is null)
        {
            return;
        }
        try
        {
            // `CancellationToken.None` means no caller cancellation stops the toast.
            await notifier.NotifyAsync(new ToastNotification(
                "Access denied", target, ToastLevel.Warning, null),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // A failed toast is logged and swallowed, so the caller's conversation continues.
            logger.Warning(
                "The access denied toast could not be shown: {ErrorDetails}",
                LiveDiagnostics.ExceptionText(failure));
        }
    }
    /// <summary>
    /// Static, so it logs through the global Serilog logger; a notification failure is logged,
    /// never thrown.
    /// </summary>
    internal static async Task NotifyCompletionAsync(
        INotifier notifier, string title)
    {
        try
        {
            await notifier.NotifyAsync(new SystemNotification(title, "Finished."))
                .ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            Serilog.Log.Warning(
                "Completion notification failed ({ErrorDetails})",
                LiveDiagnostics.ExceptionText(failure));
        }
    }
    private void Raise(Action? managedNotifications = null, Guid? session = null)
    {
        // Advances the observation revision, scoped to the given session when one is passed.
        observations.NextRevision(session);
        PruneResponseSubscriptions();
        // Notifications prepared earlier, for example by `DeferOwnerNotificationAsync`, are used
        // when given; otherwise they are sent in the background.
        if (managedNotifications is not null)
        {
            managedNotifications();
        }
        else
        {
            SendManagedNotificationsInBackground();
        }
        RefreshBackgroundResources();
        // Change listeners are signalled only while not shutting down, but the revision and
        // background resources are still updated during shutdown.
        if (!lifetime.ShuttingDown)
        {
            observations.Changes.Send();
        }
    }
    private async Task DeferOwnerNotificationAsync(List<Action> notifications)
    {
        // Notifications are prepared now, but the `Raise` that sends them runs only when the
        // caller invokes the queued action.
        var managed = await PrepareManagedNotificationsAsync().ConfigureAwait(false);
        notifications.Add(() => Raise(managed));
    }

    /// <summary>Maintains a lease-owned persistence update gate.</summary>
    public bool DataStorePaused
    {
        get
        {
            lock (dataStoreGate) return dataStorePaused;
        }
    }

    /// <summary>
    /// Does nothing without data store locations, or when a subscription already exists.
    /// </summary>
    private async Task ObserveDataStoreAsync(
        CancellationToken cancellationToken)
    {
        if (dataStoreLocations is null)
        {
            return;
        }
        lock (dataStoreGate)
        {
            if (dataStoreSubscription is not null)
            {
                return;
            }
        }
        // The subscription is created outside the lock, so two concurrent callers can both create
        // one; the one that finds the field already set disposes its own.
        var created = await dataStoreLocations.SubscribeChangesAsync(
            _ =>
            {
                DataStoreChanged();
                return ValueTask.CompletedTask;
            }, cancellationToken).ConfigureAwait(false);
        bool stored;
        lock (dataStoreGate)
        {
            stored = dataStoreSubscription is null;
            if (stored)
            {
                dataStoreSubscription = created;
            }
        }
        if (!stored)
        {
            await created.DisposeAsync().ConfigureAwait(false);
        }
        // Reads the current state once after subscribing, so the paused flag matches the store
        // even if no change event follows.
        DataStoreChanged();
    }

    private void DataStoreChanged()
    {
        // The store counts as paused whenever its state has a non-null phase. This is reached only
        // from the subscription made after the null check on `dataStoreLocations`.
        var paused = dataStoreLocations!.State.Phase is not null;
        lock (dataStoreGate)
        {
            // Raises only on a transition; a repeated state with the same value does nothing.
            if (paused == dataStorePaused)
            {
                return;
            }
            dataStorePaused = paused;
        }
        Raise();
    }

    private async Task StopObservingDataStoreAsync()
    {
        IAsyncDisposable? subscription;
        lock (dataStoreGate)
        {
            // The subscription is taken and the field cleared under the lock, so only one caller
            // disposes it.
            subscription = dataStoreSubscription;
            dataStoreSubscription = null;
        }
        if (subscription is not null)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void OwnRuntimeRetirement(NativeSession session) =>
        observations.OwnRuntimeRetirement(session);

    private Task CloseEventPublishersAsync() =>
        observations.ClosePublishersAsync();

    internal Task WaitForClosedEventDrainAsync(
        CancellationToken cancellationToken = default)
    {
        NativeSession[] sessions;
        Task[] background;
        lock (roster.Gate)
        {
            // Cancellation is checked before the preconditions. Calling this before publishers are
            // closed and shutdown has completed throws.
            cancellationToken.ThrowIfCancellationRequested();
            if (!observations.PublishersClosed || !lifetime.ShutdownCompleted)
            {
                throw new InvalidOperationException(
                    "Session event publishers must close before their final drain.");
            }
            // Open sessions and background commands are snapshotted under the lock; the wait
            // itself runs outside it.
            sessions = OwnedEventRuntimesUnderLock();
            background = lifetime.BackgroundCommands();
        }
        // Checked before waiting, so a caller that is part of the drain fails fast instead of
        // waiting on itself.
        ThrowIfEventDrainReentrant();
        return observations.WaitForClosedDrainAsync(
            sessions, background, cancellationToken);
    }

    /// <summary>
    /// Snapshots the open executions as an array, so they can be used after the lock is released.
    /// </summary>
    private NativeSession[] OwnedEventRuntimesUnderLock() =>
        [.. executions.Open().Cast<NativeSession>()];

    internal void ThrowIfEventDrainReentrant()
    {
        NativeSession[] sessions;
        lock (roster.Gate)
        {
            // A background command cannot wait for a drain that includes background commands, so
            // the call is rejected.
            if (lifetime.InBackgroundCommand())
            {
                throw new InvalidOperationException(
                    "Background resource work cannot wait for its own retirement.");
            }
            sessions = OwnedEventRuntimesUnderLock();
        }
        // Reentrance is checked against the open sessions snapshotted above.
        observations.ThrowIfDrainReentrant(sessions);
    }
    /// <summary>Creates a compatible file scope for one project's local extension.</summary>
    public Task<IFileScope> ForProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default) =>
        ForOwnerAsync(new HostScopeTarget(HostScopeKind.Project, projectId), cancellationToken);

    /// <summary>
    /// `SessionScope` turns the identity into a worker scope when the roster records it as a
    /// worker.
    /// </summary>
    public Task<IFileScope> ForSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        ForOwnerAsync(SessionScope(sessionId), cancellationToken);

    /// <summary>Returns the read-only container for a stored, resumable worker.</summary>
    public async Task<IFileScope?> ForWorkerAsync(
        Guid workerId,
        CancellationToken cancellationToken = default)
    {
        // An empty identity or a cancelled token throws before any command begins.
        ValidateFileOwner(workerId, cancellationToken);
        using var command = BeginCommand();
        // Returns null when policies are closed, both before and after the store read.
        if (policies.Closed)
        {
            return null;
        }
        // Reloads the worker from the store, so the roster reflects the stored record rather than
        // cached state.
        var worker = await store.ReadWorkerAsync(workerId, cancellationToken)
            .ConfigureAwait(false);
        if (!ChangeScopeOwners(() =>
        {
            if (policies.Closed)
            {
                return false;
            }
            // A worker missing from the store is forgotten; otherwise it is remembered. Either way
            // the change goes through `ChangeScopeOwners`, so scope authority is published again.
            if (worker is null)
            {
                roster.ForgetSession(workerId);
            }
            else
            {
                roster.RememberSession(worker);
            }
            return true;
        }))
        {
            return null;
        }
        // Background resources are refreshed after the roster change and before the scope is
        // returned.
        RefreshBackgroundResources();
        return await MonitoredFilesAsync(
                new HostScopeTarget(HostScopeKind.Worker, workerId))
            .ConfigureAwait(false);
    }

    private HostScopeTarget SessionScope(Guid sessionId)
    {
        lock (roster.Gate)
        {
            // An unknown identity yields a plain session scope.
            var worker = roster.Sessions.GetValueOrDefault(sessionId)
                is { Kind: ConversationKind.Worker };
            return new HostScopeTarget(
                worker ? HostScopeKind.Worker : HostScopeKind.Session, sessionId);
        }
    }

    private async Task<IFileScope?> ForOwnerAsync(HostScopeTarget target,
        CancellationToken cancellationToken)
    {
        // Validation runs before the command starts.
        ValidateFileOwner(target.Id, cancellationToken);
        using var command = BeginCommand();
        return await MonitoredFilesAsync(target).ConfigureAwait(false);
    }

    /// <summary>Starts monitoring through Core-owned composition, never SDK callers.</summary>
    private async Task<IFileScope?> MonitoredFilesAsync(HostScopeTarget target)
    {
        // Scopes are resolved under the roster lock; monitoring starts only when a scope exists,
        // and a null result passes through.
        var scope = Files(target);
        if (scope is not null)
        {
            await policies.StartMonitoringAsync().ConfigureAwait(false);
        }
        return scope;
    }

    /// <summary>Returns the immortal, user-unconfined application scope.</summary>
    public Task<IFileScope> ForApplicationAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var command = BeginCommand();
        lock (roster.Gate)
        {
            // Once policies are closed this throws `ObjectDisposedException` instead of returning
            // null.
            ObjectDisposedException.ThrowIf(policies.Closed, this);
            return Task.FromResult(policies.Authority.ApplicationScope());
        }
    }

    private static void ValidateFileOwner(
        Guid id, CancellationToken cancellationToken)
    {
        // The empty identity is rejected before cancellation is checked.
        if (id == Guid.Empty)
        {
            throw new ArgumentException(
                "A file-scope owner identity cannot be empty.", nameof(id));
        }
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Composes one path policy with a scope and external-policy snapshot.</summary>
    internal async Task<ExecutionPolicy> ProcessPolicyAsync(
        HostScopeTarget target, CancellationToken cancellationToken,
        string? storePluginId = null, string? sharedTemporaryStorePath = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var command = BeginCommand();
        // Resolving the scope first throws `KeyNotFoundException` for an unavailable target before
        // any process policy is admitted.
        await FileScopeAsync(target, cancellationToken).ConfigureAwait(false);
        // The selector returns the composed policy unchanged.
        return await AdmitProcessScopeAsync(target,
            static (_, _, policy) => policy, cancellationToken,
            storePluginId, sharedTemporaryStorePath)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a missing scope into `KeyNotFoundException`.
    /// </summary>
    internal async Task<IFileScope> FileScopeAsync(HostScopeTarget target,
        CancellationToken cancellationToken) =>
        await FindFileScopeAsync(target, cancellationToken).ConfigureAwait(false)
        ?? throw new KeyNotFoundException("The requested host scope is unavailable.");

    internal async Task<IFileScope?> FindFileScopeAsync(HostScopeTarget target,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A session target can still resolve to a worker scope, because `ForSessionAsync`
        // reclassifies it from the roster.
        return target.Kind switch
        {
            HostScopeKind.Project => await ForProjectAsync(target.Id, cancellationToken)
                .ConfigureAwait(false),
            HostScopeKind.Session => await ForSessionAsync(target.Id, cancellationToken)
                .ConfigureAwait(false),
            HostScopeKind.Worker => await ForWorkerAsync(target.Id, cancellationToken)
                .ConfigureAwait(false),
            _ => throw new ArgumentException("Unknown host scope kind.", nameof(target)),
        };
    }

    internal IFileScope? Files(HostScopeTarget target)
    {
        lock (roster.Gate)
        {
            // `Facts` is read under the same lock as the policies.
            return policies.Files(Facts, target);
        }
    }

    private FileScopeSnapshot? FileSnapshot(HostScopeTarget target) =>
        Facts.FileSnapshot(target);

    private void RememberProject(Project project)
    {
        ChangeScopeOwners(() => roster.RememberProject(project));
    }

    private void RememberSession(StoredSession session, bool newIdentity = false)
    {
        ChangeScopeOwners(() =>
        {
            roster.RememberSession(session);
            // A new identity starts with an empty prompt queue snapshot.
            if (newIdentity)
            {
                ObserveQueue(session.Id, new StoredPromptQueueSnapshot(false, 0, [], false));
            }
        });
    }

    private void ForgetSession(Guid sessionId) =>
        ChangeScopeOwners(() => roster.ForgetSession(sessionId));
    private void ForgetProject(Guid projectId) =>
        ChangeScopeOwners(() =>
        {
            // Executions of the sessions removed with the project are forgotten within the same
            // owner change.
            var removed = roster.ForgetProject(projectId);
            executions.Forget(removed);
        });

    private void ReplaceKnown(IReadOnlyList<Project> projects,
        IReadOnlyList<StoredSession> sessions,
        IReadOnlyDictionary<Guid, StoredPromptQueueSnapshot> queues)
    {
        ChangeScopeOwners(() =>
        {
            roster.Replace(projects, sessions);
            // Runs after `Replace`, so only queues for sessions in the new roster are kept; the
            // queue snapshots passed in are then applied.
            executions.KeepQueuesFor(roster.Sessions.ContainsKey);
            foreach (var (sessionId, snapshot) in queues)
            {
                ObserveQueue(sessionId, snapshot);
            }
        });
    }

    /// <summary>Changes identities and revokes outside live writer authority first.</summary>
    private void ChangeScopeOwners(Action change) =>
        ChangeScopeOwners(() =>
        {
            // The action overload always reports success, so the authority is always published.
            change();
            return true;
        });

    private bool ChangeScopeOwners(Func<bool> change)
    {
        Action publish;
        lock (roster.Gate)
        {
            // A change that returns false stops here: grants are not pruned, nothing is published,
            // and reconciliation is not scheduled.
            if (!change())
            {
                return false;
            }
            PruneAttachmentGrantsUnderLock();
            // The publish action is built under the lock from the current facts, but is invoked
            // only after the lock is released.
            publish = PublishScopeAuthorityUnderLock();
        }
        // Publishing comes before process policy reconciliation is scheduled.
        publish();
        ScheduleProcessPolicyReconciliation();
        return true;
    }

    private Action PublishScopeAuthorityUnderLock() =>
        policies.Publish(Facts);

    private void CloseFileScopes()
    {
        if (ChangeScopeOwners(() =>
        {
            // Only the call that actually closes the policies publishes and then disposes the
            // writer.
            if (!policies.Close())
            {
                return false;
            }
            return true;
        }))
        {
            policies.Writer.Dispose();
        }
    }

    /// <summary>Serializes and persists focus on one already-admitted session.</summary>
    internal async Task<ConversationCommandStatus> SetConversationFocusAsync(
        ConversationCommandSource source,
        string? focus,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The length limit applies to the untrimmed text: 1001 characters are rejected even if
        // trimming would shorten them.
        if (focus is null || focus.Length > 1000)
        {
            return ConversationCommandStatus.Invalid;
        }
        // Only project and ordinary session conversations accept focus; workers and unknown owners
        // are `Unavailable`.
        var kind = roster.Sessions.GetValueOrDefault(source.Owner.Id)?.Kind;
        if (kind is not (ConversationKind.Project or ConversationKind.Session))
        {
            return ConversationCommandStatus.Unavailable;
        }
        using var command = BeginCommand();
        var result = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Starts as `Closed`; only the queued work moves it to `AlreadyAccepted` or `Accepted`.
        var status = ConversationCommandStatus.Closed;
        Action? notify = null;
        Enqueue(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A source that is no longer current leaves the status at Closed.
            if (!IsCurrentCommunicationSource(source))
            {
                return;
            }
            StoredSession session;
            lock (roster.Gate)
            {
                session = roster.Sessions[source.Owner.Id];
            }
            // For example, "  plan  " becomes "plan"; if "plan" is already stored, nothing is
            // saved.
            var normalized = focus.Trim();
            // Trimmed focus that equals the stored value skips the save and reports AlreadyAccepted.
            if (session.Focus == normalized)
            {
                status = ConversationCommandStatus.AlreadyAccepted;
                return;
            }
            var saved = await store.SaveSessionAsync(
                session with { Focus = normalized, Updated = clock.GetUtcNow() },
                cancellationToken).ConfigureAwait(false);
            RememberSession(saved);
            status = ConversationCommandStatus.Accepted;
            // The change event is held and raised after the queued work finishes, outside it.
            notify = () => RaiseSessionChange(saved.Id);
        }, message => ReportStoreError(source.Owner.Id, message),
            result);
        await result.Task.ConfigureAwait(false);
        notify?.Invoke();
        return status;
    }

    /// <summary>Copies a stored checkpoint atomically and activates the copy.</summary>
    public async Task<SessionSnapshot> ForkAsync(
        Guid sessionId,
        ForkPoint point,
        string title,
        CancellationToken cancellationToken = default)
    {
        // The command begins before admission is checked.
        using var change = BeginCommand();
        RequireNewWorkAdmitted();
        ArgumentNullException.ThrowIfNull(point);
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException(
                "A session identity cannot be empty.", nameof(sessionId));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // A session missing from the store throws `KeyNotFoundException`.
        var session = await store.ReadSessionAsync(sessionId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new KeyNotFoundException(
                $"Session {sessionId} does not exist.");
        SessionStoreChecks.RequireSessionFork(session.Kind);
        // Both fork kinds return the current snapshot of the new session's view.
        return point switch
        {
            StoredCheckpointFork boundary =>
                (await ForkCheckpointAsync(
                    sessionId, boundary.CheckpointId, title, cancellationToken)
                    .ConfigureAwait(false)).Current,
            NativeContextFork context =>
                (await ForkNativeAsync(
                    sessionId, context, title, cancellationToken)
                    .ConfigureAwait(false)).Current,
            _ => throw new NotSupportedException("Unknown fork point."),
        };
    }

    private async Task<ManagedView<SessionSnapshot>> ForkNativeAsync(
        Guid sessionId,
        NativeContextFork point,
        string title,
        CancellationToken cancellationToken)
    {
        if (point.ExecutionContextId == Guid.Empty)
        {
            throw new ArgumentException(
                "A context identity cannot be empty.", nameof(point));
        }
        // A boundary is optional, but when given it must not be blank.
        if (point.BoundaryId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(point.BoundaryId);
        }
        var control = PromptControlFor(sessionId);
        TaskCompletionSource? released = null;
        // The prompt gate serializes this fork with prompt admission for the source session.
        await control.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ManagedView<SessionSnapshot> source;
        Task<NativeForkCommit> snapshotTask;
        try
        {
            RequirePromptOwner(sessionId, control);
            // A source with a running prompt cannot be forked.
            if (control.Running)
            {
                throw new InvalidOperationException(
                    "The source has an admitted prompt.");
            }
            // A missing native checkpoint throws `KeyNotFoundException`.
            var capability = await store.ReadNativeCheckpointAsync(
                new ConversationOwner(sessionId), point.ExecutionContextId,
                point.BoundaryId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException(
                    "The source native position has not been captured.");
            if (await HasIncompatibleSessionProcessesAsync(sessionId, cancellationToken)
                .ConfigureAwait(false))
            {
                throw new InvalidOperationException(
                    "The session has incompatible execution resources awaiting cleanup.");
            }
            // The source view is captured now and passed on as the source that must still stand
            // when the fork is created.
            source = SessionView(sessionId);
            var active = await OpenRuntimeAsync(
                roster.Sessions[sessionId], cancellationToken).ConfigureAwait(false);
            // `released` exists only once the runtime is open, so earlier failures release the
            // gate with null.
            released = new(TaskCreationOptions.RunContinuationsAsynchronously);
            snapshotTask = active.PrepareNativeForkAsync(
                point, released.Task, cancellationToken);
        }
        finally
        {
            // The admission is released whether or not preparation started; the snapshot is
            // awaited after the gate is released.
            ReleaseAdmission(control, released, false);
        }
        var snapshot = await snapshotTask.ConfigureAwait(false);
        return await CreateForkAsync(sessionId,
                token => store.ForkAsync(sessionId, snapshot, title, token),
                source, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Copies a stored boundary without activating or mutating the source.</summary>
    internal Task<ManagedView<SessionSnapshot>> ForkCheckpointAsync(
        Guid sessionId,
        Guid checkpointId,
        string title,
        CancellationToken cancellationToken = default)
    {
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException(
                "A session identity cannot be empty.", nameof(sessionId));
        }
        if (checkpointId == Guid.Empty)
        {
            throw new ArgumentException(
                "A checkpoint identity cannot be empty.", nameof(checkpointId));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // A checkpoint fork passes no required source view.
        return CreateForkAsync(sessionId,
            token => store.ForkAsync(sessionId, checkpointId, title, token),
            null, cancellationToken);
    }

    /// <summary>A fork is a session created from a source that must still stand (CreateFencedSessionAsync).</summary>
    private Task<ManagedView<SessionSnapshot>> CreateForkAsync(
        Guid sessionId,
        Func<CancellationToken, Task<StoredSession>> create,
        ManagedView<SessionSnapshot>? requiredSource,
        CancellationToken cancellationToken) =>
        CreateFencedSessionAsync(sessionId, requiredSource,
            async token => await create(token).ConfigureAwait(false), cancellationToken);

    /// <summary>
    /// Answers synchronously from the current open-session lookup.
    /// </summary>
    public Task<bool> IsSessionOpenAsync(Guid sessionId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(OpenSession(sessionId) is not null);

    internal Task WaitForRunSettlementAsync(
        Guid sessionId,
        Guid runId,
        CancellationToken cancellationToken = default) =>
        (OpenSession(sessionId) ?? throw new InvalidOperationException(
            "The session is not open."))
        .WaitForRunSettlementAsync(runId, cancellationToken);

    internal async Task<Guid> EnqueueApplicationInputAsync(Guid sessionId,
        string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        using var command = BeginCommand();
        // Queues are recovered once before this input is enqueued.
        await RecoverQueuesOnceAsync(cancellationToken).ConfigureAwait(false);
        return await RunQueueCommandAsync(sessionId, async control =>
            {
                var change = await store.EnqueueFromApplicationAsync(
                    new ConversationOwner(sessionId), text, cancellationToken)
                    .ConfigureAwait(false);
                // The stored queue change is observed before the pump starts, and the new prompt's
                // identity is returned.
                var prompt = ObserveQueue(change);
                StartPromptPump(sessionId, control);
                return prompt.Id;
            }, cancellationToken)
            .ConfigureAwait(false);
    }
}
