/*
 * Forwards every IGitAccess operation to a core Git service reached through a CoreServiceHandle.
 * Each public operation wraps its arguments in a lambda and passes it to CallAsync, which hands
 * the handle, change notifier and time provider to CoreServiceWait.InvokeAsync. Once that
 * invocation supplies the ICoreGit service, the derived class's Access method chooses which
 * IGitAccess on it the operation runs against, so the subclass decides the scope of every call.
 * ForInvocation and ForFolder never touch the service: they check their argument and let the
 * subclass build a new access through Bound or Folder. The three dependencies are set once in the
 * constructor and shared by every call.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Core.Git;

/// <summary>
/// Host-side <see cref="IGitAccess"/> that forwards every call to the core Git service. Each call
/// waits for that service to become available, within a bound measured by the supplied time provider.
/// </summary>
public abstract class GitAccessRoute : IGitAccess
{
    /// <summary>
    /// Refusal text available to derived routes as a compile-time constant. It states that an
    /// access tied to an owner cannot open a user folder, which is the situation a subclass's
    /// Folder implementation can report.
    /// </summary>
    private protected const string FolderRefusal = "This Git access is bound to an owner and cannot open a user folder.";

    /// <summary>
    /// The constructor is private protected, so only derived classes in the same assembly can call
    /// it, which keeps every concrete route inside this assembly. None of the arguments are checked
    /// for null here; they are stored as given and first used when an operation runs.
    /// </summary>
    private protected GitAccessRoute(CoreServiceHandle<ICoreGit> git, IChangeNotifier publication, TimeProvider time)
    {
        // The handle is the only path to the core Git service; no ICoreGit instance is cached on
        // this object, so each operation obtains the service anew through the wait.
        Handle = git;
        // The notifier is not used directly by this class; it is handed unchanged to
        // CoreServiceWait on every call alongside the handle.
        Publication = publication;
        // The wait bound is measured by this provider rather than the system clock directly, so
        // substituting a controllable TimeProvider changes how elapsed time is observed for every
        // forwarded call.
        Time = time;
    }

    /// <summary>
    /// Get-only and assigned only in the constructor, so the handle stays the same for the lifetime
    /// of the route; derived classes can read it but not replace it.
    /// </summary>
    private protected CoreServiceHandle<ICoreGit> Handle { get; }
    /// <summary>
    /// Same lifetime rule as the handle: fixed at construction and readable by derived classes.
    /// </summary>
    private protected IChangeNotifier Publication { get; }
    /// <summary>
    /// Same lifetime rule: fixed at construction and readable by derived classes.
    /// </summary>
    private protected TimeProvider Time { get; }

    /// <summary>
    /// Builds the callback that InvokeAsync runs once the service is available: it calls Access on
    /// the supplied service and invokes the operation with the token InvokeAsync provides, not
    /// necessarily the caller's original token. The operation's Task is wrapped in a ValueTask to
    /// fit the callback's return type, and the combined result comes back as a Task. For example,
    /// ReadStatusAsync(scope, "repo") becomes Access(service).ReadStatusAsync(scope, "repo", token)
    /// inside that callback. Because Access runs inside the callback, any exception it throws
    /// synchronously surfaces there rather than before the wait.
    /// </summary>
    private Task<TResult> CallAsync<TResult>(
        Func<IGitAccess, CancellationToken, Task<TResult>> call,
        CancellationToken cancellationToken) =>
        CoreServiceWait.InvokeAsync(Handle, Publication, Time,
            (service, token) => new ValueTask<TResult>(call(Access(service), token)), cancellationToken);

    /// <summary>
    /// Maps the resolved ICoreGit to the IGitAccess that the forwarded operation actually runs on.
    /// It is called once per operation, only after the service has been obtained, so
    /// implementations receive a live service and can apply their own scope each time.
    /// </summary>
    private protected abstract IGitAccess Access(ICoreGit service);
    /// <summary>
    /// Builds the access used for one tool execution context. ForInvocation has already rejected a
    /// null context before this is reached, so implementations can rely on a non-null argument.
    /// </summary>
    private protected abstract IGitAccess Bound(AgentToolExecutionContext context);
    /// <summary>
    /// Builds the access for a folder root. ForFolder guarantees the root is neither null, empty
    /// nor whitespace, but nothing here checks that it is actually an absolute path.
    /// </summary>
    private protected abstract IGitAccess Folder(string root);

    /// <inheritdoc />
    public Task<GitCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.GetCapabilitiesAsync(token), cancellationToken);

    /// <inheritdoc />
    public Task<GitRepositorySnapshot> InspectAsync(
        HostScopeTarget scope, string directory, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.InspectAsync(scope, directory, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitRepositoryLocation> LocateAsync(
        HostScopeTarget scope, string directory, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.LocateAsync(scope, directory, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitRepositorySnapshot> CloneAsync(
        HostScopeTarget scope, GitCloneRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CloneAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitFetchResult> FetchAsync(
        HostScopeTarget scope, GitFetchRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.FetchAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitFileContent> ReadFileAtCommitAsync(
        HostScopeTarget scope, GitFileAtCommitRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadFileAtCommitAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<GitTreeEntry>> ReadTreeAsync(
        HostScopeTarget scope, GitTreeRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadTreeAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<GitRemoteInfo>> ReadRemotesAsync(
        HostScopeTarget scope, string directory, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadRemotesAsync(scope, directory, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitCommitResolution> ResolveCommitAsync(
        HostScopeTarget scope, string directory, string reference, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ResolveCommitAsync(scope, directory, reference, token), cancellationToken);

    /// <inheritdoc />
    public Task<string> ReadCommitMessageAsync(
        HostScopeTarget scope, string directory, string commit, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadCommitMessageAsync(scope, directory, commit, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitDiffResult> ReadDiffAsync(
        HostScopeTarget scope, GitDiffRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadDiffAsync(scope, request, token), cancellationToken);


    /// <inheritdoc />
    public Task<GitPushResult> PushAsync(
        HostScopeTarget scope, GitPushRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.PushAsync(scope, request, token), cancellationToken);


    /// <inheritdoc />
    public Task<GitWorktreeSnapshot> CreateWorktreeAsync(
        HostScopeTarget scope, GitWorktreeRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CreateWorktreeAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitCommitResult> CommitAsync(
        HostScopeTarget scope, GitCommitRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CommitAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitPreservationCheck> CheckPreservationAsync(
        HostScopeTarget scope, string worktreePath, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CheckPreservationAsync(scope, worktreePath, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitRemovalResult> RemoveWorktreeAsync(
        HostScopeTarget scope, string worktreePath, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.RemoveWorktreeAsync(scope, worktreePath, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitResetResult> ResetWorktreeAsync(
        HostScopeTarget scope, GitResetRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ResetWorktreeAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitBranchResult> CreateBranchAsync(
        HostScopeTarget scope, GitBranchCreateRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CreateBranchAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitBranchResult> DeleteBranchAsync(
        HostScopeTarget scope, GitBranchDeleteRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.DeleteBranchAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitSequenceResult> MergeAsync(
        HostScopeTarget scope, GitMergeRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.MergeAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitStashSaveResult> SaveStashAsync(
        HostScopeTarget scope, GitStashSaveRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.SaveStashAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<GitStashEntry>> ListStashesAsync(
        HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ListStashesAsync(scope, repository, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitStashApplyResult> ApplyStashAsync(
        HostScopeTarget scope, GitStashApplyRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ApplyStashAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitStashDropResult> DropStashAsync(
        HostScopeTarget scope, GitStashDropRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.DropStashAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitRestoreResult> RestorePathsAsync(
        HostScopeTarget scope, GitRestoreRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.RestorePathsAsync(scope, request, token), cancellationToken);


    /// <inheritdoc />
    public Task<GitStatusSnapshot> ReadStatusAsync(
        HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadStatusAsync(scope, repository, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitHistoryPage> ReadHistoryAsync(
        HostScopeTarget scope, GitHistoryRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadHistoryAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitAncestryResult> ReadAncestryAsync(
        HostScopeTarget scope, GitAncestryRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadAncestryAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitRemoteRefsResult> ReadRemoteRefsAsync(
        HostScopeTarget scope, GitRemoteRefsRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadRemoteRefsAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitStageResult> StageAsync(
        HostScopeTarget scope, GitStageRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.StageAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitSequenceResult> RebaseAsync(
        HostScopeTarget scope, GitRebaseRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.RebaseAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitSequenceResult> CherryPickAsync(
        HostScopeTarget scope, GitCherryPickRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CherryPickAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public IGitAccess ForInvocation(AgentToolExecutionContext context)
    {
        // Rejecting null here, with ArgumentNullException, means Bound implementations never have
        // to handle a missing context themselves.
        ArgumentNullException.ThrowIfNull(context);
        // The returned access is whatever Bound produces. No service wait happens on this path, so
        // creating a bound access does not depend on the core Git service being available at that
        // moment.
        return Bound(context);
    }

    /// <inheritdoc />
    public IGitAccess ForFolder(string absoluteFolder)
    {
        // Null throws ArgumentNullException; an empty string or one such as "   " throws
        // ArgumentException. A relative value such as "src" passes this check, since only
        // blankness is tested.
        ArgumentException.ThrowIfNullOrWhiteSpace(absoluteFolder);
        // Like ForInvocation, this does not contact the service; the result, or any refusal, comes
        // entirely from the derived class's Folder implementation.
        return Folder(absoluteFolder);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<GitBranchReference>> ReadBranchesAsync(
        HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadBranchesAsync(scope, repository, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitBranchResult> CheckoutAsync(
        HostScopeTarget scope, GitCheckoutRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CheckoutAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitUnstageResult> UnstageAsync(
        HostScopeTarget scope, GitUnstageRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.UnstageAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitCommitResult> CommitStagedAsync(
        HostScopeTarget scope, GitCommitStagedRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.CommitStagedAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitIndexFileContent> ReadFileAtIndexAsync(
        HostScopeTarget scope, GitIndexFileRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadFileAtIndexAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitFileHistoryPage> ReadFileHistoryAsync(
        HostScopeTarget scope, GitFileHistoryRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ReadFileHistoryAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitCommandResult> FetchConfiguredAsync(
        HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.FetchConfiguredAsync(scope, repository, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitCommandResult> PullConfiguredAsync(
        HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.PullConfiguredAsync(scope, repository, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitCommandResult> PushConfiguredAsync(
        HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.PushConfiguredAsync(scope, repository, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitCommandResult> ResolveConflictAsync(
        HostScopeTarget scope, GitFileActionRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.ResolveConflictAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<FileOperationOutcome> DeleteFileAsync(
        HostScopeTarget scope, GitFileActionRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.DeleteFileAsync(scope, request, token), cancellationToken);

    /// <inheritdoc />
    public Task<GitIgnoreResult> IgnoreFileAsync(
        HostScopeTarget scope, GitFileActionRequest request, CancellationToken cancellationToken = default) =>
        CallAsync((access, token) => access.IgnoreFileAsync(scope, request, token), cancellationToken);
}
