/*
 * Reconciles the workspace of one worker whose last turn has an outcome, and records how it was
 * cleaned up. ExecuteAsync works out a cleanup observation once, either Retained because a session
 * claims it or the result of ObserveAsync. It then closes the process resources and writes the
 * observation to the store under a revision check, retrying on concurrency errors. The settled
 * record is cached and returned to later calls. One semaphore makes ExecuteAsync and DisposeAsync
 * take turns, so disposal waits for any running operation before it releases the shared resources.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Reconciles one durable follow-up worker's own, captured workspace identity.</summary>
internal sealed class WorkerWorkspaceMaintenanceRun : IAsyncDisposable
{
    private readonly ISessionStore store;
    private readonly StoredSession worker;
    private readonly WorkerWorkspaceResources resources;
    private readonly CancellationTokenSource closing = new();
    private readonly object closeGate = new();
    private Task? cancellation;
    /// <summary>
    /// Kept across calls, so if settlement throws, a later call records the same observation
    /// instead of running Git removal again.
    /// </summary>
    private WorkerWorkspaceCleanup? observation;
    /// <summary>
    /// Once set, ExecuteAsync returns this record without reading the store.
    /// </summary>
    private StoredSession? recorded;
    private bool disposed;

    /// <summary>
    /// Admits one ExecuteAsync or DisposeAsync at a time; DisposeAsync takes it to wait for an
    /// operation that is still running.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);

    internal WorkerWorkspaceMaintenanceRun(
        ISessionStore store,
        StoredSession worker,
        Guid runId,
        IFileScopeFactory files,
        HostScopeAuthority.Writer authority,
        ICommandSandboxProvider processes,
        ICoreGit git,
        TimeSpan grace)
    {
        this.store = store;
        ArgumentNullException.ThrowIfNull(worker);
        this.worker = worker = WorkerWorkspaceResources.Own(worker);
        if (worker.Worker.Turns[^1].Outcome is null)
        {
            throw new InvalidOperationException("Workspace maintenance requires a recorded terminal outcome.");
        }
        // Nothing is widened here: the captured file grants and policy serve as both the granted
        // and effective scopes.
        resources = new(
            worker, runId, files, authority, processes, git, grace,
            worker.Worker.Files, worker.Worker.Policy, worker.Worker.Policy);
    }

    internal async Task<StoredSession> ExecuteAsync(bool retainedBySession, CancellationToken cancellationToken = default)
    {
        await operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        // Checked after taking the semaphore, so a disposal that finished while this call waited
        // is seen.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (recorded is not null)
        {
            return recorded;
        }
        // A non-null cancellation task means DisposeAsync has begun, so the call fails instead of
        // settling a record.
        lock (closeGate)
        {
            // Do not finish an already-observed cleanup while its owning host close is draining.
            ObjectDisposedException.ThrowIf(cancellation is not null, this);
        }
        if (observation is null)
        {
            // Either the caller's token or the run's closing cancels the observation.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, closing.Token);
            // The catch also takes OperationCanceledException, so a cancelled observation becomes
            // a Failed observation that is still recorded.
            try
            {
                observation = retainedBySession
                    // Another reader claimed a delayed outcome. Leave the Git operation and
                    // directory untouched until a later reconciler observes terminal ownership.
                    ? new(
                        WorkerWorkspaceCleanupState.Retained, null,
                        "The workspace is claimed by a session.")
                    : await ObserveAsync(cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A recorded location is retained when new Git confirmation failed.
                observation = new(
                    WorkerWorkspaceCleanupState.Failed, null,
                    "Workspace cleanup was not confirmed; no force removal or replay was attempted. It failed "
                    + ExceptionLogText.Cause(exception));
            }
        }
        // Owned Git was attempted or deliberately retained above. Close the process run so its
        // tracker and authority do not linger while the record settles.
        await resources.Processes.DisposeAsync().ConfigureAwait(false);
        while (true)
        {
            // Uses CancellationToken.None so settlement is not abandoned after Git may already
            // have acted.
            var current = await store.ReadWorkerAsync(worker.Id, CancellationToken.None).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The worker was removed before workspace cleanup settled.");
            // If the record already says Removed, it is returned as it is and not overwritten by
            // this observation.
            if (current.Worker.Workspace.Cleanup == WorkerWorkspaceCleanupState.Removed)
            {
                return recorded = current;
            }
            try
            {
                // Passes the revision just read; a stale revision raises the concurrency error,
                // and the loop rereads and tries again.
                return recorded = await store.RecordWorkerWorkspaceCleanupAsync(
                    current.Id, current.Revision, observation, CancellationToken.None).ConfigureAwait(false);
            }
            catch (SessionStoreConcurrencyException)
            {
                // An outcome read atomically claimed retention between observation and settlement.
                continue;
            }
        }
        }
        finally
        {
            operation.Release();
        }
    }

    private async Task<WorkerWorkspaceCleanup> ObserveAsync(CancellationToken cancellationToken)
    {
        var workspace = worker.Worker.Workspace;
        if (workspace.Strategy == WorkerWorkspaceStrategy.None)
        {
            return new(WorkerWorkspaceCleanupState.Retained, null,
                "Existing directories are not Core-owned and are never automatically removed.");
        }
        // Removal goes ahead only for a worktree that Core created and confirmed, whose canonical
        // path equals the intended path and whose folder name is the worker id in "D" format; any
        // mismatch keeps the directory.
        if (!workspace.CreatedByCore
            || workspace.Acquisition != WorkerWorkspaceAcquisitionState.Confirmed
            || workspace.CanonicalPath is null
            || workspace.CanonicalPath != workspace.IntendedPath
            || Path.GetFileName(workspace.CanonicalPath) != worker.Id.ToString("D"))
        {
            return new(
                WorkerWorkspaceCleanupState.Retained, null,
                "Worktree ownership was not confirmed; retain the recorded location for inspection.");
        }
        var operation = await resources.Git.RemoveOwnedWorktreeAsync(
            resources.Scope, workspace.CanonicalPath, WorkerWorkspaceResources.RecordedPlan(workspace), cancellationToken).ConfigureAwait(false);
        // Any Git status other than Removed or Retained maps to Failed.
        var state = operation.Status switch
        {
            GitRemovalStatus.Removed => WorkerWorkspaceCleanupState.Removed,
            GitRemovalStatus.Retained => WorkerWorkspaceCleanupState.Retained,
            _ => WorkerWorkspaceCleanupState.Failed
        };
        // If Git gives no diagnostic, a Removed result carries null and every other state gets the
        // generic preservation message.
        return new(
            state, operation.Preservation,
            operation.Diagnostic
            ?? (operation.Status == GitRemovalStatus.Removed ? null : "Git preservation checks retained the worker workspace."));
    }

    public async ValueTask DisposeAsync()
    {
        Task requestedCancellation;
        lock (closeGate)
        {
            // Never capture the caller's CancellationToken as this run's cached closing reason.
            requestedCancellation = cancellation ?? (cancellation = closing.CancelAsync());
        }
        // Avoids adopting an unrelated continuation cancellation as this run's close reason.
        await requestedCancellation.ConfigureAwait(false);
        // Drain the host's own, non-disposed operation task before closing its ambient resources.
        await operation.WaitAsync().ConfigureAwait(false);
        try
        {
            // Later disposals still wait on the semaphore, then return here without disposing
            // again.
            if (disposed)
            {
                return;
            }
            await resources.DisposeAsync().ConfigureAwait(false);
            // Disposed only after resources, since the closing token can still be linked into work
            // that resource disposal waits on.
            closing.Dispose();
            disposed = true;
        }
        finally
        {
            operation.Release();
        }
    }
}
