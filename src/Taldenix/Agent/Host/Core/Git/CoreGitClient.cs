/*
 * Wraps a core git service reached through a CoreServiceHandle so callers can use ICoreGit and the
 * GitAccessRoute views without holding the service themselves. Each public workspace, worktree,
 * branch or remote method goes through CoreAsync, which passes the handle, notifier and clock to
 * CoreServiceWait and applies the stored route to the service instance that call receives. The
 * route is a composed function: the public constructor starts with identity, Bind stacks a Bind
 * step onto it, and Bound and Folder wrap it in an InvocationRoute that adds ForInvocation or
 * ForFolder. A bound client, and any InvocationRoute, refuses folder views.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Git;

public sealed class CoreGitClient : GitAccessRoute, ICoreGit
{
    /// <summary>
    /// Applied inside each call's callback rather than once at construction, so the composed steps
    /// run against the service instance handed to that callback.
    /// </summary>
    private readonly Func<ICoreGit, ICoreGit> route;
    /// <summary>
    /// True only for clients made by Bind; it makes Folder throw instead of building a folder
    /// route.
    /// </summary>
    private readonly bool bound;

    public CoreGitClient(
        CoreServiceHandle<ICoreGit> git,
        IChangeNotifier publication,
        TimeProvider time) : this(
        git,
        publication,
        time,
        service => service,
        false)
    {
    }

    private CoreGitClient(
        CoreServiceHandle<ICoreGit> git,
        IChangeNotifier publication,
        TimeProvider time,
        Func<ICoreGit, ICoreGit> route,
        bool bound) : base(git, publication, time)
    {
        this.route = route;
        this.bound = bound;
    }

    /// <summary>
    /// Hands the base class the routed view: the raw service for an unbound client, the bound
    /// service after Bind.
    /// </summary>
    private protected override IGitAccess Access(ICoreGit service) => route(service);

    /// <summary>
    /// Keeps any Bind steps already in route and layers ForInvocation on top, in a new
    /// InvocationRoute sharing this client's handle, notifier and clock.
    /// </summary>
    private protected override IGitAccess Bound(
        AgentToolExecutionContext context) =>
        new InvocationRoute(
            Handle,
            Publication,
            Time,
            service => route(service).ForInvocation(context));

    /// <summary>
    /// A bound client refuses folder scoping with FolderRefusal; an unbound one layers ForFolder
    /// onto its current route.
    /// </summary>
    private protected override IGitAccess Folder(string root)
    {
        if (bound)
        {
            throw new ArgumentException(FolderRefusal, nameof(root));
        }

        return new InvocationRoute(
            Handle,
            Publication,
            Time,
            service => route(service).ForFolder(root));
    }

    /// <summary>
    /// These methods forward their arguments unchanged through CoreAsync; the lambda uses the token
    /// that CoreServiceWait passes in, not cancellationToken directly.
    /// </summary>
    public Task<WorkspaceCreateResult> CreateWorkspaceAsync(
        HostScopeTarget scope,
        WorkspaceCreateRequest request,
        WorkspaceActor actor,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.CreateWorkspaceAsync(scope, request, actor, token),
            cancellationToken);

    public Task<WorkspaceInspection> InspectWorkspaceAsync(
        HostScopeTarget scope,
        string folder,
        IReadOnlyList<WorkspaceRepository> repositories,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.InspectWorkspaceAsync(
                scope,
                folder,
                repositories,
                token),
            cancellationToken);

    public Task<WorkspaceRemovalResult> RemoveWorkspaceAsync(
        HostScopeTarget scope,
        string path,
        WorkspaceActor actor,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.RemoveWorkspaceAsync(scope, path, actor, token),
            cancellationToken);

    public Task<WorkspaceRepairResult> RepairWorkspaceAsync(
        HostScopeTarget scope,
        WorkspaceRepairRequest request,
        WorkspaceActor actor,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.RepairWorkspaceAsync(scope, request, actor, token),
            cancellationToken);

    public Task<PreparedGitWorktree> PrepareWorktreeAsync(
        HostScopeTarget scope,
        string repositoryPath,
        string? sourceRef,
        string branchName,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.PrepareWorktreeAsync(
                scope,
                repositoryPath,
                sourceRef,
                branchName,
                token),
            cancellationToken);

    public Task<GitWorktreeSnapshot> CreatePreparedWorktreeAsync(
        HostScopeTarget scope,
        PreparedGitWorktree prepared,
        string worktreePath,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.CreatePreparedWorktreeAsync(
                scope,
                prepared,
                worktreePath,
                token),
            cancellationToken);

    public Task<GitWorktreeSnapshot> ReattachPreparedWorktreeAsync(
        HostScopeTarget scope,
        PreparedGitWorktree prepared,
        string worktreePath,
        string expectedHead,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.ReattachPreparedWorktreeAsync(
                scope,
                prepared,
                worktreePath,
                expectedHead,
                token),
            cancellationToken);

    public Task<GitRemovalResult> RemoveOwnedWorktreeAsync(
        HostScopeTarget scope,
        string worktreePath,
        PreparedGitWorktree expected,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.RemoveOwnedWorktreeAsync(
                scope,
                worktreePath,
                expected,
                token),
            cancellationToken);

    public Task DeleteCreatedBranchAsync(
        HostScopeTarget scope,
        GitWorktreeSnapshot created,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            async (service, token) =>
            {
                // CoreAsync needs a result type, so completion is mapped to a throwaway true and
                // the resulting Task<bool> is returned as a plain Task.
                await service.DeleteCreatedBranchAsync(scope, created, token).ConfigureAwait(false);
                return true;
            },
            cancellationToken);

    public Task<IReadOnlyList<string>> ReadRemoteNamesAsync(
        HostScopeTarget scope,
        string? repository,
        CancellationToken cancellationToken = default) =>
        CoreAsync(
            (service, token) => service.ReadRemoteNamesAsync(scope, repository, token),
            cancellationToken);

    /// <summary>
    /// Returns a new client instead of changing this one, so routes chain: Bind(p1, f1, s1) then
    /// Bind(p2, f2, s2) gives service =&gt; service.Bind(p1, f1, s1).Bind(p2, f2, s2). Inside the
    /// lambda, bound is the HostScopeTarget parameter, which hides the bool field; the new client's
    /// field is set by the literal true.
    /// </summary>
    public ICoreGit Bind(
        IProcessAccess processes,
        IFileScope files,
        HostScopeTarget bound)
    {
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(files);

        return new CoreGitClient(
            Handle,
            Publication,
            Time,
            service => route(service).Bind(processes, files, bound),
            true);
    }

    /// <summary>
    /// Wraps the call's Task in a ValueTask to fit CoreServiceWait.InvokeAsync, and applies route
    /// inside that callback so every method sees the same composed view.
    /// </summary>
    private Task<TResult> CoreAsync<TResult>(
        Func<ICoreGit, CancellationToken, Task<TResult>> call,
        CancellationToken cancellationToken) =>
        CoreServiceWait.InvokeAsync(
            Handle,
            Publication,
            Time,
            (service, token) => new ValueTask<TResult>(call(route(service), token)),
            cancellationToken);

    /// <summary>
    /// View for one invocation or folder: its route yields IGitAccess rather than ICoreGit, so it
    /// offers no Bind, and its Folder override always throws.
    /// </summary>
    private sealed class InvocationRoute : GitAccessRoute
    {
        private readonly Func<ICoreGit, IGitAccess> route;

        public InvocationRoute(
            CoreServiceHandle<ICoreGit> git,
            IChangeNotifier publication,
            TimeProvider time,
            Func<ICoreGit, IGitAccess> route) : base(git, publication, time)
        {
            this.route = route;
        }

        private protected override IGitAccess Access(ICoreGit service) => route(service);

        /// <summary>
        /// Invocation contexts stack: calling Bound again adds another ForInvocation over the one
        /// already in route.
        /// </summary>
        private protected override IGitAccess Bound(
            AgentToolExecutionContext context) =>
            new InvocationRoute(
                Handle,
                Publication,
                Time,
                service => route(service).ForInvocation(context));

        private protected override IGitAccess Folder(string root) =>
            throw new ArgumentException(FolderRefusal, nameof(root));
    }
}
