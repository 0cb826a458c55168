using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Holds one worker run's process set, file scope, bound git access and authority grant, all tied
/// to the worker's scope target. Disposing it releases all four.
/// </summary>
internal sealed class WorkerWorkspaceResources : IAsyncDisposable
{
    private readonly HostScopeAuthority.OperationGrant authority;
    internal WorkerWorkspaceResources(StoredSession worker, Guid runId, IFileScopeFactory files,
        HostScopeAuthority.Writer authority, ICommandSandboxProvider processes, ICoreGit git,
        TimeSpan grace, FileScopeSnapshot scopeFiles, ExecutionPolicy policy, ExecutionPolicy scopePolicy)
    {
        Scope = new HostScopeTarget(HostScopeKind.Worker, worker.Id);
        Processes = new(processes, new(worker.Id), Scope, runId, policy, [], grace);
        Files = files.Create(() => scopeFiles, _ => Task.FromResult(scopePolicy));
        Git = git.Bind(Processes, Files, Scope);
        // If granting the operation fails, the file scope created above is released before
        // rethrowing; the process set and git binding are left as they are.
        try { this.authority = authority.GrantOperation(Scope, runId, new(scopeFiles, policy)); }
        catch { Files.Dispose(); throw; }
    }
    internal HostScopeTarget Scope { get; }
    internal AgentRunProcesses Processes { get; }
    internal IManagedFileScope Files { get; }
    internal ICoreGit Git { get; }

    /// <summary>
    /// Returns a copy whose file roots and writable roots are new arrays, so later changes to the
    /// caller's worker lists do not reach the copy. Other members are carried over by the record
    /// copy.
    /// </summary>
    internal static StoredSession Own(StoredSession worker) => worker with
    {
        Worker = worker.Worker with
        {
            Files = worker.Worker.Files with { Roots = [.. worker.Worker.Files.Roots] },
            Policy = worker.Worker.Policy with { WritableRoots = [.. worker.Worker.Policy.WritableRoots] }
        }
    };
    /// <summary>
    /// Rebuilds the worktree plan from what the snapshot recorded, not from a fresh preparation.
    /// </summary>
    internal static PreparedGitWorktree RecordedPlan(WorkerWorkspaceSnapshot workspace) => new(
        workspace.RepositoryPath, workspace.RepositoryIdentity, workspace.RequestedSourceRef,
        workspace.BaseCommit, workspace.BranchName);
    internal async Task<bool> MatchesRecordedWorktreeAsync(WorkerWorkspaceSnapshot workspace,
        CancellationToken cancellationToken)
    {
        // A null result, meaning nothing was found at the intended path, counts as a mismatch.
        GitRepositorySnapshot? path = await Git.InspectAsync(Scope, workspace.IntendedPath,
            cancellationToken).ConfigureAwait(false);
        // All three must agree: worktree path, common git directory as the repository identity,
        // and the branch ref. For example, branch "feature-x" must appear as
        // "refs/heads/feature-x".
        return path is not null && path.WorktreePath == workspace.IntendedPath &&
            path.CommonDirectory == workspace.RepositoryIdentity &&
            path.BranchRef == $"refs/heads/{workspace.BranchName}";
    }
    /// <summary>
    /// Processes are disposed first, then the file scope, then the authority grant, so running
    /// commands stop while their files and grant still exist.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Processes.DisposeAsync().ConfigureAwait(false);
        Files.Dispose();
        authority.Dispose();
    }
}
