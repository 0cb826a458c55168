/*
 * Holds private helpers for the session manager's worker lifecycle: pruning removed paths from
 * stored sessions, reserving and settling worker rows, describing inference connections as worker
 * choices, finishing workspace acquisition, and mapping workspace entries. ForgetRemovedPathsAsync
 * and FinishWorkspaceAsync save through the store and then pass the saved copy to RememberSession,
 * so the in-memory view follows the revision the store returned. The remaining members are small
 * predicates, callbacks and projections used by other parts of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Durable Host-Core session references, active loaded native ownership, and bounded queues.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    /// <summary>Drops removed paths from the workspaces, grants, read directories and primary directory of owned sessions.</summary>
    async Task ForgetRemovedPathsAsync(IReadOnlySet<Guid> owners, Func<string, bool> removed, CancellationToken cancellationToken)
    {
        // Every stored session is listed and those outside owners are skipped, so the cost grows
        // with the whole store rather than with the owner set.
        foreach (var session in await store.ListAllSessionsAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!owners.Contains(session.Id))
                continue;
            // Each path list keeps only the entries the removed predicate rejects; a primary
            // directory that matches is cleared to null rather than replaced.
            var pruned = session with
            {
                CreatedWorkspaces = [.. session.CreatedWorkspaces.Where(path => !removed(path))],
                Grants = [.. session.Directories.Where(path => !removed(path))],
                ReadDirectories = [.. session.ReadDirectories.Where(path => !removed(path))],
                PrimaryDirectory = session.PrimaryDirectory is { } primary && removed(primary) ? null : session.PrimaryDirectory,
            };
            // A session with nothing pruned is not saved, so its Updated time stays unchanged;
            // count and ordinal sequence checks suffice because filtering can only drop items.
            if (pruned.CreatedWorkspaces.Count == session.CreatedWorkspaces.Count &&
                pruned.PrimaryDirectory == session.PrimaryDirectory &&
                pruned.Directories.SequenceEqual(session.Directories, StringComparer.Ordinal) &&
                pruned.ReadDirectories.SequenceEqual(session.ReadDirectories, StringComparer.Ordinal))
                continue;
            var saved = await store.SaveSessionAsync(pruned with { Updated = DateTimeOffset.UtcNow }, cancellationToken)
                .ConfigureAwait(false);
            // The saved copy, not pruned, is remembered so the cached session carries whatever the
            // store returned.
            RememberSession(saved, false);
        }
    }

    static bool IsQueuedPrompt(StoredQueuedPrompt item, Guid promptId) => item.Input.Id == promptId;

    static bool IsOriginProject(Project project, StoredSession origin) => project.Id == origin.ProjectId;

    /// <summary>Evaluates the execution policy of the session which originated a worker.</summary>
    Task<ExecutionPolicy> OriginPolicyAsync(StoredSession origin, CancellationToken token) =>
        ProcessPolicyAsync(new HostScopeTarget(HostScopeKind.Session, origin.Id), token, null, null);

    /// <summary>
    /// Returns a callback that tags each store error message with this session id before reporting
    /// it.
    /// </summary>
    Action<string> StoreErrorReporter(Guid sessionId) => message => ReportStoreError(sessionId, message);

    /// <summary>Reserves the worker row and records the workspace created for it.</summary>
    async Task<StoredSession> ReserveWorkerAsync(WorkerCreation creation, string? workspace, CancellationToken cancellationToken)
    {
        var stored = await store.CreateWorkerAsync(creation, cancellationToken).ConfigureAwait(false);
        // The workspace is stored as its real path, and a null workspace returns the new row
        // untouched; this save uses CancellationToken.None, so cancelling after the row exists
        // cannot leave the workspace unrecorded.
        if (workspace is not null)
            stored = await store.SaveSessionAsync(stored with { CreatedWorkspaces = [ToolPaths.Real(workspace)] },
                CancellationToken.None).ConfigureAwait(false);
        return stored;
    }

    /// <summary>Settles a cleanly completed worker turn, or commits the execution otherwise, and returns the current context.</summary>
    async ValueTask<StoredExecutionContext> SettleWorkerTurnAsync(OwnedWorkerExecution owned, SessionRunResult finished)
    {
        owned.Result = finished;
        // Only a Completed outcome with no completion diagnostic is settled here; any other
        // outcome, or a completed one carrying a diagnostic, goes to the commit path.
        if (finished.Outcome == InputRunOutcome.Completed && finished.CompletionDiagnostic is null)
        {
            // The flag is set before the store call, so it stays true even if settling throws.
            owned.TurnSettleAttempted = true;
            await store.SettleWorkerRunAsync(owned.Worker.Id, finished.SettledContext, finished.Usage, default)
                .ConfigureAwait(false);
            await CheckpointWorkerActiveTimeAsync(owned.Worker.Id).ConfigureAwait(false);
        }
        else
        {
            await CommitWorkerExecutionAsync(owned, true).ConfigureAwait(false);
        }
        // In both branches the returned context is read back from the store for the runtime owner
        // instead of being taken from finished.
        var selection = await store.ReadCurrentContextAsync(owned.Runtime.Owner, default).ConfigureAwait(false);
        return selection.Context;
    }

    static bool IsOpenWorkerOf(StoredSession session, Guid sessionId) =>
        session.Worker is { } worker && worker.OriginatingSessionId == sessionId && !session.Archived;

    static bool HasNoEngine(InferenceConnectionRow row, InferencePublication observed) =>
        !observed.Engines.Any(engine => engine.ConnectionId == row.ConnectionId);

    /// <summary>Describes one inference connection as a worker choice with its capacity and usable models.</summary>
    static WorkerConnectionOptions DescribeConnection(
        InferenceConnectionRow row,
        InferencePublication observed,
        IReadOnlyList<ModelConnection> metadata,
        IReadOnlyList<ModelChoice> models,
        IReadOnlyDictionary<string, int> occupied)
    {
        // The first metadata entry for this connection supplies authentication and a fallback
        // diagnostic; the row's own diagnostic takes precedence when present.
        var connection = metadata.FirstOrDefault(item => item.ConnectionId == row.ConnectionId);
        var available = models.Where(model => model.ConnectionId == row.ConnectionId &&
                                              model.ProviderId == row.ProviderId &&
                                              model.Availability != LlmModelAvailability.Unavailable).ToArray();
        // A connection missing from occupied counts as zero workers in use.
        var used = occupied.GetValueOrDefault(row.ConnectionId);
        var maximum = row.MaximumConcurrentWorkers;
        // A null or zero maximum makes the connection unselectable, as do missing metadata,
        // authentication that is false or null, or no model that is not Unavailable.
        var selectable = row.State == InferenceConnectionState.Available &&
                         maximum > 0 &&
                         connection is not null &&
                         connection.IsAuthenticated == true &&
                         available.Length != 0;
        var usage = observed.AccountUsage.FirstOrDefault(item => item.ConnectionId == row.ConnectionId);
        // Remaining capacity is clamped at zero: a maximum of 3 with 1 used gives 2, with 5 used
        // gives 0; a null maximum gives null.
        return new WorkerConnectionOptions(
            row.ConnectionId,
            row.ProviderId,
            row.DisplayName,
            selectable,
            row.Diagnostic ?? connection?.Diagnostic,
            maximum,
            used,
            maximum is { } limit ? Math.Max(0, limit - used) : null,
            available)
        {
            // Account usage is copied from the first matching entry, or left null when the
            // publication has none for this connection.
            AccountUsage = usage is null ? null : new WorkerAccountUsage(usage.State, usage.Diagnostic, usage.Snapshot),
        };
    }

    static bool IsAuthoritySource(StoredSession worker, WorkerCommandAuthority authority) =>
        worker.Id == authority.Source.Owner.Id;

    static bool MatchesRoute(InferenceConnectionRow row, StoredSession candidate) =>
        row.ConnectionId == candidate.Model.Route.ConnectionId && row.ProviderId == candidate.Model.Route.ProviderId;

    Func<Task> ScheduledRun(ScheduledWorker scheduled) => () => RunScheduledWorkerAsync(scheduled);

    /// <summary>Completes a worker's workspace acquisition and records a workspace folder the core created.</summary>
    async Task<StoredSession> FinishWorkspaceAsync(StoredSession entered, WorkerWorkspaceAcquisition observation, string root)
    {
        // The call passes the revision the caller entered with, tying the update to that observed
        // session state.
        var saved = await store.FinishWorkerWorkspaceAsync(entered.Id, entered.Revision, observation, default)
            .ConfigureAwait(false);
        var intended = ToolPaths.Real(saved.Worker!.Workspace.IntendedPath);
        // A folder is recorded only when the core created it, acquisition is Confirmed, and the
        // intended path lies inside root without being root itself.
        if (observation.CreatedByCore &&
            saved.Worker.Workspace.Acquisition == WorkerWorkspaceAcquisitionState.Confirmed &&
            intended != root &&
            PathContainment.IsWithin(intended, root))
        {
            // When WorkspaceFolder returns null, the intended path itself is recorded.
            var folder = WorkspaceFolder(root, intended) ?? intended;
            // A recorded folder must still exist; otherwise acquisition fails with
            // DirectoryNotFoundException before anything is saved.
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException($"The workspace {folder} no longer exists.");
            // The ordinal check keeps CreatedWorkspaces free of duplicates when the same folder is
            // confirmed twice.
            if (!saved.CreatedWorkspaces.Contains(folder, StringComparer.Ordinal))
                saved = await store.SaveSessionAsync(saved with { CreatedWorkspaces = [.. saved.CreatedWorkspaces, folder] },
                    default).ConfigureAwait(false);
        }
        RememberSession(saved, false);
        return saved;
    }

    /// <summary>
    /// Builds one stop target per runtime whose owner belongs to the open stop, pairing its running
    /// run id with the formatted stop return text.
    /// </summary>
    static WorkStopTarget[] StopTargets(OpenWorkStop open, IEnumerable<NativeSession> runtimes) =>
        runtimes.Where(runtime => open.Sessions.Contains(runtime.Owner))
            .Select(runtime => new WorkStopTarget(runtime.Owner, runtime.RunningRunId.Value,
                ToolReturns.FormatWorkStop(open.Id, open.Label)))
            .ToArray();

    static IEnumerable<ConversationOwner> NotContinued(IEnumerable<ConversationOwner> owners, HashSet<Guid> continued) =>
        owners.Where(owner => !continued.Contains(owner.Id));

    /// <summary>
    /// A non-null sourceRef replaces the entry's base ref; otherwise the base is kept.
    /// </summary>
    static Taldenix.Common.Workspaces.WorkspaceRepository ToWorkspaceRepository(WorkspaceRepository entry, string? sourceRef) =>
        new(entry.FolderName, entry.Repository, sourceRef ?? entry.Base);

    static SessionWorktree ToSessionWorktree(WorkspaceWorktree worktree, string branch) =>
        new(worktree.Path, branch, worktree.Repository.SourceRepository);

    /// <summary>
    /// Entries with a problem get an empty destination instead of a path under folder.
    /// </summary>
    static string DestinationFor(WorkspaceRepository entry, string folder) =>
        entry.Problem is null ? Path.Combine(folder, entry.FolderName) : string.Empty;

    /// <summary>
    /// The comparison is plain string equality, so differently formatted but equivalent paths do
    /// not match.
    /// </summary>
    static bool IsSkippedDestination(string path, string folder, WorkspaceSkippedRepository skip) =>
        path == Path.Combine(folder, skip.Repository.Name);
}
