using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using GitOperationChecks = Taldenix.Agent.Host.Core.Git.GitOperationChecks;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Owns the follow-up worker's capability scope and any capture-governed workspace acquisition.</summary>
internal sealed class WorkerWorkspaceAcquisitionRun : IAsyncDisposable
{
    private readonly ISessionStore store;
    private readonly StoredSession worker;
    private readonly Func<StoredSession, WorkerWorkspaceAcquisition, Task<StoredSession>> finish;
    private readonly WorkerWorkspaceResources resources;
    private readonly CancellationTokenSource closing = new();
    private readonly object gate = new();
    private readonly TaskCompletionSource<StoredSession> entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task<StoredSession>? acquisition;
    private Task? disposal;
    private Task? cancellation;
    private bool disposed;

    /// <summary>Completes with the durable starting record when owned provisioning begins, or null when no provisioning begins.</summary>
    internal Task<StoredSession> Entered => entered.Task;

    /// <summary>
    /// Validates the worker before any provisioning. It throws unless the worker is Activating or
    /// Preparing and its workspace is NotStarted (planned) or Confirmed. A planned worktree also widens
    /// the read and write roots, using the folder's parent directory and the intended path.
    /// </summary>
    internal WorkerWorkspaceAcquisitionRun(
        ISessionStore store,
        StoredSession worker,
        Guid runId,
        IFileScopeFactory files,
        HostScopeAuthority.Writer authority,
        ICommandSandboxProvider processes,
        ICoreGit git,
        TimeSpan grace,
        Func<StoredSession, WorkerWorkspaceAcquisition, Task<StoredSession>> finish)
    {
        this.store = store;
        this.finish = finish;
        ArgumentNullException.ThrowIfNull(worker);
        // Every later read goes through this owned copy, not the caller's instance.
        this.worker = worker = WorkerWorkspaceResources.Own(worker);
        if (worker.Status is not SessionStatus.Activating and not SessionStatus.Preparing
            || worker.Worker.Workspace.Acquisition is not (WorkerWorkspaceAcquisitionState.NotStarted or WorkerWorkspaceAcquisitionState.Confirmed))
        {
            throw new InvalidOperationException("Acquisition requires a starting worker with a persisted workspace plan or retained workspace.");
        }
        // Acquisition completes before the model turn, so the repository required by its Git intent
        // must also be in the tool filesystem grants and default Git filesystem boundary. Core also
        // trusts its fixed per-worker parent before any repair operation inspects that directory.
        var readOnly = worker.Worker.Files;
        var policy = worker.Worker.Policy;
        string? managedRoot = null;
        if (worker.Worker.Workspace.Strategy == WorkerWorkspaceStrategy.Worktree
            && worker.Worker.Workspace.Acquisition == WorkerWorkspaceAcquisitionState.NotStarted)
        {
            // A worktree is only provisioned when the captured grants allow writes to the recorded
            // repository, and this check runs before any path is derived.
            GitOperationChecks.RequireWrites(worker.Worker.Files, [worker.Worker.Workspace.RepositoryIdentity]);
            if (worker.Worker.Policy.SandboxLevel == CommandSandboxLevel.ReadOnly)
            {
                throw new UnauthorizedAccessException("Read-only policy cannot provision a worktree.");
            }
            managedRoot = Path.GetDirectoryName(worker.Worker.Workspace.IntendedPath)
                ?? throw new ArgumentException("A managed worktree needs its recorded host root.", nameof(worker));
            // The leaf folder must equal the worker id in "D" form, for example
            // ".../3f2b...-9c1a". That ties the directory to this one worker, so cleanup can later
            // confirm ownership by its name.
            if (Path.GetFileName(worker.Worker.Workspace.IntendedPath) != worker.Id.ToString("D"))
            {
                throw new ArgumentException("A managed worktree path must derive from its worker identity.", nameof(worker));
            }
            // The `with { }` clones leave the worker's recorded grants and policy untouched, and
            // the widened roots apply only to this run's resources.
            readOnly = readOnly with { Roots = [.. readOnly.Roots, new FileRoot(managedRoot, false)] };
            policy = policy with { WritableRoots = [.. policy.WritableRoots, worker.Worker.Workspace.IntendedPath] };
        }
        // The last policy also grants the parent root for writing, so the parent can be created.
        // Readable roots stay null when the policy had none, because extending null would turn
        // "unrestricted" into a fixed list.
        resources = new WorkerWorkspaceResources(
            worker, runId, files, authority, processes, git, grace, readOnly, policy,
            policy with
            {
                ReadableRoots = policy.ReadableRoots is null
                    ? null
                    : [.. policy.ReadableRoots, .. readOnly.Roots.Select(static root => root.Path)],
                WritableRoots = managedRoot is null ? policy.WritableRoots : [.. policy.WritableRoots, managedRoot]
            });
    }

