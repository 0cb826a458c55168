/*
 * Builds a point-in-time view of background work for the session manager by merging host processes
 * from the process catalog, logical worker sessions, and the resources reported by native session
 * and worker runtimes, each with coverage entries saying which sources could be observed. Native
 * runtime resource feeds are subscribed per session and trigger a background refresh, and the
 * stored subscriptions are later taken back to close them. Snapshots can be narrowed to one
 * session, observation sources are torn down on close, and process terminals can be attached
 * through a lease. The same part also holds the clear, rename and archive commands for sessions.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Produces an unfiltered snapshot with a null session id, carrying the revision of the last
    /// background observation; the resource list is rebuilt on every call from the catalog, the
    /// roster and the open executions.
    /// </summary>
    private BackgroundResourceSetSnapshot CaptureBackgroundResources()
    {
        var resources = new List<BackgroundResourceSnapshot>();
        var current = observations.Background;
        foreach (var catalogItem in observations.BackgroundCatalog.Processes)
        {
            var process = catalogItem.Process;
            var scope = HostScopeProcessEnforcement.ScopeForProcess(catalogItem);
            // The scope-derived project id is only a fallback; a matching reported resource
            // overrides it below.
            var projectId = scope is { Kind: HostScopeKind.Project } ? scope.Id : null as Guid?;
            var scopedSession = scope?.Kind == HostScopeKind.Worker
                ? roster.Sessions.GetValueOrDefault(scope.Id)
                : null;
            // A session-scoped process reports the scope id. Otherwise the value comes from the
            // scope's worker or the session found through the process owner's conversation; a
            // missing owner looks up Guid.Empty and yields null.
            Guid? sessionId = scope?.Kind == HostScopeKind.Session
                ? scope.Id
                : scopedSession?.Id
                  ?? roster.Sessions.GetValueOrDefault(process.Owner.Conversation?.Id ?? Guid.Empty)?.Id;
            // Linear search of the reported resources per catalog process, matched by the process
            // id key.
            var reported = current.Resources.FirstOrDefault(resource =>
                resource.Key == new CoreProcessKey(process.Id));
            // A reported project id wins; when no resource was reported, or it has no project, the
            // scope-derived value stays.
            projectId = reported?.ProjectId ?? projectId;
            Guid? origin = reported?.OriginatingSessionId ?? scopedSession?.Worker.OriginatingSessionId;
            // A catalog diagnostic takes precedence over the process state. Any state other than
            // Starting or Running counts as Ended.
            var state = catalogItem.Diagnostic is not null
                ? BackgroundResourceState.Unknown
                : process.State == ProcessState.Starting
                    ? BackgroundResourceState.Starting
                    : process.State == ProcessState.Running
                        ? BackgroundResourceState.Running
                        : BackgroundResourceState.Ended;
            // Of the three support values, the first two are always Unavailable for host
            // processes, and the third is Unavailable only for processes started with no window.
            resources.Add(new BackgroundResourceSnapshot(
                new CoreProcessKey(process.Id),
                process.Owner,
                projectId,
                sessionId,
                origin,
                scope?.Kind == HostScopeKind.Worker ? new CoreWorkerKey(scope.Id) : null,
                "process",
                catalogItem.Executable,
                state,
                process.Started, process.Exited, null,
                catalogItem.Exit?.ExitCode,
                new(
                    OperationSupport.Unavailable,
                    OperationSupport.Unavailable,
                    process.IoMode == ProcessIoMode.NoWindow
                        ? OperationSupport.Unavailable
                        : OperationSupport.Available,
                    catalogItem.Diagnostic)));
        }
        // Only worker-kind sessions that still produce a worker snapshot are listed; the others
        // are skipped.
        foreach (var worker in roster.Sessions.Values.Where(session => session.Kind == ConversationKind.Worker))
        {
            if (WorkerSnapshotFor(worker) is null)
                continue;
            // Arms are tried in order. An idle worker is still alive, so it counts as Running. A
            // running worker whose slot holds communication claims and is not cancelled is
            // Unknown. If the token is already cancelled, the same worker falls through to
            // StopRequested because it still has a slot. A running worker with neither slot nor
            // resources is Ended.
            var state = worker.Status switch
            {
                SessionStatus.Idle => BackgroundResourceState.Running,
                SessionStatus.Aborted => BackgroundResourceState.Ended,
                SessionStatus.Running when workers.Slot(worker.Id) is { CommunicationClaims.Count: > 0 } ownedWorker &&
                    !ownedWorker.Cancellation.Token.IsCancellationRequested => BackgroundResourceState.Unknown,
                SessionStatus.Running when workers.HasSlot(worker.Id) || workers.HasResources(worker.Id) => BackgroundResourceState.StopRequested,
                _ => BackgroundResourceState.Ended
            };
            // Start and end times come from the last turn, so any worker that reaches this point
            // must have at least one turn.
            resources.Add(new(
                new CoreWorkerKey(worker.Id),
                new("Taldenix.Agent", null, new ConversationOwner(worker.Id), null),
                worker.ProjectId,
                null,
                worker.Worker.OriginatingSessionId,
                null,
                "worker",
                $"Background worker ({worker.Status})",
                state,
                worker.Worker.Turns[^1].Started,
                worker.Worker.Turns[^1].Ended,
                null, null,
                new(
                    OperationSupport.Available,
                    OperationSupport.Available,
                    OperationSupport.Unavailable,
                    "Logical workers do not have a direct byte stream or terminal; observe their linked execution resources.")));
        }
        // The first coverage entry always describes the host process provider, whether or not it
        // is available.
        var coverage = new List<BackgroundCoverage>
        {
            new(
                new("Taldenix.Agent", null, null, null),
                processProvider.Capabilities.Provider,
                processProvider.Capabilities.IsAvailable
                    ? OperationSupport.Available
                    : OperationSupport.Unavailable,
                processProvider.Capabilities.UnavailableReason)
        };
        // Sessions are ordered by id so that coverage entries come out in a stable order; their
        // resources get the native session id as their session id.
        foreach (var native in executions.Open().OfType<NativeSession>().OrderBy(session => session.Id))
        {
            var conversation = new ConversationOwner(native.Id);
            var view = native.NativeResources;
            coverage.Add(new(
                new("Taldenix.Agent", null, conversation, null),
                "Session runtime",
                view.Coverage,
                view.Diagnostic));
            var projectId = executions.AttachedProject(native.Id);
            foreach (var resource in view.Resources.Values)
                resources.Add(NativeSnapshot(resource, conversation, projectId, native.Id, null, null));
        }
        // Executions without a native runtime add nothing; runtime resources of workers have no
        // session id and use the worker key as their default parent.
        foreach (var item in workers.Executions())
        {
            if (item.Runtime is not { } native)
                continue;
            var worker = item.Worker;
            var conversation = new ConversationOwner(worker.Id);
            var view = native.NativeResources;
            coverage.Add(new(
                new("Taldenix.Agent", null, conversation, null),
                "Worker runtime",
                view.Coverage,
                view.Diagnostic));
            foreach (var resource in view.Resources.Values)
                resources.Add(NativeSnapshot(
                    resource,
                    conversation,
                    worker.ProjectId,
                    null,
                    worker.Worker.OriginatingSessionId,
                    new CoreWorkerKey(worker.Id)));
        }
        // Resources are sorted by start time and, when those are equal, by the ordinal key string.
        // For example, a worker and a process with the same start time sort with the process
        // first, since "process:" precedes "worker:".
        return new BackgroundResourceSetSnapshot(
            null,
            current.Revision,
            resources.OrderBy(resource => resource.Started).ThenBy(resource => ResourceOrder(resource.Key), StringComparer.Ordinal).ToImmutableArray(),
            [.. coverage]);
    }


    /// <summary>
    /// The tie-break string for sorting uses Guids in the N format, which is 32 hex digits with no
    /// hyphens. Any key type not listed here throws, so sorting a snapshot that contains such a key
    /// would fail.
    /// </summary>
    private static string ResourceOrder(BackgroundResourceKey key) => key switch
    {
        CoreProcessKey process => $"process:{process.ProcessId:N}",
        CoreWorkerKey worker => $"worker:{worker.WorkerId:N}",
        NativeResourceKey native => $"native:{native.ExecutionContextId:N}:{native.ResourceId}",
        _ => throw new ArgumentException("This resource key is not projected.", nameof(key))
    };

    /// <summary>
    /// Maps one runtime-reported resource into a snapshot. The caller supplies ownership: native
    /// sessions pass their own id as the session and a null owner, while worker runtimes pass the
    /// originating session and the worker key.
    /// </summary>
    private static BackgroundResourceSnapshot NativeSnapshot(
        NativeResource resource,
        ConversationOwner conversation,
        Guid? projectId,
        Guid? sessionId,
        Guid? originatingSessionId,
        BackgroundResourceKey? owner)
    {
        // Paused is folded into Running because the snapshot states have no paused value.
        var reported = resource.Reported;
        // A requested stop turns Running or Paused into StopRequested. States this mapping does not
        // know are shown as Unknown rather than rejected.
        var state = reported.State switch
        {
            LlmAgentResourceState.Pending => BackgroundResourceState.Starting,
            LlmAgentResourceState.Running or LlmAgentResourceState.Paused => resource.StopRequested
                ? BackgroundResourceState.StopRequested
                : BackgroundResourceState.Running,
            LlmAgentResourceState.Stopped or LlmAgentResourceState.Failed or LlmAgentResourceState.Completed => BackgroundResourceState.Ended,
            _ => BackgroundResourceState.Unknown
        };
        // While the owning runtime is live, output and stop support come from the runtime's own
        // report. Once it has ended, both become Unavailable with a fixed diagnostic, and the
        // runtime's diagnostic is dropped.
        var support = resource.Live
            ? new BackgroundResourceSupport(NativeSession.ToSupport(reported.Support.Output),
                NativeSession.ToSupport(reported.Support.Stop), OperationSupport.Available,
                reported.Support.Diagnostic)
            : new BackgroundResourceSupport(
                OperationSupport.Unavailable,
                OperationSupport.Unavailable,
                OperationSupport.Available,
                "The runtime session that owned this resource has ended.");
        var parentId = reported.ParentResourceId;
        // A reported parent keeps this key's execution context and swaps only the resource id.
        // Without one, the parent is the owner argument, which is null for native sessions.
        var parent = parentId is null ? owner : resource.Key with { ResourceId = parentId };
        return new BackgroundResourceSnapshot(
            resource.Key,
            new(null, null, conversation, resource.RunId),
            projectId, sessionId, originatingSessionId, parent,
            reported.Kind, reported.Label, state, reported.Started, reported.Ended,
            null, reported.ExitCode, support);
    }

    /// <summary>
    /// Returns the first open native session whose current resource view holds the key, or null
    /// when none does; the search runs under the roster gate.
    /// </summary>
    private NativeSession? NativeOwner(NativeResourceKey key)
    {
        using var _ = roster.Gate.EnterScope();
        return executions.Open().OfType<NativeSession>().FirstOrDefault(session =>
            session.NativeResources.Resources.ContainsKey(key));
    }

    /// <summary>
    /// The callback ignores what changed and simply refreshes the whole background view. The
    /// registered bridge is stored under this session so that detaching can take it back.
    /// </summary>
    private async Task ObserveNativeResourcesAsync(NativeSession session)
    {
        var subscription = await session.SubscribeNativeResourcesAsync((_, _) =>
        {
            RefreshBackgroundResources();
            return ValueTask.CompletedTask;
        }, default).ConfigureAwait(false);
        var bridge = RegisterBackgroundSource(subscription);
        observations.KeepNativeResourceSubscription(session, bridge);
    }

    /// <summary>
    /// Takes the stored subscription for the session out of the observations and closes it through
    /// the same path used for the other background sources.
    /// </summary>
    private async Task DetachNativeResourcesAsync(NativeSession session) =>
        await CloseBackgroundSourceAsync(observations.TakeNativeResourceSubscription(session)).ConfigureAwait(false);

    /// <summary>
    /// A null session id matches every non-null resource; otherwise the resource must name the
    /// session directly or as its originating session.
    /// </summary>
    private static bool Matches(BackgroundResourceSnapshot? resource, Guid? sessionId) =>
        resource is not null && (sessionId is null || resource.SessionId == sessionId ||
            resource.OriginatingSessionId == sessionId);

    /// <summary>
    /// Uses the same rule as Matches. Coverage survives only when its owner conversation equals the
    /// session, so the host-provider entry, which has no conversation, is dropped. Worker-runtime
    /// coverage is kept only when filtering by the worker's id.
    /// </summary>
    private static BackgroundResourceSetSnapshot FilterBackground(
        BackgroundResourceSetSnapshot snapshot,
        Guid? sessionId) => sessionId is null
        ? snapshot
        : snapshot with
        {
            SessionId = sessionId,
            Resources = [.. snapshot.Resources.Where(resource =>
                resource.SessionId == sessionId || resource.OriginatingSessionId == sessionId)],
            Coverage = [.. snapshot.Coverage.Where(coverage => coverage.Owner.Conversation?.Id == sessionId)]
        };

    /// <summary>
    /// Waits for any pending background start and swallows its failure, so that a start which
    /// failed still lets shutdown close the rest.
    /// </summary>
    private async Task CloseBackgroundObservationsAsync()
    {
        if (observations.BackgroundStart is { } started)
        {
            try { await started.ConfigureAwait(false); }
            catch (Exception) { }
        }
        var catalog = observations.CatalogSubscription;
        // The leases are read before the catalog is closed, and all of them are then disposed
        // concurrently.
        var leases = observations.Leases();
        if (catalog is not null)
        {
            await CloseBackgroundSourceAsync(catalog).ConfigureAwait(false);
            observations.KeepCatalogSubscription(null);
        }
        await Task.WhenAll(leases.Select(lease => lease.DisposeAsync().AsTask()))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only host process keys can be attached; worker keys and native runtime keys throw
    /// NotSupportedException with different messages.
    /// </summary>
    public async Task<IBackgroundTerminalAttachment> AttachBackgroundTerminalAsync(
        BackgroundResourceKey key,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var command = BeginCommand(false, true);
        ValidateBackgroundKey(key);
        if (key is not CoreProcessKey process)
            throw new NotSupportedException(key is CoreWorkerKey
                ? "Logical workers have no terminal."
                : "Taldenix cannot attach to a terminal inside the runtime's own background work.");
        // The value this call returns is not used, but its exceptions and cancellation propagate
        // before any lease is created.
        await processProvider.Processes.GetTerminalAsync(process.ProcessId, cancellationToken)
            .ConfigureAwait(false);
        return LeaseBackgroundView(() => new TerminalAttachment(this, process));
    }

    /// <summary>
    /// Lazily creates one shared instance. If two threads race, the loser's new instance is
    /// discarded and the winner's is returned.
    /// </summary>
    internal SessionClears Clears => Volatile.Read(in clears) ?? Interlocked.CompareExchange(
        ref clears, new SessionClears(this), null) ?? clears;

    /// <summary>
    /// The direct clear passes no command source, whereas the project variant requires one.
    /// </summary>
    public Task<SessionClearResult> ClearSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        ClearCoreAsync(sessionId, null, cancellationToken);

    public Task<SessionClearResult> ClearProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        return ClearCoreAsync(sessionId, source, cancellationToken);
    }

    public async Task<SessionSnapshot> RenameProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        string title,
        CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand(false, false);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        RequireProjectSession(source, sessionId);
        // A store concurrency conflict on the first attempt triggers one retry with a freshly read
        // revision; a second conflict propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            var snapshot = await ReadSessionSnapshotAsync(sessionId, cancellationToken).ConfigureAwait(false);
            try
            {
                await UpdateSessionAsync(
                    new SessionUpdate(sessionId, snapshot.Revision) { Title = title },
                    cancellationToken).ConfigureAwait(false);
                return await ReadSessionSnapshotAsync(sessionId, cancellationToken).ConfigureAwait(false);
            }
            catch (SessionStoreConcurrencyException) when (attempt == 0)
            {
            }
        }
    }

    public Task ArchiveProjectSessionAsync(
        ConversationCommandSource source,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        RequireProjectSession(source, sessionId);
        // Archiving a project session also archives its workers.
        return SetSessionArchivedAsync(sessionId, true, cancellationToken, archiveWorkers: true);
    }
}
