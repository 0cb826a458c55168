/*
 * Declares the asynchronous Git surface for callers. Every Git call except GetCapabilitiesAsync
 * takes a HostScopeTarget first, then either a bare path string (directory, repository or worktree
 * path) or a request record, and every call ends with an optional cancellation token. Several
 * calls share result types, so code handling one outcome type can serve each call that returns it.
 * ForInvocation and ForFolder hand back another IGitAccess rather than a result.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Plugin;

public interface IGitAccess
{
    /// <summary>
    /// The only call without a HostScopeTarget; callers pass nothing but a cancellation token.
    /// </summary>
    Task<GitCapabilities> GetCapabilitiesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns GitRepositorySnapshot, the type CloneAsync also returns, so an inspected and a
    /// freshly cloned repository can go through the same handling.
    /// </summary>
    Task<GitRepositorySnapshot> InspectAsync(
        HostScopeTarget scope,
        string directory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same scope and directory as InspectAsync but yields a GitRepositoryLocation
    /// instead of a snapshot.
    /// </summary>
    Task<GitRepositoryLocation> LocateAsync(
        HostScopeTarget scope,
        string directory,
        CancellationToken cancellationToken = default);

    Task<GitRepositorySnapshot> CloneAsync(
        HostScopeTarget scope,
        GitCloneRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Driven by a GitFetchRequest and returning GitFetchResult; FetchConfiguredAsync is a separate
    /// call that takes only a repository string and returns a plain GitCommandResult.
    /// </summary>
    Task<GitFetchResult> FetchAsync(
        HostScopeTarget scope,
        GitFetchRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns GitFileContent; ReadFileAtIndexAsync has its own request type and a separate
    /// GitIndexFileContent result, so the two results are not interchangeable.
    /// </summary>
    Task<GitFileContent> ReadFileAtCommitAsync(
        HostScopeTarget scope,
        GitFileAtCommitRequest request,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GitTreeEntry>> ReadTreeAsync(
        HostScopeTarget scope,
        GitTreeRequest request,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GitRemoteInfo>> ReadRemotesAsync(
        HostScopeTarget scope,
        string directory,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the reference as a raw string and returns a GitCommitResolution;
    /// ReadCommitMessageAsync also takes a raw commit string rather than that resolution object.
    /// </summary>
    Task<GitCommitResolution> ResolveCommitAsync(
        HostScopeTarget scope,
        string directory,
        string reference,
        CancellationToken cancellationToken = default);
    Task<string> ReadCommitMessageAsync(
        HostScopeTarget scope,
        string directory,
        string commit,
        CancellationToken cancellationToken = default);
    Task<GitDiffResult> ReadDiffAsync(
        HostScopeTarget scope,
        GitDiffRequest request,
        CancellationToken cancellationToken = default);
    Task<GitPushResult> PushAsync(
        HostScopeTarget scope,
        GitPushRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Worktree calls split by argument: creation and reset take request records, while
    /// CheckPreservationAsync and RemoveWorktreeAsync take only a worktree path string.
    /// </summary>
    Task<GitWorktreeSnapshot> CreateWorktreeAsync(
        HostScopeTarget scope,
        GitWorktreeRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns GitCommitResult, the same type as CommitStagedAsync, though the two take different
    /// request records.
    /// </summary>
    Task<GitCommitResult> CommitAsync(
        HostScopeTarget scope,
        GitCommitRequest request,
        CancellationToken cancellationToken = default);
    Task<GitPreservationCheck> CheckPreservationAsync(
        HostScopeTarget scope,
        string worktreePath,
        CancellationToken cancellationToken = default);
    Task<GitRemovalResult> RemoveWorktreeAsync(
        HostScopeTarget scope,
        string worktreePath,
        CancellationToken cancellationToken = default);
    Task<GitResetResult> ResetWorktreeAsync(
        HostScopeTarget scope,
        GitResetRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// CreateBranchAsync, DeleteBranchAsync and CheckoutAsync all return GitBranchResult, so branch
    /// outcomes share one result type.
    /// </summary>
    Task<GitBranchResult> CreateBranchAsync(
        HostScopeTarget scope,
        GitBranchCreateRequest request,
        CancellationToken cancellationToken = default);
    Task<GitBranchResult> DeleteBranchAsync(
        HostScopeTarget scope,
        GitBranchDeleteRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// MergeAsync, RebaseAsync and CherryPickAsync all return GitSequenceResult, each with its own
    /// request record.
    /// </summary>
    Task<GitSequenceResult> MergeAsync(
        HostScopeTarget scope,
        GitMergeRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Among the stash calls, save, apply and drop take request records and return distinct result
    /// types, while ListStashesAsync needs only the repository string.
    /// </summary>
    Task<GitStashSaveResult> SaveStashAsync(
        HostScopeTarget scope,
        GitStashSaveRequest request,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<GitStashEntry>> ListStashesAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default);
    Task<GitStashApplyResult> ApplyStashAsync(
        HostScopeTarget scope,
        GitStashApplyRequest request,
        CancellationToken cancellationToken = default);
    Task<GitStashDropResult> DropStashAsync(
        HostScopeTarget scope,
        GitStashDropRequest request,
        CancellationToken cancellationToken = default);
    Task<GitRestoreResult> RestorePathsAsync(
        HostScopeTarget scope,
        GitRestoreRequest request,
        CancellationToken cancellationToken = default);
    Task<GitStatusSnapshot> ReadStatusAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Repository history comes back as GitHistoryPage; per-file history uses ReadFileHistoryAsync
    /// and GitFileHistoryPage instead.
    /// </summary>
    Task<GitHistoryPage> ReadHistoryAsync(
        HostScopeTarget scope,
        GitHistoryRequest request,
        CancellationToken cancellationToken = default);
    Task<GitAncestryResult> ReadAncestryAsync(
        HostScopeTarget scope,
        GitAncestryRequest request,
        CancellationToken cancellationToken = default);
    Task<GitRemoteRefsResult> ReadRemoteRefsAsync(
        HostScopeTarget scope,
        GitRemoteRefsRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// StageAsync returns GitStageResult while UnstageAsync returns a distinct GitUnstageResult.
    /// </summary>
    Task<GitStageResult> StageAsync(
        HostScopeTarget scope,
        GitStageRequest request,
        CancellationToken cancellationToken = default);
    Task<GitSequenceResult> RebaseAsync(
        HostScopeTarget scope,
        GitRebaseRequest request,
        CancellationToken cancellationToken = default);
    Task<GitSequenceResult> CherryPickAsync(
        HostScopeTarget scope,
        GitCherryPickRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns another IGitAccess obtained for a tool execution context rather than doing Git work;
    /// ForFolder does the same from an absolute folder path.
    /// </summary>
    IGitAccess ForInvocation(AgentToolExecutionContext context);
    IGitAccess ForFolder(string absoluteFolder);

    Task<IReadOnlyList<GitBranchReference>> ReadBranchesAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default);

    Task<GitBranchResult> CheckoutAsync(
        HostScopeTarget scope,
        GitCheckoutRequest request,
        CancellationToken cancellationToken = default);

    Task<GitUnstageResult> UnstageAsync(
        HostScopeTarget scope,
        GitUnstageRequest request,
        CancellationToken cancellationToken = default);

    Task<GitCommitResult> CommitStagedAsync(
        HostScopeTarget scope,
        GitCommitStagedRequest request,
        CancellationToken cancellationToken = default);

    Task<GitIndexFileContent> ReadFileAtIndexAsync(
        HostScopeTarget scope,
        GitIndexFileRequest request,
        CancellationToken cancellationToken = default);

    Task<GitFileHistoryPage> ReadFileHistoryAsync(
        HostScopeTarget scope,
        GitFileHistoryRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// FetchConfiguredAsync, PullConfiguredAsync and PushConfiguredAsync take only a repository
    /// string and all return GitCommandResult, unlike PushAsync, which takes a GitPushRequest.
    /// </summary>
    Task<GitCommandResult> FetchConfiguredAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default);

    Task<GitCommandResult> PullConfiguredAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default);

    Task<GitCommandResult> PushConfiguredAsync(
        HostScopeTarget scope,
        string repository,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// ResolveConflictAsync, DeleteFileAsync and IgnoreFileAsync share GitFileActionRequest; this
    /// one returns GitCommandResult.
    /// </summary>
    Task<GitCommandResult> ResolveConflictAsync(
        HostScopeTarget scope,
        GitFileActionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns FileOperationOutcome, not a Git-specific result, unlike the other two file-action
    /// calls.
    /// </summary>
    Task<FileOperationOutcome> DeleteFileAsync(
        HostScopeTarget scope,
        GitFileActionRequest request,
        CancellationToken cancellationToken = default);

    Task<GitIgnoreResult> IgnoreFileAsync(
        HostScopeTarget scope,
        GitFileActionRequest request,
        CancellationToken cancellationToken = default);
}
