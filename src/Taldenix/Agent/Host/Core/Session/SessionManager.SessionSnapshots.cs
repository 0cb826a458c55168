/*
 * Builds, caches and serves session snapshots for SessionManager. ReadSessionSnapshotsAsync reads
 * stored sessions, their policies and their queues with most of the work done outside roster.Gate,
 * then publishes only if the roster did not change meanwhile; otherwise it starts again.
 * SessionSnapshotFor combines one record, its policy, its queue and its runtime observation into a
 * SessionSnapshot, working out the model and policy transition states. The public getters return
 * views that were already published, read under roster.Gate, and throw ObjectDisposedException
 * once shutdown has begun.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Works as an optimistic retry loop: it captures the roster collections as tokens, does slow
    /// reads without the lock, then returns only when roster.Version and both collection references
    /// still match; snapshots come back in the order of records.
    /// </summary>
    private async Task<IReadOnlyList<SessionSnapshot>> ReadSessionSnapshotsAsync(
        Guid projectId, bool showArchived, Guid? sessionId, ConversationKind? kind, CancellationToken cancellationToken)
    {
        // Undefined values, such as an integer cast to ConversationKind, are rejected before any
        // store access; a null kind means no kind filter.
        if (kind is { } requestedKind && !Enum.IsDefined(requestedKind)) throw new ArgumentOutOfRangeException(nameof(kind));
        if (projectId == Guid.Empty) throw new ArgumentException("A project identity cannot be empty.", nameof(projectId));
        // Each pass rereads everything; the loop ends only by returning or throwing, including on
        // cancellation.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Read each store once before taking the lock, then publish only that
            // immutable pair after proving that neither roster root changed meanwhile.
            IReadOnlyList<StoredSession>? withArchives = showArchived
                ? await store.ListSessionsAsync(projectId, true, kind, cancellationToken).ConfigureAwait(false)
                : null;
            // The store is asked for the project only in the archived view and only when the
            // in-memory roster lacks that id.
            Project? withArchive = showArchived && !roster.Projects.Any(item => item.Id == projectId)
                ? await ReadProjectAsync(projectId, cancellationToken).ConfigureAwait(false)
                : null;
            Project project;
            StoredSession[] records;
            object beforeProjects;
            object beforeSessions;
            // Change detection below uses ReferenceEquals, so a change is seen only when
            // roster.Projects or roster.Sessions is replaced by another object.
            using (var locked = roster.Gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
                // A project found in neither place throws here, outside the try below, so it is
                // never retried.
                project = withArchive
                    ?? roster.Projects.FirstOrDefault(item => item.Id == projectId)
                    ?? throw new KeyNotFoundException("The project does not exist.");
                beforeProjects = roster.Projects;
                beforeSessions = roster.Sessions;
                // Without showArchived, RosterSessions drops archived sessions and also drops the
                // project itself if it is archived: an archived project then yields zero records.
                records = (withArchives ?? RosterSessions(
                    new[] { project },
                    roster.Sessions.Values,
                    false))
                    .Where(item => (sessionId is not { } idFilter || item.Id == idFilter)
                        && (kind is not { } kindFilter || item.Kind == kindFilter))
                    .ToArray();
            }
            // Both maps are keyed by session id; Dictionary.Add would throw if an id appeared
            // twice in records.
            var policies = new Dictionary<Guid, ExecutionPolicy>();
            var queues = new Dictionary<Guid, SessionQueueSnapshot>();
            try
            {
                // Read once per pass and shared by every record's policy resolution.
                IReadOnlyList<string> readableExtras = await processReadScope.ReadExtrasAsync(cancellationToken)
                    .ConfigureAwait(false);
                foreach (var record in records)
                {
                    // A KeyNotFoundException from any lookup in this loop is handled by the catch
                    // below.
                    StoredSessionLifecycle lifecycle = await RequireSessionLifecycleAsync(
                        new ConversationOwner(record.Id),
                        cancellationToken).ConfigureAwait(false);
                    ObserveSessionLifecycle(lifecycle);
                    // A worker's stored policy takes precedence; otherwise one is resolved from
                    // the mode, the folder grants for the effective primary directory, and the
                    // readable extras.
                    var requested = record.Worker?.Policy ?? Taldenix.Agent.Host.Core.Agent.ExecutionPolicyResolver.Resolve(
                        record.Mode,
                        FolderGrants.Roots(project, record, EffectivePrimary(record, project)),
                        readableExtras,
                        null,
                        null);
                    // WritableRoots is copied into a new read-only array so the snapshot does not
                    // share the list held by requested.
                    policies.Add(record.Id, requested with
                    {
                        WritableRoots = Array.AsReadOnly(requested.WritableRoots.ToArray())
                    });
                    StoredPromptQueueSnapshot key = await store.ReadQueueAsync(
                        new ConversationOwner(record.Id),
                        cancellationToken).ConfigureAwait(false);
                    queues.Add(record.Id, ObserveQueue(record.Id, key));
                }
            }
            catch (KeyNotFoundException)
            {
                // A missing item is treated as a race only if either roster collection was
                // replaced since capture, and then the pass restarts; otherwise the exception
                // propagates. Version is not compared here.
                bool changed;
                using (var locked = roster.Gate.EnterScope())
                    changed = !ReferenceEquals(beforeProjects, roster.Projects)
                        || !ReferenceEquals(beforeSessions, roster.Sessions);
                if (changed) continue;
                throw;
            }
            // Computed after the per-record reads and outside the lock; the final check below
            // covers any roster change made during it.
            HashSet<Guid> incompatible = await IncompatibleSessionsAsync(policies, cancellationToken).ConfigureAwait(false);
            (long observedVersion, var runtimeData) = CaptureRosterRuntime();
            // Final validation: if, for example, a session update bumps roster.Version between the
            // two locked sections, this pass is discarded and everything is read again.
            using (var locked = roster.Gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
                cancellationToken.ThrowIfCancellationRequested();
                if (observedVersion != roster.Version
                    || !ReferenceEquals(beforeProjects, roster.Projects)
                    || !ReferenceEquals(beforeSessions, roster.Sessions))
                    continue;
                // A queue from ObservedQueue wins over the one read from the store; a session with
                // no open runtime gets a null observation.
                return Array.AsReadOnly(records.Select(record => SessionSnapshotFor(
                        record,
                        project,
                        policies[record.Id],
                        ObservedQueue(record.Id) ?? queues[record.Id],
                        runtimeData.GetValueOrDefault(record.Id),
                        incompatible.Contains(record.Id)))
                    .ToArray());
            }
        }
    }

    /// <summary>
    /// Returns the union of two checks: pending starts, tested under the gate, and running
    /// processes, tested against a snapshot fetched between the two locked sections.
    /// </summary>
    private async Task<HashSet<Guid>> IncompatibleSessionsAsync(
        Dictionary<Guid, ExecutionPolicy> policies,
        CancellationToken cancellationToken = default)
    {
        var incompatible = new HashSet<Guid>();
        // Computed once and passed to both checks so they judge against the same drivers value.
        string drivers = HostInstallDrivers();
        using (var locked = roster.Gate.EnterScope())
        foreach (var (sessionId, policy) in policies)
        {
            // this.policies is the field, not the parameter that shares its name.
            if (this.policies.HasIncompatiblePendingStart(Facts, SessionScope(sessionId), policy, drivers))
                incompatible.Add(sessionId);
        }
        var snapshot = await processProvider.Processes.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        using (var locked = roster.Gate.EnterScope())
        {
            foreach (var (sessionId, policy) in policies)
            {
                if (Facts.IncompatibleIn(
                    snapshot,
                    SessionScope(sessionId),
                    policy,
                    processProvider.BuildStepsRunAtFullAccess,
                    drivers)) incompatible.Add(sessionId);
            }
        }
        return incompatible;
    }

    /// <summary>
    /// Precedence runs archived owner first, then the provider observation, then incompatible
    /// processes, which override any policy state set before them.
    /// </summary>
    private SessionSnapshot SessionSnapshotFor(
        StoredSession record,
        Project project,
        ExecutionPolicy requested,
        SessionQueueSnapshot queue,
        SessionObservation? observation,
        bool incompatibleProcesses)
    {
        // An archived session, an archived project, or shutdown all count as an archived owner;
        // the observation is dropped, so busy state, statistics and runtime are not reported.
        bool archivedOwner = record.Archived || project.Archived || lifetime.ShuttingDown;
        if (archivedOwner) observation = null;
        // Archived work has no scheduler admission to replan the next start.
        ModelTransitionSnapshot model = observation?.Model ?? new ModelTransitionSnapshot(record.Model,
            null,
            record.Model is null ? ConfigurationChangeState.Unchanged : ConfigurationChangeState.Pending);
        // The stored record wins: if the observation requested model A and the record now holds B,
        // the result is Requested B, Pending, with no diagnostic.
        if (model.Requested != record.Model) model = model with { Requested = record.Model, State = ConfigurationChangeState.Pending, Diagnostic = null };
        // No observation means ProviderNotRunning, which matches neither branch below and leaves
        // NoChange.
        ProviderPolicyObservation providerObservation = observation?.Policy ?? new ProviderNotRunning();
        PolicyChangeState changeState = PolicyChangeState.NoChange;
        // Starts true only for archived owners, paired with the archived diagnostic.
        bool stateMay = archivedOwner;
        string? stateDiagnostic = archivedOwner ? "Archived owners cannot execute." : null;
        // Missing evidence blocks execution until the scoped process work settles. After observation,
        // the requested policy must fit entirely inside the read-limited policy the scope can retain.
        if (providerObservation is ProviderPolicyUnknown unknown)
        {
            // A requested stop turns the pending change into SwitchingAfterStop.
            changeState = observation?.StopRequested == true ? PolicyChangeState.SwitchingAfterStop : PolicyChangeState.Pending;
            stateMay = true;
            stateDiagnostic = unknown.Diagnostic;
        }
        else if (providerObservation is ProviderPolicyKnown known)
        {
            // When requested restricts readable roots, child takes the running policy's readable
            // roots, so the Covers calls compare only the other parts.
            var child = requested.ReadableRoots is null
                ? requested
                : requested with { ReadableRoots = known.Policy.ReadableRoots };
            // The two Covers calls swap their arguments: failing this one blocks execution, while
            // passing it and failing the reverse only marks ScopeRestricting and leaves stateMay
            // unchanged; passing both keeps NoChange.
            if (!Taldenix.Agent.Host.Core.Agent.ExecutionPolicyResolver.Covers(child, known.Policy))
            {
                changeState = observation?.StopRequested == true ? PolicyChangeState.SwitchingAfterStop : PolicyChangeState.Pending;
                stateMay = true;
                stateDiagnostic = "The executing policy must settle before restricted work can start.";
            }
            else if (!Taldenix.Agent.Host.Core.Agent.ExecutionPolicyResolver.Covers(known.Policy, child))
                changeState = PolicyChangeState.ScopeRestricting;
        }
        // Archived owners skip this, so they keep the archived diagnostic.
        if (!archivedOwner && incompatibleProcesses)
        {
            changeState = PolicyChangeState.SwitchingAfterStop;
            stateMay = true;
            stateDiagnostic = "The scope is waiting for incompatible helper starts or processes to settle.";
        }
        return new SessionSnapshot(
            record.Id,
            record.ProjectId,
            record.Title,
            record.Created,
            record.Updated,
            record.Revision,
            record.Archived,
            record.Model,
            Array.AsReadOnly(record.Directories.ToArray()),
            requested,
            !archivedOwner && observations.IsUnread(record.Id),
            !archivedOwner && Active?.Id == record.Id,
            queue,
            model,
            new PolicyTransitionSnapshot(requested, requested, providerObservation, changeState, stateMay, stateDiagnostic),
            observation?.Runtime)
        {
            // Directory lists are copied so the snapshot holds no shared collection.
            ReadDirectories = Array.AsReadOnly(record.ReadDirectories.ToArray()),
            Kind = record.Kind,
            Status = record.Status,
            IsBusy = observation?.Busy is true,
            Statistics = observation?.Statistics ?? SessionStatisticsSnapshot.Unavailable,
            Position = record.Position,
            Focus = record.Focus,
            SourceSessionId = record.SourceSessionId,
            AllowRuntimeBackgroundWork = record.AllowRuntimeBackgroundWork,
            WorkingDirectory = record.Worker?.Files.WorkingDirectory ?? EffectivePrimary(record, project),
            PrimaryDirectory = record.PrimaryDirectory,
            WorkspacePending = pendingWorkspaces.Contains(record.Id),
            WorkspaceBlocked = record.WorkspaceBlocked,
            WorkspaceError = record.WorkspaceError
        };
    }

    /// <summary>
    /// Id breaks ties between equal positions so the order is deterministic.
    /// </summary>
    private static IEnumerable<Project> RosterProjects(IEnumerable<Project> projects, bool showArchived = false) =>
        projects.Where(project => showArchived || !project.Archived)
            .OrderBy(project => project.Position)
            .ThenBy(project => project.Id);

    /// <summary>
    /// Sessions are grouped by project in project order; a session whose project is filtered out or
    /// absent from projects is dropped, even if the session itself is not archived.
    /// </summary>
    private static IEnumerable<StoredSession> RosterSessions(
        IEnumerable<Project> projects,
        IEnumerable<StoredSession> records,
        bool showArchived = false) =>
        RosterProjects(projects, showArchived)
            .SelectMany(project => records
                .Where(record => record.ProjectId == project.Id && (showArchived || !record.Archived))
                .OrderBy(record => record.Position)
                .ThenBy(record => record.Id));

    /// <summary>
    /// Maps a ProjectSnapshot back to a Project field for field, including the init-only members.
    /// </summary>
    private static Project ProjectFor(ProjectSnapshot snapshot) => new(
        snapshot.Id,
        snapshot.Name,
        snapshot.WorkingDirectory,
        snapshot.GrantedDirectories,
        snapshot.Instructions,
        snapshot.DefaultModel,
        snapshot.Archived,
        snapshot.FilePermission,
        snapshot.Revision)
    {
        SessionId = snapshot.SessionId,
        Position = snapshot.Position,
        AgentName = snapshot.AgentName,
        Icon = snapshot.Icon,
        Color = snapshot.Color,
        ReadDirectories = snapshot.ReadDirectories
    };

    /// <summary>
    /// Reads only the published view, not the store; because the method is not async, an empty id
    /// throws directly to the caller instead of faulting the task.
    /// </summary>
    public Task<SessionSnapshot?> GetSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(SessionView(sessionId)?.Current);
    }

    /// <summary>Reads the published session views.</summary>
    public Task<IReadOnlyList<SessionSnapshot>> ListAllSessionsAsync(CancellationToken cancellationToken = default)
    {
        // The result is a copied array, so callers can enumerate it after the gate is released.
        cancellationToken.ThrowIfCancellationRequested();
        using var locked = roster.Gate.EnterScope();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        return Task.FromResult<IReadOnlyList<SessionSnapshot>>(Array.AsReadOnly(
            observations.PublishedSessions.Select(view => view.Current).ToArray()));
    }

    public Task<SessionSelection?> GetSelectionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The selected session and project are read while this gate scope is held, so both come
        // from the same roster state.
        using var locked = roster.Gate.EnterScope();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        ManagedView<SessionSnapshot>? session = SelectedSessionView;
        return Task.FromResult<SessionSelection?>(new(SelectedProjectView?.Current, session?.Current));
    }

    /// <summary>
    /// Delegates straight to the observation channel, with no shutdown check here.
    /// </summary>
    public async ValueTask<IPluginRegistration> SubscribeSessionsAsync(
        Func<SessionChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await observations.SessionChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    public async ValueTask<IPluginRegistration> SubscribeSelectionAsync(
        Func<SessionSelection, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await observations.SelectionChanges.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    internal ManagedView<SessionSnapshot>? SessionView(Guid sessionId)
    {
        // The empty id is rejected before the lock; an unknown id returns null.
        if (sessionId == Guid.Empty) throw new ArgumentException("A session identity cannot be empty.", nameof(sessionId));
        using var locked = roster.Gate.EnterScope();
        ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        return observations.SessionView(sessionId);
    }

    internal IReadOnlyList<ManagedView<SessionSnapshot>> PublishedSessionViews
    {
        get
        {
            // Copied under the lock so callers enumerate a stable list.
            using var locked = roster.Gate.EnterScope();
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            return Array.AsReadOnly(observations.PublishedSessions.ToArray());
        }
    }

    internal ManagedView<SessionSnapshot>? SelectedSessionView
    {
        get
        {
            using var locked = roster.Gate.EnterScope();
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            // Returns null when nothing is active or the active session has no published view.
            return Active is { } active ? observations.SessionView(active.Id) : null;
        }
    }

    internal ManagedView<ProjectSnapshot>? SelectedProjectView
    {
        get
        {
            using var locked = roster.Gate.EnterScope();
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
            ManagedView<SessionSnapshot>? session = SelectedSessionView;
            // The project view is found through the selected session's ProjectId; with no selected
            // session there is no project.
            return session is null ? null : observations.ProjectView(session.Current.ProjectId);
        }
    }

    /// <summary>Captures the roster version together with an observation of each open native session.</summary>
    private (long Version, Dictionary<Guid, SessionObservation> SessionData) CaptureRosterRuntime()
    {
        NativeSession[] runtimeSessions;
        long version;
        using (var locked = roster.Gate.EnterScope())
        {
            // Version and the open native sessions are read under one lock; observations are
            // captured after it is released, and ToDictionary throws if two open sessions share an
            // id.
            version = roster.Version;
            runtimeSessions = executions.Open().OfType<NativeSession>().ToArray();
        }
        return (version, runtimeSessions.ToDictionary(
            runtime => runtime.Id,
            runtime => runtime.CaptureObservation()));
    }

    /// <summary>
    /// The task is discarded, so callers never wait for the notifications.
    /// </summary>
    private void SendManagedNotificationsInBackground() =>
        _ = SendManagedNotificationsAsync();
    /// <summary>
    /// PrepareManagedNotificationsAsync returns an action that is invoked at once; an
    /// ObjectDisposedException from a shutdown race is ignored.
    /// </summary>
    private async Task SendManagedNotificationsAsync()
    {
        try
        {
            (await PrepareManagedNotificationsAsync().ConfigureAwait(false))();
            // Raise signalled the change before these views caught up, so the sessions view is published again from them.
            if (!lifetime.ShuttingDown) observations.Changes.Send();
        }
        catch (ObjectDisposedException) { }
    }
}
