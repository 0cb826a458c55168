/*
 * Answers conversation commands that need a consistent view of the session roster: it lists peers,
 * moves sessions into their effective primary workspace, and admits, checks and reads process
 * execution policies. It also lets a Project Session start, read, steer, stop and resume its
 * direct Sessions. Project rows are composed here from store data. Shared roster state is read
 * only while holding `roster.Gate`. Store reads, file snapshots and other awaited work run outside
 * that lock, and the lock is taken again afterwards to recheck or use what was read. Most public
 * paths hold a command from `BeginCommand` for their whole duration.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Projects;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>
    /// Only Session or Project kinds may list peers. Rows come from the store without the lock, and
    /// the roster runtime is captured before the gate is taken. Under the gate the source is
    /// checked again, because the run may have ended during the read. Peers whose project is not in
    /// `roster.Projects` are dropped, so the name lookup that follows cannot miss.
    /// </summary>
    internal async Task<IReadOnlyList<ConversationPeerSnapshot>> ReadConversationPeersAsync(ConversationCommandSource source, bool showAll, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (roster.Sessions.GetValueOrDefault(source.Owner.Id)?.Kind is not (ConversationKind.Session or ConversationKind.Project))
        {
            throw new InvalidOperationException("Only top-level sessions can discover peers.");
        }
        var command = BeginCommand();
        try
        {
            var rows = await store.ReadConversationPeersAsync(showAll, cancellationToken).ConfigureAwait(false);
            var capture = CaptureRosterRuntime();
            using var hold = roster.Gate.EnterScope();
            if (!IsCurrentCommunicationSource(source))
            {
                throw new InvalidOperationException("The captured conversation run is no longer active.");
            }
            var projects = roster.Projects.ToDictionary(project => project.Id, project => project.Name);
            return Array.AsReadOnly(rows
                .Where(peer => projects.ContainsKey(peer.ProjectId))
                .Select(peer =>
                {
                    // Archived peers get no runtime lookup, so they report a null status and are
                    // never busy.
                    var runtime = peer.Archived ? null : capture.SessionData.GetValueOrDefault(peer.Id);
                    return new ConversationPeerSnapshot(
                        peer.Id, peer.ProjectId, projects[peer.ProjectId], peer.Title, peer.Focus, peer.Archived,
                        runtime?.Runtime?.Status, runtime?.Busy == true, peer.Paused, peer.QuestionHeld);
                }).ToArray());
        }
        finally { command?.Dispose(); }
    }

    /// <summary>
    /// This does nothing when the session is not open, has no record, or its project is not live,
    /// or when it already runs in its effective primary workspace. A busy session only gets a
    /// deferred restart request, and an idle one restarts now.
    /// </summary>
    private async Task FollowPrimaryAsync(Guid sessionId)
    {
        using var change = BeginCommand();
        if (PrimaryMove(sessionId) is not (var runtime, var record, var project)) { return; }
        if (runtime.Workspace == EffectivePrimary(record, project)) { return; }
        if (runtime.Busy) { executions.RequestPrimaryRestart(sessionId); return; }
        await RestartInPrimaryAsync(sessionId).ConfigureAwait(false);
    }

    /// <summary>
    /// This returns the runtime, record and project together only when all three resolve under the
    /// gate; otherwise it returns null.
    /// </summary>
    private (NativeSession Runtime, StoredSession Record, Project Project)? PrimaryMove(Guid sessionId)
    {
        using var hold = roster.Gate.EnterScope();
        return OpenSession(sessionId) is { } runtime &&
               roster.Sessions.TryGetValue(sessionId, out var record) &&
               LiveProject(record.ProjectId) is { } project
            ? (runtime, record, project)
            : null;
    }

    /// <summary>
    /// The session waits for its running operations to finish first, so the close inside the
    /// restart never cuts off a turn in progress.
    /// </summary>
    private async Task RestartAfterTurnAsync(NativeSession runtime)
    {
        await runtime.WaitForRunningOperationsAsync().ConfigureAwait(false);
        await RestartInPrimaryAsync(runtime.Id).ConfigureAwait(false);
    }

    /// <summary>
    /// The prompt control gate is held so that no prompt starts while the session is closed and
    /// reopened. The pending restart request is cleared under the roster lock before anything is
    /// decided. An early return inside the try skips the final prompt-pump wake. Only a completed
    /// reopen wakes the pump.
    /// </summary>
    private async Task RestartInPrimaryAsync(Guid sessionId)
    {
        using var command = TryBeginCommand();
        if (command is null) { return; }
        var control = PromptControlFor(sessionId);
        await control.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            bool wasActive;
            (NativeSession Runtime, StoredSession Record, Project Project)? move;
            using (var locked = roster.Gate.EnterScope())
            {
                executions.CompletePrimaryRestart(sessionId);
                if (lifetime.ShuttingDown || control.Closed ||
                    (move = PrimaryMove(sessionId)) is null) { return; }
                // Whether this session is the operator's view is settled now, inside the
                // same critical section the re-open holds, or a View change in between
                // could leave the session reopened without the stream it had.
                var id = move.Value.Runtime.Id;
                wasActive = roster.Selected == id;
            }
            var (runtime, record, project) = move.Value;
            // Where it opens, or it was already there.
            if (runtime.Workspace == EffectivePrimary(record, project)) { return; }
            // The session may have become busy after the lock was released, so the restart is
            // requested again instead of closing a running turn.
            if (runtime.Busy) { executions.RequestPrimaryRestart(sessionId); return; }
            // The session is closed and removed from the roster before it reopens. `wasActive`
            // carries the operator's selection over to the reopened session.
            await CloseAsync(runtime, removeFromRoster: true).ConfigureAwait(false);
            // The project is already in memory, and the change must land even if the
            // initiating request is cancelled.
            await OpenAsync(project, record, CancellationToken.None, wasActive).ConfigureAwait(false);
        }
        finally
        {
            ReleasePromptControl(control);
        }

        await WakePromptPumpAsync(sessionId, control).ConfigureAwait(false);
    }

    /// <summary>
    /// The effects object is created on first use and cached in `scopePolicyEffects`.
    /// </summary>
    private ScopePolicyEffects PolicyEffects => scopePolicyEffects ??= new(this);

    /// <summary>
    /// A new facts view over the current roster is built on each access, so callers read it while
    /// holding `roster.Gate`.
    /// </summary>
    private ScopeFacts Facts => new(roster.Projects, roster.Sessions, attachmentGrants);

    /// <summary>
    /// The current shutting-down flag is passed along each time it is observed.
    /// </summary>
    private Task ObserveProcessScopeAsync(HostScopeTarget scope) =>
        policies.ObserveAsync(scope, lifetime.ShuttingDown, PolicyEffects);

    /// <summary>
    /// The calling member's name is passed as the scheduling reason.
    /// </summary>
    private void ScheduleProcessPolicyReconciliation([CallerMemberName] string caller = "") =>
        policies.ScheduleReconciliation(caller);

    /// True when `scope` holds spawned processes the new `policy` would forbid.
    /// A worker has no processes of its own to consider.
    private async Task<bool> HasIncompatibleProcessesAsync(HostScopeTarget scope, ExecutionPolicy policy, CancellationToken cancellationToken = default)
    {
        if (scope.Kind == HostScopeKind.Worker) { return false; }
        var drivers = HostInstallDrivers();
        using (roster.Gate.EnterScope())
        {
            // An unstarted process already holds the declared layout the admission
            // will check against the new one, but has nothing on the host yet for a
            // snapshot to show. Deciding from the host alone would let this answer
            // "nothing to respawn", and then no catalog update would ever re-evaluate
            // the pending start.
            if (policies.HasIncompatiblePendingStart(Facts, scope, policy, drivers)) { return true; }
        }
        // The process snapshot is awaited without the lock. The lock is then taken again so that
        // it is judged against the facts current at that moment.
        var snapshot = await processProvider.Processes.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        using var hold = roster.Gate.EnterScope();
        return Facts.IncompatibleIn(
            snapshot, scope, policy, processProvider.BuildStepsRunAtFullAccess, drivers);
    }

    private string HostInstallDrivers() => scopeAuthority.HostInstallDrivers;

    /// <summary>
    /// This throws when the session's current policy cannot be read. It observes the scope before
    /// checking the processes against that policy.
    /// </summary>
    private async Task<bool> HasIncompatibleSessionProcessesAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        var scope = SessionScope(sessionId);
        var policy = await ReadCurrentProcessPolicyAsync(scope, cancellationToken: cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The session's execution scope is unavailable.");
        await ObserveProcessScopeAsync(scope).ConfigureAwait(false);
        return await HasIncompatibleProcessesAsync(scope, policy, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// On success the command is handed to the returned admission, which then owns its disposal.
    /// Any failure, including cancellation, disposes it here before rethrowing. The reservation
    /// from `policies.Reserve` is made inside `admit`, under the roster lock.
    /// </summary>
    internal async Task<ProcessStartAdmission> BeginProcessStartAsync(
        HostScopeTarget scope, CancellationToken cancellationToken,
        string? storePluginId = null, string? sharedTemporaryStorePath = null)
    {
        var command = BeginCommand();
        try
        {
            await FileScopeAsync(scope, cancellationToken).ConfigureAwait(false);
            return await AdmitProcessScopeAsync(scope, (_, _, policy) => new ProcessStartAdmission(
                this, policies.Reserve(scope, policy, storePluginId), sharedTemporaryStorePath, command),
                cancellationToken, storePluginId, sharedTemporaryStorePath).ConfigureAwait(false);
        }
        catch { command.Dispose(); throw; }
    }

    /// <summary>
    /// This admission loop checks for change after the fact. It records the roster collections and
    /// the closed and shutdown flags, then awaits the file snapshot and the extra read and write
    /// lists without the lock. Once relocked, it compares them by reference and starts over on any
    /// difference. Only a replaced collection, not one changed in place, triggers a retry. `admit`
    /// therefore runs under the lock against the same facts the awaited reads were paired with.
    /// </summary>
    private async Task<T> AdmitProcessScopeAsync<T>(
        HostScopeTarget scope, Func<IFileScope, FileScopeSnapshot, ExecutionPolicy, T> admit,
        CancellationToken cancellationToken, string? storePluginId = null, string? sharedTemporaryStorePath = null)
    {
        while (true)
        {
            (object? Projects, object? Sessions, object? Queues, bool Closed, bool ShuttingDown) before;
            using (roster.Gate.EnterScope())
            {
                before = (roster.Projects, roster.Sessions, roster.Sessions, policies.Closed, lifetime.ShuttingDown);
            }
            cancellationToken.ThrowIfCancellationRequested();

            // A scope with no file access throws `KeyNotFoundException` instead of being retried.
            var files = Files(scope) ?? throw new KeyNotFoundException("The requested process scope is unavailable.");
            var snapshot = await files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);

            var readableExtras = await processReadScope.ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
            var writableExtras = await processReadScope.WritableExtrasAsync(cancellationToken).ConfigureAwait(false);
            var writableInAnyMode = await processReadScope.WritableInAnyModeAsync(cancellationToken).ConfigureAwait(false);

            // The scope is observed on every pass, before the roster is compared.
            await ObserveProcessScopeAsync(scope).ConfigureAwait(false);
            using var hold = roster.Gate.EnterScope();
            if (before.Projects != roster.Projects || before.Sessions != roster.Sessions ||
                before.Queues != roster.Sessions || before.Closed != policies.Closed ||
                before.ShuttingDown != lifetime.ShuttingDown)
            {
                continue;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // When shutdown or policy closing started during the awaits, the comparison above
            // retries once, and this check then throws.
            ObjectDisposedException.ThrowIf(lifetime.ShuttingDown || policies.Closed, this);
            var facts = Facts;
            // Only a worker scope carries the policy of whatever spawned it; other scopes pass
            // null.
            var spawnerPolicy = scope.Kind == HostScopeKind.Worker
                ? facts.WorkerPolicy(scope.Id) : null;
            return admit(files, snapshot, ScopeFacts.ManagedScopePolicy(
                scope, spawnerPolicy, snapshot, readableExtras, writableExtras, writableInAnyMode,
                storePluginId, sharedTemporaryStorePath, facts.AttachedReads(scope)));
        }
    }

    /// Null when the scope's files, or a worker's record, cannot be read.
    private async Task<ExecutionPolicy?> ReadCurrentProcessPolicyAsync(
        HostScopeTarget scope, string? storePluginId = null, string? sharedTemporaryStorePath = null,
        CancellationToken cancellationToken = default)
    {
        // This gathers the same inputs as admission but makes a single pass with no retry on
        // roster change. A worker with no file snapshot in the facts yields null. Only the listed
        // exception types become null, so cancellation and other errors still propagate.
        try
        {
            if (Files(scope) is not { } files) { return null; }
            var snapshot = await files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            var readableExtras = await processReadScope.ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
            var writableExtras = await processReadScope.WritableExtrasAsync(cancellationToken).ConfigureAwait(false);
            var writableInAnyMode = await processReadScope.WritableInAnyModeAsync(cancellationToken).ConfigureAwait(false);
            ExecutionPolicy? spawnerPolicy;
            IReadOnlyList<string> attachedReads;
            using (roster.Gate.EnterScope())
            {
                var facts = Facts;
                attachedReads = facts.AttachedReads(scope);
                if (scope.Kind != HostScopeKind.Worker) { spawnerPolicy = null; }
                else if (facts.FileSnapshot(scope) is null) { return null; }
                else { spawnerPolicy = facts.WorkerPolicy(scope.Id); }
            }
            return ScopeFacts.ManagedScopePolicy(
                scope, spawnerPolicy, snapshot, readableExtras, writableExtras, writableInAnyMode,
                storePluginId, sharedTemporaryStorePath, attachedReads);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// `PreserveScopeAuthority` is handed to the drain wait.
    /// </summary>
    internal Task WaitForClosedProcessPolicyDrainAsync(CancellationToken cancellationToken = default) =>
        policies.WaitForClosedDrainAsync(PreserveScopeAuthority, cancellationToken);

    internal void ThrowIfProcessPolicyDrainReentrant() =>
        policies.ThrowIfDrainReentrant();

    internal Task WaitForProcessPolicyReconciliationAsync() =>
        policies.WaitForReconciliationAsync();

    /// The exact active owner Project Session and named direct member. The same Session kind
    /// in a different Project, or any direct child, still cannot supervise this target.
    private Project RequireProjectSession(ConversationCommandSource source, Guid? sessionId = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var hold = roster.Gate.EnterScope();
        if (!IsCurrentCommunicationSource(source))
        {
            throw new InvalidOperationException("The captured conversation run is no longer active.");
        }
        // The owner must resolve to a live, unarchived project.
        var actor = roster.Sessions[source.Owner.Id];
        var project = roster.Projects.FirstOrDefault(item => item.Id == actor.ProjectId);
        if (project is null || project.Archived)
        {
            throw new InvalidOperationException(MemberUnavailable);
        }
        // The exact immutable creation identity, not merely the current representative.
        if (actor.Kind is not ConversationKind.Project || project.SessionId != source.Owner.Id)
        {
            throw new InvalidOperationException("Only the Project Session may manage its direct Sessions.");
        }
        // When a target is named, it must exist, not be archived, be of the plain Session kind,
        // and belong to the same project.
        if (sessionId is { } identifier)
        {
            if (!roster.Sessions.TryGetValue(identifier, out var target) || target.Archived)
            {
                throw new InvalidOperationException(MemberUnavailable);
            }
            if (target.Kind is not ConversationKind.Session || target.ProjectId != project.Id)
            {
                throw new InvalidOperationException("The target is not a direct ordinary Session of this project.");
            }
        }
        return project;
    }

    /// <summary>
    /// The session is created inside the owner lifecycle, where the caller is checked as the
    /// Project Session. Once it exists, a failure to queue the task or read the snapshot is not
    /// thrown. The result then carries the created session and the error message, so the caller
    /// still learns which session exists. Cancellation is still rethrown.
    /// </summary>
    public async Task<ProjectSessionStartResult> StartProjectSessionAsync(
        string pluginId, ConversationCommandSource source, string task, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(task);
        RequireNewWorkAdmitted();
        var created = await RunOwnerLifecycleAsync(async notifications =>
        {
            var project = RequireProjectSession(source);
            return await CreateSessionWithWorkspaceAsync(
                project.Id,
                notifications,
                cancellationToken,
                source).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        try
        {
            // The task is queued with `release: true`. The `pluginId` is recorded as the feature
            // and `source` as the project source.
            var queued = await QueuePromptAsync(
                created.Id, new PromptInput(task, []), release: true, sources: null,
                cancellationToken, featureId: pluginId, projectSource: source).ConfigureAwait(false);
            return new ProjectSessionStartResult(
                await ReadSessionSnapshotAsync(created.Id, cancellationToken).ConfigureAwait(false),
                queued,
                null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new ProjectSessionStartResult(created, null, ex.Message);
        }
    }

    /// <summary>
    /// `WorkflowGate` is held for the whole read. Membership is checked both before and after the
    /// snapshot.
    /// </summary>
    public async Task<SessionSnapshot> ReadProjectSessionAsync(
        ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireProjectSession(source, sessionId);
            var snapshot = await ReadSessionSnapshotAsync(sessionId, cancellationToken).ConfigureAwait(false);
            // The validated sub-session was deleted while its complete snapshot read ran.
            // Presenting that pre-deletion object would let the caller keep targeting an
            // identifier that no longer names a member.
            RequireProjectSession(source, sessionId);
            return snapshot;
        }
        finally { lifetime.WorkflowGate.Release(); }
    }

    public async Task<ProjectSessionSteerResult> SteerProjectSessionAsync(
        string pluginId, ConversationCommandSource source, Guid sessionId, string text,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // The target is validated before queuing and the captured source is passed
        // again to SteerCoreAsync.
        RequireProjectSession(source, sessionId);
        // The text is queued with `release: false` and then passed to the steer step as the queued
        // prompt. The result pairs the two.
        var queued = await QueuePromptAsync(sessionId, new PromptInput(text, []), release: false, sources: null,
            cancellationToken, featureId: pluginId, projectSource: source).ConfigureAwait(false);
        var result = await SteerCoreAsync(sessionId, queued, cancellationToken, source).ConfigureAwait(false);
        return new ProjectSessionSteerResult(queued, result);
    }

    /// <summary>
    /// Inside the queue command, each pass revalidates membership and rereads the lifecycle. A
    /// session already stopped under another owner, or with no project stop owner recorded, throws.
    /// The stop is then saved with this Project Session as owner. A store concurrency conflict
    /// discards that attempt and loops to reread. Only after the save lands does the actual stop
    /// run.
    /// </summary>
    public async Task<SessionStopResult> StopProjectSessionAsync(
        ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        RequireProjectSession(source, sessionId);
        return await RunQueueCommandAsync(sessionId, async control =>
        {
            while (true)
            {
                RequireProjectSession(source, sessionId);
                var lifecycle = await RequireSessionLifecycleAsync(
                    new ConversationOwner(sessionId), cancellationToken).ConfigureAwait(false);
                if (lifecycle.Status == SessionStatus.Stopped &&
                    lifecycle.ProjectStopOwnerId != source.Owner.Id)
                {
                    throw new InvalidOperationException(
                        "This Session was not stopped by this Project Session; only the person may release that stop.");
                }
                try
                {
                    await SaveSessionLifecycleAsync(lifecycle with
                    {
                        Status = SessionStatus.Stopped,
                        ProjectStopOwnerId = source.Owner.Id,
                    }, cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (SessionStoreConcurrencyException) { }
            }
            return await StopSessionCoreAsync(sessionId, control, cancellationToken).ConfigureAwait(false);
        }, cancellationToken, true).ConfigureAwait(false);
    }

    /// <summary>
    /// The stop is released on behalf of `source.Owner.Id`, and the prompt pump starts again under
    /// the same queue control. The returned snapshot is read after the queue command completes.
    /// </summary>
    public async Task<SessionSnapshot> ResumeProjectSessionAsync(
        ConversationCommandSource source, Guid sessionId, CancellationToken cancellationToken = default)
    {
        using var command = BeginCommand();
        RequireProjectSession(source, sessionId);
        await RunQueueCommandAsync(sessionId, async control =>
        {
            RequireProjectSession(source, sessionId);
            await ReleaseStoppedSessionAsync(sessionId, cancellationToken, source.Owner.Id).ConfigureAwait(false);
            StartPromptPump(sessionId, control);
            return true;
        }, cancellationToken, true).ConfigureAwait(false);
        return await ReadSessionSnapshotAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Identity, directory, archive state, revision, session link and position come from the stored
    /// row; everything else comes from the settings values.
    /// </summary>
    private static Project Compose(StoredProject row, ProjectSettingsValues values) => new(
            row.Id, values.Name, row.WorkingDirectory, values.GrantedDirectories, values.Instructions,
            values.DefaultModel, row.Archived, values.FilePermission, row.Revision)
        {
            SessionId = row.SessionId, Position = row.Position, AgentName = values.AgentName,
            Icon = values.Icon, Color = values.Color, ReadDirectories = values.ReadDirectories,
        };

    /// <summary>
    /// This is the reverse of `Compose` for stored fields only, so settings such as name and
    /// instructions are left out of the row.
    /// </summary>
    private static StoredProject RowOf(Project project) => new(
            project.Id, project.SessionId, project.WorkingDirectory, project.Archived, project.Revision)
        { Position = project.Position };

    /// <summary>
    /// Projects are composed one at a time in store order, so the array matches the order of
    /// `rows`.
    /// </summary>
    private async Task<Project[]> ReadProjectsAsync(
        CancellationToken cancellationToken, bool showArchived = false)
    {
        var rows = await store.ListProjectsAsync(showArchived, cancellationToken).ConfigureAwait(false);
        var projects = new Project[rows.Count];
        for (var index = 0; index < rows.Count; index++)
        {
            projects[index] = await ComposeProjectAsync(rows[index], cancellationToken).ConfigureAwait(false);
        }
        return projects;
    }

    private async Task<Project> ReadProjectAsync(Guid projectId, CancellationToken cancellationToken)
    {
        // The list includes archived projects, so an archived id still resolves. A missing id
        // throws `KeyNotFoundException`, and a duplicate id makes `SingleOrDefault` throw.
        var rows = await store.ListProjectsAsync(true, cancellationToken).ConfigureAwait(false);
        var row = rows.SingleOrDefault(candidate =>
            candidate.Id == projectId)
            ?? throw new KeyNotFoundException($"Project {projectId} does not exist.");
        return await ComposeProjectAsync(row, cancellationToken).ConfigureAwait(false);
    }
}
