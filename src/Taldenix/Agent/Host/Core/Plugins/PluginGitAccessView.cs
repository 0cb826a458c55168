/*
 * Wraps an IGitAccess so every Git call made through it runs under a plugin generation's lifetime.
 * Each async member passes its inner call to OwnAsync as a lambda. OwnAsync opens a
 * PluginOwnedOperation from the generation and the caller's token, checks the generation's fence,
 * and only then invokes the inner method with the operation's token. ForInvocation and ForFolder
 * check the fence at once and wrap the narrowed inner view in a new instance bound to the same
 * generation, so every view derived from this one stays tied to that lifetime.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Both primary-constructor parameters are captured for the life of the instance. Derived views
/// hold a different inner git but the same generation object, so the fence checks in all of them
/// read one shared generation.
/// </summary>
internal sealed class PluginGitAccessView(IGitAccess git, PluginGenerationLifetime generation) : IGitAccess
{
    /// <summary>
    /// Capability queries go through the same fence check and operation scope as the mutating
    /// operations. The only members that do not go through OwnAsync are the two view factories, and
    /// they check the fence themselves.
    /// </summary>
    public Task<GitCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        => OwnAsync(token => git.GetCapabilitiesAsync(token), cancellationToken);

    /// <summary>
    /// Every async member follows this shape. The lambda closes over the arguments unchanged and
    /// replaces only the token, so the inner git sees operation.Token instead of cancellationToken.
    /// Arguments are not validated here and are handed on as given.
    /// </summary>
    public Task<GitRepositorySnapshot> InspectAsync(HostScopeTarget scope, string directory, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.InspectAsync(scope, directory, token), cancellationToken);

    public Task<GitRepositoryLocation> LocateAsync(HostScopeTarget scope, string directory, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.LocateAsync(scope, directory, token), cancellationToken);

    public Task<GitRepositorySnapshot> CloneAsync(HostScopeTarget scope, GitCloneRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CloneAsync(scope, request, token), cancellationToken);

    public Task<GitFetchResult> FetchAsync(HostScopeTarget scope, GitFetchRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.FetchAsync(scope, request, token), cancellationToken);

    public Task<IReadOnlyList<GitRemoteInfo>> ReadRemotesAsync(HostScopeTarget scope, string directory, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadRemotesAsync(scope, directory, token), cancellationToken);

    public Task<GitCommitResolution> ResolveCommitAsync(HostScopeTarget scope, string directory, string reference, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ResolveCommitAsync(scope, directory, reference, token), cancellationToken);

    public Task<string?> ReadCommitMessageAsync(HostScopeTarget scope, string directory, string commit, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadCommitMessageAsync(scope, directory, commit, token), cancellationToken);

    public Task<GitDiffResult> ReadDiffAsync(HostScopeTarget scope, GitDiffRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadDiffAsync(scope, request, token), cancellationToken);

    public Task<GitPushResult> PushAsync(HostScopeTarget scope, GitPushRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.PushAsync(scope, request, token), cancellationToken);

    public Task<GitWorktreeSnapshot> CreateWorktreeAsync(HostScopeTarget scope, GitWorktreeRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CreateWorktreeAsync(scope, request, token), cancellationToken);

    /// <summary>
    /// Commit, push and the other writing operations get no extra handling beyond the fence check
    /// and operation scope. Any failure from the inner git surfaces unchanged through the returned
    /// Task.
    /// </summary>
    public Task<GitCommitResult> CommitAsync(HostScopeTarget scope, GitCommitRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CommitAsync(scope, request, token), cancellationToken);

    public Task<GitPreservationCheck> CheckPreservationAsync(HostScopeTarget scope, string worktreePath, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CheckPreservationAsync(scope, worktreePath, token), cancellationToken);

    public Task<GitRemovalResult> RemoveWorktreeAsync(HostScopeTarget scope, string worktreePath, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.RemoveWorktreeAsync(scope, worktreePath, token), cancellationToken);

    public Task<GitResetResult> ResetWorktreeAsync(HostScopeTarget scope, GitResetRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ResetWorktreeAsync(scope, request, token), cancellationToken);

    public Task<GitBranchResult> CreateBranchAsync(HostScopeTarget scope, GitBranchCreateRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CreateBranchAsync(scope, request, token), cancellationToken);

    public Task<GitBranchResult> DeleteBranchAsync(HostScopeTarget scope, GitBranchDeleteRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.DeleteBranchAsync(scope, request, token), cancellationToken);

    /// <summary>
    /// MergeAsync, RebaseAsync and CherryPickAsync all return GitSequenceResult from the inner git
    /// as is. The view does not inspect or alter results for any member.
    /// </summary>
    public Task<GitSequenceResult> MergeAsync(HostScopeTarget scope, GitMergeRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.MergeAsync(scope, request, token), cancellationToken);

    public Task<GitStashSaveResult> SaveStashAsync(HostScopeTarget scope, GitStashSaveRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.SaveStashAsync(scope, request, token), cancellationToken);

    public Task<IReadOnlyList<GitStashEntry>> ListStashesAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ListStashesAsync(scope, repository, token), cancellationToken);

    public Task<GitStashApplyResult> ApplyStashAsync(HostScopeTarget scope, GitStashApplyRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ApplyStashAsync(scope, request, token), cancellationToken);

    public Task<GitStashDropResult> DropStashAsync(HostScopeTarget scope, GitStashDropRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.DropStashAsync(scope, request, token), cancellationToken);

    public Task<GitRestoreResult> RestorePathsAsync(HostScopeTarget scope, GitRestoreRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.RestorePathsAsync(scope, request, token), cancellationToken);

    public Task<GitStatusSnapshot> ReadStatusAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadStatusAsync(scope, repository, token), cancellationToken);

    public Task<GitHistoryPage> ReadHistoryAsync(HostScopeTarget scope, GitHistoryRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadHistoryAsync(scope, request, token), cancellationToken);

    public Task<GitAncestryResult> ReadAncestryAsync(HostScopeTarget scope, GitAncestryRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadAncestryAsync(scope, request, token), cancellationToken);

    public Task<GitRemoteRefsResult> ReadRemoteRefsAsync(HostScopeTarget scope, GitRemoteRefsRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadRemoteRefsAsync(scope, request, token), cancellationToken);

    public Task<GitStageResult> StageAsync(HostScopeTarget scope, GitStageRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.StageAsync(scope, request, token), cancellationToken);

    public Task<GitSequenceResult> RebaseAsync(HostScopeTarget scope, GitRebaseRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.RebaseAsync(scope, request, token), cancellationToken);

    public Task<GitSequenceResult> CherryPickAsync(HostScopeTarget scope, GitCherryPickRequest request, CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CherryPickAsync(scope, request, token), cancellationToken);

    /// <summary>
    /// Produces a view scoped to one tool invocation. The null check runs first, so a null context
    /// throws ArgumentNullException even when the generation is fenced. Both checks throw
    /// synchronously at the call site rather than through a Task, unlike the async members.
    /// </summary>
    public IGitAccess ForInvocation(AgentToolExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        generation.ThrowIfFenced();
        // The inner git narrows itself first, and the result is rewrapped with the same
        // generation. Returning git.ForInvocation(context) directly would let calls on the new
        // view skip the operation scope and the fence check.
        return new PluginGitAccessView(git.ForInvocation(context), generation);
    }

    /// <summary>
    /// Unlike ForInvocation, absoluteFolder is not checked here. A null or relative path goes
    /// straight to the inner ForFolder once the fence check passes.
    /// </summary>
    public IGitAccess ForFolder(string absoluteFolder)
    {
        generation.ThrowIfFenced();
        // Each factory rewraps the inner git's own result, so views never nest. For example,
        // ForFolder(path).ForInvocation(ctx) on this view yields one wrapper around
        // inner.ForFolder(path).ForInvocation(ctx), not a wrapper around a wrapper.
        return new PluginGitAccessView(git.ForFolder(absoluteFolder), generation);
    }

    /// <summary>
    /// The multi-line members from here on take the same path as the single-line ones above: the
    /// arguments are forwarded as given and only the token is swapped.
    /// </summary>
    public Task<IReadOnlyList<GitBranchReference>> ReadBranchesAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadBranchesAsync(scope, repository, token), cancellationToken);

    public Task<GitBranchResult> CheckoutAsync(
        HostScopeTarget scope,
        GitCheckoutRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CheckoutAsync(scope, request, token), cancellationToken);

    public Task<GitUnstageResult> UnstageAsync(
        HostScopeTarget scope,
        GitUnstageRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.UnstageAsync(scope, request, token), cancellationToken);

    public Task<GitCommitResult> CommitStagedAsync(
        HostScopeTarget scope,
        GitCommitStagedRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.CommitStagedAsync(scope, request, token), cancellationToken);

    public Task<GitIndexFileContent> ReadFileAtIndexAsync(
        HostScopeTarget scope,
        GitIndexFileRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadFileAtIndexAsync(scope, request, token), cancellationToken);

    public Task<GitFileHistoryPage> ReadFileHistoryAsync(
        HostScopeTarget scope,
        GitFileHistoryRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadFileHistoryAsync(scope, request, token), cancellationToken);

    /// <summary>
    /// FetchConfiguredAsync, PullConfiguredAsync and PushConfiguredAsync take only a repository
    /// string, not a request object. That string is forwarded unchanged, and the GitCommandResult
    /// comes back as the inner git produced it.
    /// </summary>
    public Task<GitCommandResult> FetchConfiguredAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.FetchConfiguredAsync(scope, repository, token), cancellationToken);

    public Task<GitCommandResult> PullConfiguredAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.PullConfiguredAsync(scope, repository, token), cancellationToken);

    public Task<GitCommandResult> PushConfiguredAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.PushConfiguredAsync(scope, repository, token), cancellationToken);

    public Task<GitCommandResult> ResolveConflictAsync(
        HostScopeTarget scope,
        GitFileActionRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ResolveConflictAsync(scope, request, token), cancellationToken);

    /// <summary>
    /// DeleteFileAsync returns FileOperationOutcome rather than a Git-specific result type, but its
    /// ownership and fencing are identical to the other members.
    /// </summary>
    public Task<FileOperationOutcome> DeleteFileAsync(
        HostScopeTarget scope,
        GitFileActionRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.DeleteFileAsync(scope, request, token), cancellationToken);

    public Task<GitIgnoreResult> IgnoreFileAsync(
        HostScopeTarget scope,
        GitFileActionRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.IgnoreFileAsync(scope, request, token), cancellationToken);

    public Task<GitFileContent> ReadFileAtCommitAsync(
        HostScopeTarget scope,
        GitFileAtCommitRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadFileAtCommitAsync(scope, request, token), cancellationToken);

    public Task<IReadOnlyList<GitTreeEntry>> ReadTreeAsync(
        HostScopeTarget scope,
        GitTreeRequest request,
        CancellationToken cancellationToken = default)
        => OwnAsync(token => git.ReadTreeAsync(scope, request, token), cancellationToken);

    /// <summary>
    /// Because the method is async, any exception is delivered through the returned Task rather
    /// than at the call site of the public member. This covers the fence check, a synchronous throw
    /// inside call, and a fault of the task that call returns.
    /// </summary>
    private async Task<T> OwnAsync<T>(
        Func<CancellationToken, Task<T>> call,
        CancellationToken cancellationToken)
    {
        // The operation is created before the fence check so that the using declaration covers it,
        // and it is still disposed if ThrowIfFenced throws. It is disposed only after the awaited
        // inner task completes, fails or is cancelled, so it spans the whole inner call.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // If this throws, call is never invoked, so nothing reaches the inner git through this
        // path once the check fails.
        generation.ThrowIfFenced();
        // The inner call gets operation.Token, not cancellationToken. ConfigureAwait(false) means
        // the continuation that disposes the operation does not resume on a captured
        // synchronization context.
        return await call(operation.Token).ConfigureAwait(false);
    }
}