    /// <summary>
    /// This call is idempotent: repeated calls return the same task. After disposal has begun, it
    /// throws instead of starting new work.
    /// </summary>
    internal Task<StoredSession> AcquireAsync(CancellationToken cancellationToken = default)
    {
        TaskCompletionSource<StoredSession> completion;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposal is not null, this);
            if (acquisition is not null)
            {
                return acquisition;
            }
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            acquisition = completion.Task;
        }
        // The work starts without flowing the caller's execution context, so ambient session state
        // does not leak into the background attempt.
        SessionExecutionContext.StartWithoutFlow(() => AcquireCoreAsync(completion, cancellationToken));
        return completion.Task;
    }

    private async Task AcquireCoreAsync(TaskCompletionSource<StoredSession> completion, CancellationToken cancellationToken)
    {
        try
        {
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, closing.Token);
            if (worker.Worker.Workspace.Acquisition == WorkerWorkspaceAcquisitionState.Confirmed)
            {
                // Standalone revalidation has no starting state to enter.
                this.entered.TrySetResult(null!);
                await ValidateRetainedWorkspaceAsync(cancellation.Token).ConfigureAwait(false);
                await resources.Processes.DisposeAsync().ConfigureAwait(false);
                completion.TrySetResult(worker);
                return;
            }
            // This durably records the Attempting state before any directory is touched. If the
            // worker record was changed first, the revision check fails.
            var entered = await store.BeginWorkerWorkspaceAsync(worker.Id, worker.Revision, cancellation.Token).ConfigureAwait(false);
            this.entered.TrySetResult(entered);
            WorkerWorkspaceAcquisition observation;
            try
            {
                observation = await AcquireDirectoryAsync(cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Do not force-remove merely because confirmation is missing. Retain the recorded location.
                observation = new(false, null, false, "Workspace acquisition did not confirm ownership; retain the intended location for inspection. It failed " + ExceptionLogText.Cause(exception));
            }
            // The process sandbox closes before settlement, so no tracked process outlives the
            // acquisition.
            await resources.Processes.DisposeAsync().ConfigureAwait(false);
            while (true)
            {
                try
                {
                    // A failed acquisition is still passed to finish as an observation. It is not
                    // thrown, so the record settles with a retained location instead of being left
                    // in Attempting.
                    var settled = await finish(entered, observation).ConfigureAwait(false);
                    completion.TrySetResult(settled);
                    break;
                }
                catch (SessionStoreConcurrencyException)
                {
                    // A concurrent reader claim may move retention between observation and settlement.
                    // Reread the durable record and rejoin only while the original attempt still owns it.
                    var current = await store.ReadWorkerAsync(entered.Id, CancellationToken.None).ConfigureAwait(false)
                        ?? throw new KeyNotFoundException("The worker was removed during workspace acquisition.");
                    // The retry continues only while the record is still in this attempt's
                    // Attempting acquisition and in a live or failed status. Any other state means
                    // someone else settled it, and the concurrency error is rethrown.
                    if (current.Worker.Workspace.Acquisition != WorkerWorkspaceAcquisitionState.Attempting
                        || current.Status is not SessionStatus.Activating and not SessionStatus.Failed and not SessionStatus.Preparing)
                    {
                        throw;
                    }
                    entered = current;
                }
            }
        }
        catch (OperationCanceledException exception)
        {
            // Entered is released on every failure path, so waiters never hang when the Begin step
            // itself throws or is cancelled.
            entered.TrySetResult(null!);
            completion.TrySetCanceled(exception.CancellationToken);
        }
        catch (Exception exception)
        {
            entered.TrySetResult(null!);
            completion.TrySetException(exception);
        }
    }

    private async Task<WorkerWorkspaceAcquisition> AcquireDirectoryAsync(CancellationToken cancellationToken)
    {
        var workspace = worker.Worker.Workspace;
        // The path was canonical when it was planned. If it resolves differently now, for example
        // through a new symlink, acquisition stops rather than working in another location.
        if (ToolPaths.Real(workspace.IntendedPath) != workspace.IntendedPath)
        {
            throw new IOException("The recorded canonical workspace path changed.");
        }
        if (workspace.Strategy == WorkerWorkspaceStrategy.None)
        {
            // Existing directories are checked only against the captured read grants, under
            // read-only mode and effect. No write grant is needed because Core never owns or
            // removes them.
            var authorization = PermissionEvaluator.Decide(
                [], PermissionMode.ReadOnly, ToolEffect.Read,
                new(PrimaryInputKind.Path, workspace.IntendedPath),
                [.. worker.Worker.Files.Roots.Select(static root => root.Path)]);
            if (authorization.Action != PermissionAction.Allow)
            {
                throw new UnauthorizedAccessException("The directory is outside the captured grants.");
            }
            // This is observation only; a check is never treated as authority.
            var info = await resources.Files.GetInfoAsync(workspace.IntendedPath, cancellationToken).ConfigureAwait(false)
                ?? throw new DirectoryNotFoundException("The worker directory is unavailable.");
            if (info.Kind != FileEntryKind.Directory)
            {
                throw new IOException("The worker workspace is not a directory.");
            }
            return new(true, info.Path, false, null);
        }
        // The parent directory is created first, because the worktree operations expect the
        // per-worker parent to exist.
        await resources.Files.CreateDirectoryAsync(Path.GetDirectoryName(workspace.IntendedPath), cancellationToken).ConfigureAwait(false);
        GitWorktreeSnapshot prepared;
        // Later turns that recorded a base or head commit reattach to the earlier branch. They
        // need a retained head commit, and a missing one is an error, never a fresh branch.
        if (worker.Worker.Turns[^1].Number > 1 && (workspace.Preservation?.HeadCommit is not null || workspace.BaseCommit is not null))
        {
            // A prior archived/recoverable worktree branch is the sole continuity record. Never recreate it from the request anchor.
            prepared = await resources.Git.ReattachPreparedWorktreeAsync(
                resources.Scope, WorkerWorkspaceResources.RecordedPlan(workspace), workspace.IntendedPath,
                workspace.Preservation?.HeadCommit ?? throw new IOException("The archived branch has no retained commit evidence."),
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            prepared = await resources.Git.CreatePreparedWorktreeAsync(
                resources.Scope, WorkerWorkspaceResources.RecordedPlan(workspace), workspace.IntendedPath, cancellationToken).ConfigureAwait(false);
        }
        // The true third value marks this worktree as Core-created, which later allows automatic
        // removal.
        return new(true, prepared.WorktreePath, true, null);
    }

    private async Task ValidateRetainedWorkspaceAsync(CancellationToken cancellationToken)
    {
        var workspace = worker.Worker.Workspace;
        // A retained workspace is reused only when it was never removed or failed cleanup, and its
        // recorded, intended and resolved paths all still agree.
        if (workspace.Cleanup is WorkerWorkspaceCleanupState.Removed or WorkerWorkspaceCleanupState.Failed
            || workspace.CanonicalPath != workspace.IntendedPath
            || ToolPaths.Real(workspace.IntendedPath) != workspace.IntendedPath)
        {
            throw new IOException("The retained worker workspace is unavailable or its canonical path changed.");
        }
        var info = await resources.Files.GetInfoAsync(workspace.IntendedPath, cancellationToken).ConfigureAwait(false);
        if (info is null || info.Kind != FileEntryKind.Directory)
        {
            throw new DirectoryNotFoundException("The retained worker directory is unavailable.");
        }
        if (workspace.Strategy == WorkerWorkspaceStrategy.Worktree
            && !await resources.MatchesRecordedWorktreeAsync(workspace, cancellationToken).ConfigureAwait(false))
        {
            throw new IOException("The retained worker repository, worktree or branch changed.");
        }
    }

    internal Task RequestCancellationAsync()
    {
        lock (gate)
        {
            // The close is requested once. Later callers share the same cancel task.
            return cancellation ??= closing.CancelAsync();
        }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        lock (gate)
        {
            // A faulted disposal is not cached, so a later Dispose call can retry it.
            if (disposal is not null and { IsFaulted: false })
            {
                return new(disposal);
            }
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            disposal = completion.Task;
        }
        _ = DisposeCoreAsync(completion);
        return new(completion.Task);
    }

    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            // This step runs only once. Acquisition is cancelled and awaited before resources are
            // released, so the attempt never works against disposed resources. Its outcome is
            // ignored here because the acquisition task already reports it.
            if (!disposed)
            {
                // Request closing directly, without adopting the caller link's cancellation reason.
                await RequestCancellationAsync().ConfigureAwait(false);
                Task<StoredSession>? acquisitionAttempt;
                lock (gate)
                {
                    acquisitionAttempt = acquisition;
                }
                if (acquisitionAttempt is not null)
                {
                    try { await acquisitionAttempt.ConfigureAwait(false); }
                    catch (Exception) { }
                }
                await resources.DisposeAsync().ConfigureAwait(false);
                closing.Dispose();
                disposed = true;
            }
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }
}
