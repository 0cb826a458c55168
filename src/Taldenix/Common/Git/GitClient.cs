/*
 * Exposes one entry point for every Git operation the program uses, forwarding each public method
 * unchanged to one of eight internal components. The constructor checks its dependencies and read
 * policy, then builds a single GitCommands runner that every component shares. It also builds one
 * GitRepositoryReader. That reader serves the query methods directly and is handed to the seven
 * mutating components together with the same repository locks and path policy. Worktree work can
 * run in steps: PrepareWorktreeAsync returns a PreparedGitWorktree, and
 * CreatePreparedWorktreeAsync, ReattachPreparedWorktreeAsync and RemoveOwnedWorktreeAsync all take
 * that value back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Common.Git;

/// <summary>
/// Holds no per-call state of its own; every method is a one-line delegation, so behaviour,
/// validation and locking for an operation live in the component named on that line.
/// </summary>
public sealed class GitClient
{
    /// <summary>
    /// Serves the query methods directly and is also handed to every other component, so all of
    /// them read repository state through this one instance.
    /// </summary>
    private readonly GitRepositoryReader reader;
    private readonly GitTransfers transfers;
    /// <summary>
    /// Handles worktree creation, the prepared-worktree steps, removal, locking, pruning and
    /// cleanup of created branches.
    /// </summary>
    private readonly GitWorktrees worktrees;
    private readonly GitCommits commits;
    private readonly GitWorkspaceTransitions transitions;
    private readonly GitSequences sequences;
    /// <summary>
    /// Despite the field name, this component also serves checkout, branch creation and deletion,
    /// and the stash operations, not only restoring paths.
    /// </summary>
    private readonly GitLocalChanges local;
    /// <summary>
    /// Runs the fetch, pull and push that take only a repository path, plus conflict resolution;
    /// the request-based FetchAsync and PushAsync go through transfers instead.
    /// </summary>
    private readonly GitConfiguredCommands configured;
    public GitClient(
        IGitProcessLauncher processes,
        IGitPathPolicy paths,
        GitRepositoryLocks locks,
        GitReadPolicy readPolicy = GitReadPolicy.Configured)
    {
        // All three dependencies are checked before any component is built, so a null value fails
        // here rather than on a later call.
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(locks);
        // A value cast from an integer that matches no declared member of GitReadPolicy passes the
        // type check but is rejected here, so no component ever sees an undefined policy.
        if (!Enum.IsDefined(readPolicy)) {
            throw new ArgumentOutOfRangeException(nameof(readPolicy));
        }
        // Because this one runner is passed to all eight components, the read policy chosen at
        // construction applies to every command the client runs; GitCommandLine builds its own
        // runner with GitReadPolicy.Configured instead.
        GitCommands commands = new(processes, readPolicy);
        // The reader has to be built before the lines below, since each of them receives it as a
        // constructor argument.
        reader = new GitRepositoryReader(commands, paths);
        transfers = new GitTransfers(commands, reader, locks, paths);
        worktrees = new GitWorktrees(commands, reader, locks, paths);
        commits = new GitCommits(commands, reader, locks, paths);
        transitions = new GitWorkspaceTransitions(commands, reader, locks, paths);
        sequences = new GitSequences(commands, reader, locks, paths);
        local = new GitLocalChanges(commands, reader, locks, paths);
        configured = new GitConfiguredCommands(commands, reader, locks, paths);
    }

    /// <summary>
    /// Returns the same GitRepositorySnapshot type that CloneAsync produces for a newly cloned
    /// repository.
    /// </summary>
    public Task<GitRepositorySnapshot> InspectAsync(
        string directory,
        CancellationToken cancellationToken = default)
        => reader.InspectAsync(directory, cancellationToken);

    /// <summary>
    /// Locates the current worktree and common repository from an arbitrary
    /// directory inside that worktree.
    /// </summary>
    public Task<GitRepositoryLocation> LocateAsync(
        string directory,
        CancellationToken cancellationToken = default)
        => reader.LocateWorktreeAsync(directory, cancellationToken);

    /// <summary>
    /// Reads all worktrees known by the repository selected by <paramref name="directory"/>.
    /// </summary>
    public Task<IReadOnlyList<GitWorktreeEntry>> ReadWorktreesAsync(string directory, CancellationToken cancellationToken = default)
        => reader.ReadWorktreesAsync(directory, cancellationToken);

    /// <summary>
    /// Reads ordinary local branches independent of current HEAD ancestry.
    /// </summary>
    public Task<IReadOnlyList<GitBranchEntry>> ReadLocalBranchesAsync(
        string directory,
        CancellationToken cancellationToken = default)
        => reader.ReadLocalBranchesAsync(directory, cancellationToken);

    /// <summary>
    /// Reads local and remote branches.
    /// </summary>
    public Task<IReadOnlyList<GitBranchReference>> ReadBranchesAsync(string repository, CancellationToken cancellationToken = default)
        => reader.ReadBranchesAsync(repository, cancellationToken);

    /// <summary>
    /// Checkout goes through the local-changes component and reports a GitBranchResult, the same
    /// result type as branch creation and deletion.
    /// </summary>
    public Task<GitBranchResult> CheckoutAsync(GitCheckoutRequest request, CancellationToken cancellationToken = default) => local.CheckoutAsync(request, cancellationToken);

    /// <summary>
    /// Staging, unstaging and both commit forms all run through the commits component.
    /// </summary>
    public Task<GitUnstageResult> UnstageAsync(GitUnstageRequest request, CancellationToken cancellationToken = default) => commits.UnstageAsync(request, cancellationToken);

    public Task<GitCommitResult> CommitStagedAsync(GitCommitStagedRequest request, CancellationToken cancellationToken = default) => commits.CommitStagedAsync(request, cancellationToken);

    public Task<GitIndexFileContent> ReadFileAtIndexAsync(GitIndexFileRequest request, CancellationToken cancellationToken = default) => reader.ReadFileAtIndexAsync(request, cancellationToken);

    public Task<GitFileHistoryPage> ReadFileHistoryAsync(GitFileHistoryRequest request, CancellationToken cancellationToken = default) => reader.ReadFileHistoryAsync(request, cancellationToken);

    /// <summary>
    /// These configured variants take only a repository path and return a plain GitCommandResult,
    /// unlike the request-based FetchAsync and PushAsync with their typed results.
    /// </summary>
    public Task<GitCommandResult> FetchConfiguredAsync(string repository, CancellationToken cancellationToken = default) => configured.FetchAsync(repository, cancellationToken);

    public Task<GitCommandResult> PullConfiguredAsync(string repository, CancellationToken cancellationToken = default) => configured.PullAsync(repository, cancellationToken);

    public Task<GitCommandResult> PushConfiguredAsync(string repository, CancellationToken cancellationToken = default) => configured.PushAsync(repository, cancellationToken);

    /// <summary>
    /// Conflict resolution takes a file-action request but is routed to the configured-commands
    /// component, not to local changes.
    /// </summary>
    public Task<GitCommandResult> ResolveConflictAsync(GitFileActionRequest request, CancellationToken cancellationToken = default) => configured.ResolveAsync(request, cancellationToken);

    public Task<GitRepositorySnapshot> CloneAsync(GitCloneRequest request, CancellationToken cancellationToken = default) => transfers.CloneAsync(request, cancellationToken);

    /// <summary>
    /// The request-based fetch uses the transfers component, which also serves clone, push and
    /// remote ref listing.
    /// </summary>
    public Task<GitFetchResult> FetchAsync(GitFetchRequest request, CancellationToken cancellationToken = default) => transfers.FetchAsync(request, cancellationToken);

    public Task<GitFileContent> ReadFileAtCommitAsync(GitFileAtCommitRequest request, CancellationToken cancellationToken = default) => reader.ReadFileAtCommitAsync(request, cancellationToken);

    public Task<IReadOnlyList<GitTreeEntry>> ReadTreeAsync(GitTreeRequest request, CancellationToken cancellationToken = default) => reader.ReadTreeAsync(request, cancellationToken);

    /// <summary>
    /// The names cross over here: this method calls the reader's ReadRemoteEndpointsAsync, while
    /// ReadRemoteNamesAsync below calls the reader's ReadRemotesAsync.
    /// </summary>
    public Task<IReadOnlyList<GitRemoteInfo>> ReadRemotesAsync(string directory, CancellationToken cancellationToken = default) => reader.ReadRemoteEndpointsAsync(directory, cancellationToken);

    /// <summary>
    /// Forwards to the reader's exact-commit resolution with the caller's reference string
    /// unchanged.
    /// </summary>
    public Task<GitCommitResolution> ResolveCommitAsync(string directory, string reference, CancellationToken cancellationToken = default) => reader.ResolveExactCommitAsync(directory, reference, cancellationToken);

    public Task<string> ReadCommitMessageAsync(string directory, string commit, CancellationToken cancellationToken = default) => reader.ReadCommitMessageAsync(directory, commit, cancellationToken);

    public Task<GitDiffResult> ReadDiffAsync(GitDiffRequest request, CancellationToken cancellationToken = default) => reader.ReadDiffAsync(request, cancellationToken);

    public Task<GitPushResult> PushAsync(GitPushRequest request, CancellationToken cancellationToken = default) => transfers.PushAsync(request, cancellationToken);

    public Task<GitWorktreeSnapshot> CreateWorktreeAsync(GitWorktreeRequest request, CancellationToken cancellationToken = default) => worktrees.CreateAsync(request, cancellationToken);

    public Task<GitCommitResult> CommitAsync(GitCommitRequest request, CancellationToken cancellationToken = default) => commits.CommitAsync(request, cancellationToken);

    /// <summary>
    /// Runs on the reader and takes only a worktree path, so it changes nothing on disk.
    /// </summary>
    public Task<GitPreservationCheck> CheckPreservationAsync(string worktreePath, CancellationToken cancellationToken = default) => reader.CheckPreservationAsync(worktreePath, cancellationToken);

    /// <summary>
    /// Takes only a path, while RemoveOwnedWorktreeAsync also takes the PreparedGitWorktree the
    /// caller expects to find there.
    /// </summary>
    public Task<GitRemovalResult> RemoveWorktreeAsync(string worktreePath, CancellationToken cancellationToken = default) => worktrees.RemoveAsync(worktreePath, cancellationToken);

    /// <summary>
    /// Reset is the only operation routed to the workspace-transitions component.
    /// </summary>
    public Task<GitResetResult> ResetWorktreeAsync(GitResetRequest request, CancellationToken cancellationToken = default) => transitions.ResetAsync(request, cancellationToken);

    public Task<GitBranchResult> CreateBranchAsync(GitBranchCreateRequest request, CancellationToken cancellationToken = default) => local.CreateBranchAsync(request, cancellationToken);

    public Task<GitBranchResult> DeleteBranchAsync(GitBranchDeleteRequest request, CancellationToken cancellationToken = default) => local.DeleteBranchAsync(request, cancellationToken);

    /// <summary>
    /// Merge, rebase and cherry-pick all run through the sequences component and share the
    /// GitSequenceResult type.
    /// </summary>
    public Task<GitSequenceResult> MergeAsync(GitMergeRequest request, CancellationToken cancellationToken = default) => sequences.MergeAsync(request, cancellationToken);

    public Task<GitStashSaveResult> SaveStashAsync(GitStashSaveRequest request, CancellationToken cancellationToken = default) => local.SaveStashAsync(request, cancellationToken);

    public Task<IReadOnlyList<GitStashEntry>> ListStashesAsync(string repository, CancellationToken cancellationToken = default) => local.ListStashesAsync(repository, cancellationToken);

    public Task<GitStashApplyResult> ApplyStashAsync(GitStashApplyRequest request, CancellationToken cancellationToken = default) => local.ApplyStashAsync(request, cancellationToken);

    public Task<GitStashDropResult> DropStashAsync(GitStashDropRequest request, CancellationToken cancellationToken = default) => local.DropStashAsync(request, cancellationToken);

    public Task<GitRestoreResult> RestorePathsAsync(GitRestoreRequest request, CancellationToken cancellationToken = default) => local.RestorePathsAsync(request, cancellationToken);

    public Task<GitStatusSnapshot> ReadStatusAsync(string repository, CancellationToken cancellationToken = default) => reader.ReadStatusAsync(repository, cancellationToken);

    public Task<GitHistoryPage> ReadHistoryAsync(GitHistoryRequest request, CancellationToken cancellationToken = default) => reader.ReadHistoryAsync(request, cancellationToken);

    public Task<GitAncestryResult> ReadAncestryAsync(GitAncestryRequest request, CancellationToken cancellationToken = default) => reader.ReadAncestryAsync(request, cancellationToken);

    /// <summary>
    /// Listing remote refs is routed to transfers rather than to the reader, unlike the other read
    /// methods.
    /// </summary>
    public Task<GitRemoteRefsResult> ReadRemoteRefsAsync(GitRemoteRefsRequest request, CancellationToken cancellationToken = default) => transfers.ReadRemoteRefsAsync(request, cancellationToken);

    public Task<GitStageResult> StageAsync(GitStageRequest request, CancellationToken cancellationToken = default) => commits.StageAsync(request, cancellationToken);

    public Task<GitSequenceResult> RebaseAsync(GitRebaseRequest request, CancellationToken cancellationToken = default) => sequences.RebaseAsync(request, cancellationToken);

    public Task<GitSequenceResult> CherryPickAsync(GitCherryPickRequest request, CancellationToken cancellationToken = default) => sequences.CherryPickAsync(request, cancellationToken);

    /// <summary>
    /// Produces the PreparedGitWorktree that the create, reattach and owned-removal methods below
    /// take as input.
    /// </summary>
    public Task<PreparedGitWorktree> PrepareWorktreeAsync(
        string repositoryPath,
        string sourceRef,
        string branchName,
        CancellationToken cancellationToken = default) => worktrees.PrepareAsync(repositoryPath, sourceRef, branchName, cancellationToken);

    public Task<GitWorktreeSnapshot> CreatePreparedWorktreeAsync(
        PreparedGitWorktree prepared,
        string worktreePath,
        CancellationToken cancellationToken = default) => worktrees.CreatePreparedAsync(prepared, worktreePath, cancellationToken);

    /// <summary>
    /// Differs from CreatePreparedWorktreeAsync only by the expectedHead argument, which is passed
    /// through unchanged.
    /// </summary>
    public Task<GitWorktreeSnapshot> ReattachPreparedWorktreeAsync(
        PreparedGitWorktree prepared,
        string worktreePath,
        string expectedHead,
        CancellationToken cancellationToken = default) => worktrees.ReattachPreparedAsync(prepared, worktreePath, expectedHead, cancellationToken);

    /// <summary>
    /// Returns no result object, unlike RemoveWorktreeAsync and RemoveOwnedWorktreeAsync, which
    /// both report a GitRemovalResult.
    /// </summary>
    public Task ForceRemoveWorktreeAsync(string worktreePath, CancellationToken cancellationToken = default) => worktrees.ForceRemoveAsync(worktreePath, cancellationToken);

    /// <summary>
    /// The PreparedGitWorktree from PrepareWorktreeAsync is passed along with the path so the
    /// component can compare the two.
    /// </summary>
    public Task<GitRemovalResult> RemoveOwnedWorktreeAsync(
        string worktreePath,
        PreparedGitWorktree expected,
        CancellationToken cancellationToken = default) => worktrees.RemoveOwnedAsync(worktreePath, expected, cancellationToken);

    public Task<GitWorktreeAttachResult> AttachWorktreeAsync(
        GitWorktreeAttachRequest request,
        CancellationToken cancellationToken = default) => worktrees.AttachAsync(request, cancellationToken);

    /// <summary>
    /// The reason string is forwarded unchanged together with the worktree path.
    /// </summary>
    public Task LockWorktreeAsync(
        string worktreePath,
        string reason,
        CancellationToken cancellationToken = default) => worktrees.LockAsync(worktreePath, reason, cancellationToken);

    public Task UnlockWorktreeAsync(string worktreePath, CancellationToken cancellationToken = default) => worktrees.UnlockAsync(worktreePath, cancellationToken);

    /// <summary>
    /// Unlike UnlockWorktreeAsync, this takes the repository path as well as the worktree path.
    /// </summary>
    public Task UnlockWorktreeRecordAsync(
        string repositoryPath,
        string worktreePath,
        CancellationToken cancellationToken = default) => worktrees.UnlockRecordAsync(repositoryPath, worktreePath, cancellationToken);

    public Task PruneWorktreesAsync(string repositoryPath, CancellationToken cancellationToken = default) => worktrees.PruneAsync(repositoryPath, cancellationToken);

    /// <summary>
    /// Takes the GitWorktreeSnapshot returned by CreateWorktreeAsync, CreatePreparedWorktreeAsync
    /// or ReattachPreparedWorktreeAsync.
    /// </summary>
    public Task DeleteCreatedBranchAsync(GitWorktreeSnapshot created, CancellationToken cancellationToken = default) => worktrees.DeleteCreatedBranchAsync(created, cancellationToken);

    /// <summary>
    /// Reads configured remote names from the selected repository or worktree.
    /// </summary>
    public Task<IReadOnlyList<string>> ReadRemoteNamesAsync(string repository, CancellationToken cancellationToken = default)
        => reader.ReadRemotesAsync(repository, cancellationToken);

    /// <summary>
    /// Determines whether HEAD resolves to a commit in the selected repository or worktree.
    /// </summary>
    public Task<bool> HasCommitsAsync(string repositoryPath, CancellationToken cancellationToken = default) =>
        reader.HasCommitsAsync(repositoryPath, cancellationToken);

    /// <summary>
    /// Opens a persistent batch blob reader backed by one long-lived Git process.
    /// </summary>
    public Task<GitBlobReader> OpenBlobReaderAsync(
        string directory,
        CancellationToken cancellationToken = default)
        => reader.OpenBlobReaderAsync(directory, cancellationToken);
}
