/*
 * Exposes Git and workspace operations to callers. Each call builds a per-call context that
 * resolves the caller's file scope, takes a snapshot of it for path decisions and creates a Git
 * client. Almost every public operation goes through ReadAsync or ChangeAsync into CallAsync.
 * CallAsync checks content paths when the service is folder-bound and runs mutations under the
 * module's fence, while reads skip the fence. ForInvocation, ForFolder and Bind each return a new
 * instance limited to one owner scope, one absolute folder or one supplied file scope, and each of
 * these turns further folder binding off. Every instance derived from one module shares that
 * module's capabilities, locks, fence and scope resolver, so locking and fencing hold across all
 * of them.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace Taldenix.Agent.Host.Git;

/// <summary>Implements core.git.</summary>
internal sealed class GitService : ICoreGit, IGitAccess
{
    // Fixed reason texts.
    private const string BoundRefusal = "This Git access is bound to an owner and cannot open a user folder.";
    /// <summary>
    /// IgnoreFileAsync throws this when the index reports the path as present, and also when the
    /// index read fails, because both count as tracked.
    /// </summary>
    private const string UntrackedOnly = "Ignore applies to untracked files. This file is already tracked.";
    /// <summary>
    /// IgnoreFileAsync throws this before any scope is resolved when the path holds a newline or
    /// NUL.
    /// </summary>
    private const string NoExactRule = "This filename cannot be represented by an exact Git ignore rule.";

    /// <summary>
    /// Shared source of capabilities, the owner-scope resolver, the lock table keyed by repository
    /// common directory, the mutation fence and the factory for managed file scopes.
    /// </summary>
    private readonly GitModule module;
    private readonly IProcessAccess processes;
    /// <summary>
    /// Resolves an owner scope to its file scope. When bound is set, the constructor wraps it so
    /// any other scope is refused before resolution.
    /// </summary>
    private readonly Func<HostScopeTarget, CancellationToken, Task<IFileScope>> scopes;
    /// <summary>
    /// Null for an unbound service; otherwise the one scope this instance accepts.
    /// </summary>
    private readonly HostScopeTarget? bound;
    /// <summary>
    /// Bind passes false, so its services skip the availability check in RequireCapabilities.
    /// </summary>
    private readonly bool checksCapabilities;
    /// <summary>
    /// Set by ForFolder. When present, CallAsync locates a repository at the directory and checks
    /// each content path against its worktree. It is also handed to every GitCallContext.
    /// </summary>
    private readonly string? folderRoot;
    /// <summary>
    /// Gates ForFolder. ForInvocation, ForFolder and Bind all pass false, so a derived service
    /// cannot be rebound to a folder.
    /// </summary>
    private readonly bool allowFolderBinding;

    internal GitService(
        GitModule module,
        IProcessAccess processes,
        Func<HostScopeTarget, CancellationToken, Task<IFileScope>> scopes,
        HostScopeTarget? bound,
        bool checksCapabilities = true,
        string? folderRoot = null,
        bool allowFolderBinding = true)
    {
        this.checksCapabilities = checksCapabilities; this.module = module;
        this.processes = processes;
        this.bound = bound;
        this.folderRoot = folderRoot;
        this.allowFolderBinding = allowFolderBinding;
        // The wrapper runs RequireScope on every resolution. Public methods still take a scope
        // argument, so this is what stops a bound service from acting in a foreign scope.
        this.scopes = bound is null ? scopes : (scope, token) =>
        {
            RequireScope(scope);
            return scopes(scope, token);
        };
    }

    private GitCapabilities Capabilities => module.Capabilities;

    public Task<GitCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        // Honors cancellation, then returns the module's capabilities without starting any Git
        // process.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Capabilities);
    }

    /// <summary>
    /// Bypasses CallAsync, so there is no fence and no folder content check. Instead, the worktree
    /// the client reports must lie inside the call's permitted area, checked by RequireInside. A
    /// null result is returned without that check.
    /// </summary>
    public async Task<GitRepositorySnapshot?> InspectAsync(HostScopeTarget scope, string directory, CancellationToken cancellationToken = default)
    { var call = await ClientAsync(scope, directory, cancellationToken).ConfigureAwait(false); try { var result = await call.Client.InspectAsync(directory, cancellationToken).ConfigureAwait(false); if (result is not null) call.RequireInside(result.WorktreePath); return result; } finally { call?.Dispose(); } }
    /// <summary>
    /// Same shape as InspectAsync, returning only the location; a non-null location's worktree must
    /// still pass RequireInside.
    /// </summary>
    public async Task<GitRepositoryLocation?> LocateAsync(HostScopeTarget scope, string directory, CancellationToken cancellationToken = default)
    { var call = await ClientAsync(scope, directory, cancellationToken).ConfigureAwait(false); try { var result = await call.Client.LocateAsync(directory, cancellationToken).ConfigureAwait(false); if (result is not null) call.RequireInside(result.WorktreePath); return result; } finally { call?.Dispose(); } }

    /// <summary>
    /// The destination path is the directory handed to the call context. With no content paths and
    /// a mutation flag, the clone waits on the fence.
    /// </summary>
    public Task<GitRepositorySnapshot> CloneAsync(HostScopeTarget scope, GitCloneRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.DestinationPath, [], (git, token) => git.CloneAsync(request, token), cancellationToken);

    public Task<GitFetchResult> FetchAsync(HostScopeTarget scope, GitFetchRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.RepositoryPath, [], (git, token) => git.FetchAsync(request, token), cancellationToken);

    /// <summary>
    /// A null path list becomes empty, so a folder-bound service then checks no content paths for
    /// the diff.
    /// </summary>
    public Task<GitDiffResult> ReadDiffAsync(HostScopeTarget scope, GitDiffRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.RepositoryPath, request.Paths ?? [], (git, token) => git.ReadDiffAsync(request, token), cancellationToken);

    public Task<GitPushResult> PushAsync(HostScopeTarget scope, GitPushRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.RepositoryPath, [], (git, token) => git.PushAsync(request, token), cancellationToken);

    /// <summary>
    /// The new worktree path is listed as content, so a folder-bound service checks it against the
    /// source repository's worktree before creating anything.
    /// </summary>
    public Task<GitWorktreeSnapshot> CreateWorktreeAsync(HostScopeTarget scope, GitWorktreeRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.RepositoryPath, [request.WorktreePath], (git, token) => git.CreateWorktreeAsync(request, token), cancellationToken);

    /// <summary>
    /// Each committed path is a content path and is checked one by one when the service is
    /// folder-bound.
    /// </summary>
    public Task<GitCommitResult> CommitAsync(HostScopeTarget scope, GitCommitRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.WorktreePath, request.Paths, (git, token) => git.CommitAsync(request, token), cancellationToken);

    /// <summary>
    /// A read, so it runs alongside mutations without waiting on the fence.
    /// </summary>
    public Task<GitPreservationCheck> CheckPreservationAsync(HostScopeTarget scope, string worktreePath, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, worktreePath, [], (git, token) => git.CheckPreservationAsync(worktreePath, token), cancellationToken);

    public Task<GitRemovalResult> RemoveWorktreeAsync(HostScopeTarget scope, string worktreePath, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, worktreePath, [], (git, token) => git.RemoveWorktreeAsync(worktreePath, token), cancellationToken);

    public Task<GitResetResult> ResetWorktreeAsync(HostScopeTarget scope, GitResetRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.WorktreePath, [], (git, token) => git.ResetWorktreeAsync(request, token), cancellationToken);

    public Task<GitBranchResult> CreateBranchAsync(HostScopeTarget scope, GitBranchCreateRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.CreateBranchAsync(request, token), cancellationToken);

    public Task<GitBranchResult> DeleteBranchAsync(HostScopeTarget scope, GitBranchDeleteRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.DeleteBranchAsync(request, token), cancellationToken);

    public Task<GitSequenceResult> MergeAsync(HostScopeTarget scope, GitMergeRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.MergeAsync(request, token), cancellationToken);

    public Task<GitStashSaveResult> SaveStashAsync(HostScopeTarget scope, GitStashSaveRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.SaveStashAsync(request, token), cancellationToken);

    public Task<IReadOnlyList<GitStashEntry>> ListStashesAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, repository, [], (git, token) => git.ListStashesAsync(repository, token), cancellationToken);

    public Task<GitStashApplyResult> ApplyStashAsync(HostScopeTarget scope, GitStashApplyRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.ApplyStashAsync(request, token), cancellationToken);

    public Task<GitStashDropResult> DropStashAsync(HostScopeTarget scope, GitStashDropRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.DropStashAsync(request, token), cancellationToken);

    /// <summary>
    /// The restored paths are content paths, so a folder-bound service checks each before the
    /// restore runs.
    /// </summary>
    public Task<GitRestoreResult> RestorePathsAsync(HostScopeTarget scope, GitRestoreRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, request.Paths, (git, token) => git.RestorePathsAsync(request, token), cancellationToken);

    public Task<GitStatusSnapshot> ReadStatusAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, repository, [], (git, token) => git.ReadStatusAsync(repository, token), cancellationToken);

    public Task<GitHistoryPage> ReadHistoryAsync(HostScopeTarget scope, GitHistoryRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.Repository, request.Paths, (git, token) => git.ReadHistoryAsync(request, token), cancellationToken);

    public Task<GitAncestryResult> ReadAncestryAsync(HostScopeTarget scope, GitAncestryRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.Repository, [], (git, token) => git.ReadAncestryAsync(request, token), cancellationToken);

    public Task<GitRemoteRefsResult> ReadRemoteRefsAsync(HostScopeTarget scope, GitRemoteRefsRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.Repository, [], (git, token) => git.ReadRemoteRefsAsync(request, token), cancellationToken);

    /// <summary>
    /// Staged paths are checked as content when folder-bound; the operation itself waits on the
    /// fence.
    /// </summary>
    public Task<GitStageResult> StageAsync(HostScopeTarget scope, GitStageRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, request.Paths, (git, token) => git.StageAsync(request, token), cancellationToken);

    public Task<GitSequenceResult> RebaseAsync(HostScopeTarget scope, GitRebaseRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.RebaseAsync(request, token), cancellationToken);

    public Task<GitSequenceResult> CherryPickAsync(HostScopeTarget scope, GitCherryPickRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.CherryPickAsync(request, token), cancellationToken);

    public Task<IReadOnlyList<GitRemoteInfo>> ReadRemotesAsync(HostScopeTarget scope, string directory, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, directory, [],
            (git, token) => git.ReadRemotesAsync(directory, token), cancellationToken);

    public Task<GitCommitResolution> ResolveCommitAsync(HostScopeTarget scope, string directory, string reference, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, directory, [],
            (git, token) => git.ResolveCommitAsync(directory, reference, token), cancellationToken);

    public Task<string> ReadCommitMessageAsync(HostScopeTarget scope, string directory, string commit, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, directory, [],
            (git, token) => git.ReadCommitMessageAsync(directory, commit, token), cancellationToken);

    /// <summary>
    /// The single file path is checked as content when folder-bound.
    /// </summary>
    public Task<GitFileContent> ReadFileAtCommitAsync(HostScopeTarget scope, GitFileAtCommitRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.RepositoryPath, [request.Path],
            (git, token) => git.ReadFileAtCommitAsync(request, token), cancellationToken);

    /// <summary>
    /// An empty folder adds no content path, so nothing extra is checked; any other folder is
    /// checked as content.
    /// </summary>
    public Task<IReadOnlyList<GitTreeEntry>> ReadTreeAsync(HostScopeTarget scope, GitTreeRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.RepositoryPath, request.Folder.Length == 0 ? [] : [request.Folder],
            (git, token) => git.ReadTreeAsync(request, token), cancellationToken);

    public Task<IReadOnlyList<GitBranchReference>> ReadBranchesAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, repository, [],
            (git, token) => git.ReadBranchesAsync(repository, token), cancellationToken);

    public Task<GitBranchResult> CheckoutAsync(HostScopeTarget scope, GitCheckoutRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.CheckoutAsync(request, token), cancellationToken);

    public Task<GitUnstageResult> UnstageAsync(HostScopeTarget scope, GitUnstageRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, request.Paths, (git, token) => git.UnstageAsync(request, token), cancellationToken);

    public Task<GitCommitResult> CommitStagedAsync(HostScopeTarget scope, GitCommitStagedRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [], (git, token) => git.CommitStagedAsync(request, token), cancellationToken);

    public Task<GitIndexFileContent> ReadFileAtIndexAsync(HostScopeTarget scope, GitIndexFileRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.Repository, [request.Path],
            (git, token) => git.ReadFileAtIndexAsync(request, token), cancellationToken);

    public Task<GitFileHistoryPage> ReadFileHistoryAsync(HostScopeTarget scope, GitFileHistoryRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, request.Repository, [request.Path],
            (git, token) => git.ReadFileHistoryAsync(request, token), cancellationToken);

    /// <summary>
    /// Treated as a mutation, like the other configured network operations below, so it waits on
    /// the fence.
    /// </summary>
    public Task<GitCommandResult> FetchConfiguredAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, repository, [], (git, token) => git.FetchConfiguredAsync(repository, token),
            cancellationToken);

    public Task<GitCommandResult> PullConfiguredAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, repository, [], (git, token) => git.PullConfiguredAsync(repository, token),
            cancellationToken);

    public Task<GitCommandResult> PushConfiguredAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, repository, [], (git, token) => git.PushConfiguredAsync(repository, token),
            cancellationToken);

    /// <summary>
    /// The conflicted file is checked as content when folder-bound, and the resolution waits on the
    /// fence.
    /// </summary>
    public Task<GitCommandResult> ResolveConflictAsync(HostScopeTarget scope, GitFileActionRequest request, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, request.Repository, [request.Path], (git, token) => git.ResolveConflictAsync(request, token), cancellationToken);

    public Task<FileOperationOutcome> DeleteFileAsync(HostScopeTarget scope, GitFileActionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Rejects a malformed path before any scope is resolved or any process is started.
        RequireWorktreePath(request.Path);
        // Passing true runs the delete under the fence. The path is also listed as content, so a
        // folder-bound service checks it before the lambda runs.
        return CallAsync(scope, request.Repository, [request.Path], true, async (call, token) =>
        {
            // The repository found from the given directory supplies both the worktree to resolve
            // against and the common directory to lock.
            var location = await call.RequireRepositoryAsync(request.Repository, token).ConfigureAwait(false);
            var resolved = call.RequireContentPath(location.WorktreePath, request.Path);
            // The client built in ClientAsync gets the same lock table, so this lock serializes
            // with that client's own locked work on the same repository.
            using var locked = await module.Locks.EnterAsync(location.CommonDirectory, token).ConfigureAwait(false);
            // The file goes to the trash through the owner's file scope, and that scope's outcome
            // is returned as it stands.
            return await call.Files.MoveToTrashAsync(resolved, token).ConfigureAwait(false);
        }, cancellationToken);
    }

    public Task<GitIgnoreResult> IgnoreFileAsync(HostScopeTarget scope, GitFileActionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireWorktreePath(request.Path);
        // A newline or NUL cannot be written into a single ignore rule.
        if (request.Path.AsSpan().IndexOfAny('\n', '\0') >= 0)
        {
            throw new ArgumentException(NoExactRule, nameof(request));
        }
        // Both the ignored path and .gitignore are content paths, so a folder-bound service checks
        // both before the lock is taken.
        return CallAsync(scope, request.Repository, [request.Path, ".gitignore"], true, async (call, token) =>
        {
            var location = await call.RequireRepositoryAsync(request.Repository, token).ConfigureAwait(false);
            // The rule is always written to the .gitignore at the worktree root, whatever
            // directory the ignored path lies in.
            var relative = call.RequireContentPath(location.WorktreePath, ".gitignore");
            // Tracked-ness decides this operation: an index lock keeps
            // the answer from changing until the rule is written.
            using var locked = await module.Locks.EnterAsync(location.CommonDirectory, token).ConfigureAwait(false);
            // Because the lock is held, the tracked answer cannot be changed by another locked
            // operation before the write below finishes.
            if (await IsTrackedAsync(call.Client, location.WorktreePath, request.Path, token).ConfigureAwait(false))
            {
                throw new ArgumentException(UntrackedOnly, nameof(request));
            }
            // Stays null when the file does not exist. That null later selects the absent
            // precondition and an empty starting body.
            byte[]? existing = null;
            var info = await call.Files.GetInfoAsync(relative, token).ConfigureAwait(false);
            if (info is not null)
            {
                await using var source = await call.Files.OpenReadAsync(relative, token).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                await source.CopyToAsync(buffer, token).ConfigureAwait(false);
                existing = buffer.ToArray();
            }
            // The leading slash anchors the rule to the worktree root. For example,
            // build/out[1].txt becomes /build/out\[1].txt; the opening bracket is escaped and the
            // closing one is not.
            var rule = "/" + EscapeRule(request.Path);
            // A missing file decodes as empty text, which has one empty line and so never matches
            // the rule.
            var text = existing is null ? "" : System.Text.Encoding.UTF8.GetString(existing);
            // A line equal to the rule after a trailing CR is dropped counts as already present.
            // Nothing is written, and the result flag is true.
            if (text.Split('\n').Any(line => line.TrimEnd('\r') == rule))
            {
                return new GitIgnoreResult(relative, true);
            }
            // The first rule becomes the file's own first line; one
            // already there gets its missing boundary added.
            var eol = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            // Any CRLF in the file makes the new line end with CRLF; otherwise it ends with LF.
            // For example, text a LF b with no final newline gets an LF prefix, so b and the rule
            // stay on separate lines. Empty text, or text ending in LF, gets no prefix.
            var prefix = text.Length == 0 || text.EndsWith('\n') ? "" : eol;
            var appended = System.Text.Encoding.UTF8.GetBytes(prefix + rule + eol);
            var body = existing ?? [];
            // The old bytes are copied through untouched and the encoded addition follows them, so
            // the existing content, including any byte order mark, is kept byte for byte.
            var next = new byte[body.Length + appended.Length];
            body.CopyTo(next, 0);
            appended.CopyTo(next, body.Length);
            // The write carries the SHA-256 of the bytes read earlier, or null when the file did
            // not exist. A change made between the read and this write shows up as Conflict
            // rather than being overwritten.
            var result = await call.Files.WriteConditionalBatchAsync(
                [new ConditionalFileWrite(relative, existing is null
                    ? "absent"
                    : Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(existing)), next, false, null)], token).ConfigureAwait(false);
            // Exactly one write was submitted, so Single requires exactly one item back and throws
            // otherwise.
            var item = result.Items.Single();
            // Applied and Unchanged both return flag false. Conflict becomes a stale-state Git
            // failure, Refused becomes an access error, and any other outcome becomes an I/O error
            // carrying the reported reason when there is one.
            return item.Outcome switch
            {
                ConditionalWriteOutcome.Applied or ConditionalWriteOutcome.Unchanged => new GitIgnoreResult(relative, false),
                ConditionalWriteOutcome.Conflict => throw new GitOperationException(GitFailure.StaleState,
                    "The ignore rules changed. Refresh before trying again."),
                ConditionalWriteOutcome.Refused => throw new UnauthorizedAccessException(item.Reason ?? "The ignore file cannot be written."),
                _ => throw new IOException(item.Reason ?? "The ignore file was not written."),
            };
        }, cancellationToken);
    }

    public IGitAccess ForInvocation(AgentToolExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(context.Owner);
        ArgumentNullException.ThrowIfNull(context.Processes);
        // Only a worker's context names the session it originated from, so the owner is a worker
        // then and a session otherwise. Either way the scope belongs to the context's owner.
        var scope = new HostScopeTarget(context.OriginatingSessionId is null ? HostScopeKind.Session : HostScopeKind.Worker, context.Owner.Id);
        // Capability checks stay on and folderRoot stays null, so paths are limited only by the
        // owner's file scope. The module's resolver is wrapped by the new bound check.
        return new GitService(module, context.Processes, module.Scopes, scope, allowFolderBinding: false);
    }

    public IGitAccess ForFolder(string absoluteFolder)
    {
        // This check runs before argument validation, so a derived service gives the bound refusal
        // even for a null or blank folder.
        if (!allowFolderBinding) throw new ArgumentException(BoundRefusal, nameof(absoluteFolder));
        ArgumentException.ThrowIfNullOrWhiteSpace(absoluteFolder);
        // A relative path such as repo/src fails here, as does any path that is rooted but not
        // fully qualified on the current platform.
        if (!Path.IsPathFullyQualified(absoluteFolder))
        {
            throw new ArgumentException("A Git folder must be an absolute path.", nameof(absoluteFolder));
        }
        // The new service is unbound, so any scope argument resolves through module.Scopes. The
        // folder limit comes only from folderRoot, applied in CallAsync and passed to each call
        // context.
        return new GitService(module, processes, module.Scopes, null, folderRoot: absoluteFolder, allowFolderBinding: false);
    }

    public ICoreGit Bind(IProcessAccess processes, IFileScope files, HostScopeTarget bound)
    {
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(files);
        // Every scope resolves to the supplied file scope, after the bound check added by the
        // constructor. Capability checks are off for this service.
        return new GitService(module, processes, (_, token) =>
        {
            // No lookup happens, but a cancelled token still stops the call before the file scope
            // is returned.
            token.ThrowIfCancellationRequested();
            return Task.FromResult(files);
        }, bound, checksCapabilities: false,
            allowFolderBinding: false);
    }

    /// <summary>
    /// Runs as a mutation with no content paths, so only the fence and the owner's file scope
    /// govern it.
    /// </summary>
    public Task<PreparedGitWorktree> PrepareWorktreeAsync(HostScopeTarget scope, string repositoryPath, string sourceRef, string branchName, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, repositoryPath, [],
            (git, token) => git.PrepareWorktreeAsync(repositoryPath, sourceRef, branchName, token), cancellationToken);

    /// <summary>
    /// The target worktree path is checked as content against the prepared repository's worktree
    /// when folder-bound.
    /// </summary>
    public Task<GitWorktreeSnapshot> CreatePreparedWorktreeAsync(HostScopeTarget scope, PreparedGitWorktree prepared, string worktreePath, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, prepared.RepositoryPath, [worktreePath], (git, token) => git.CreatePreparedWorktreeAsync(prepared, worktreePath, token), cancellationToken);

    public Task<GitWorktreeSnapshot> ReattachPreparedWorktreeAsync(
        HostScopeTarget scope, PreparedGitWorktree prepared, string worktreePath, string expectedHead, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, prepared.RepositoryPath, [worktreePath],
            (git, token) => git.ReattachPreparedWorktreeAsync(prepared, worktreePath, expectedHead, token), cancellationToken);

    /// <summary>
    /// The directory is the worktree being removed, so a folder-bound service must locate a
    /// repository from that path before removal.
    /// </summary>
    public Task<GitRemovalResult> RemoveOwnedWorktreeAsync(HostScopeTarget scope, string worktreePath, PreparedGitWorktree expected, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, worktreePath, [], (git, token) => git.RemoveOwnedWorktreeAsync(worktreePath, expected, token), cancellationToken);

    /// <summary>
    /// The void call is wrapped to return true so it fits ChangeAsync's generic shape; callers see
    /// only a plain Task.
    /// </summary>
    public Task DeleteCreatedBranchAsync(HostScopeTarget scope, GitWorktreeSnapshot created, CancellationToken cancellationToken = default) =>
        ChangeAsync(scope, created.WorktreePath, [], async (git, token) => { await git.DeleteCreatedBranchAsync(created, token).ConfigureAwait(false); return true; }, cancellationToken);

    public Task<IReadOnlyList<string>> ReadRemoteNamesAsync(HostScopeTarget scope, string repository, CancellationToken cancellationToken = default) =>
        ReadAsync(scope, repository, [], (git, token) => git.ReadRemoteNamesAsync(repository, token), cancellationToken);

    // The workspace operations, each checked against the file scope first.
    public Task<WorkspaceCreateResult> CreateWorkspaceAsync(
        HostScopeTarget scope, WorkspaceCreateRequest request, WorkspaceActor actor, CancellationToken cancellationToken = default) =>
        WorkspaceAsync(scope, request.Folder, true, (folders, token) => folders.CreateAsync(request, actor, token), cancellationToken);

    public Task<WorkspaceInspection> InspectWorkspaceAsync(
        HostScopeTarget scope, string folder, IReadOnlyList<WorkspaceRepository> repositories, CancellationToken cancellationToken = default) =>
        WorkspaceAsync(scope, folder, false, (folders, token) => folders.InspectAsync(folder, repositories, token), cancellationToken);

    public Task<WorkspaceRemovalResult> RemoveWorkspaceAsync(HostScopeTarget scope, string path, WorkspaceActor actor, CancellationToken cancellationToken = default) =>
        WorkspaceAsync(scope, path, true, async (folders, token) =>
        {
            // I/O and access failures from removal become a core.git refusal carrying the original
            // message; any other exception passes through unchanged.
            try { return await folders.RemoveAsync(path, actor, token).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new CoreServiceRefusedException("core.git", error.Message);
            }
        }, cancellationToken);

    public Task<WorkspaceRepairResult> RepairWorkspaceAsync(
        HostScopeTarget scope, WorkspaceRepairRequest request, WorkspaceActor actor, CancellationToken cancellationToken = default) =>
        WorkspaceAsync(scope, request.Folder, true, async (folders, token) =>
        {
            // Same mapping as removal: I/O and access failures become a core.git refusal, and
            // everything else propagates.
            try { return await folders.RepairAsync(request, actor, token).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new CoreServiceRefusedException("core.git", error.Message);
            }
        }, cancellationToken);

    /// <summary>
    /// Unlike CallAsync, this never runs the folder-bound content check and never locates a
    /// repository. It checks the workspace folder itself against the path policy instead: writes
    /// must pass RequireWriteAsync, and reads fail only on an explicit Refused answer.
    /// </summary>
    private async Task<T> WorkspaceAsync<T>(HostScopeTarget scope, string folder, bool write, Func<WorkspaceFolders, CancellationToken, Task<T>> invoke, CancellationToken cancellationToken)
    {
        var call = await ClientAsync(scope, folder, cancellationToken).ConfigureAwait(false);
        try
        {
            if (write)
            {
                await call.Paths.RequireWriteAsync([folder], cancellationToken).ConfigureAwait(false);
            }
            else if (await call.Paths.GetReadAccessAsync(folder, cancellationToken).ConfigureAwait(false) == GitPathAccess.Refused)
            {
                // Any read answer other than Refused lets the inspection go on.
                throw new UnauthorizedAccessException("The workspace is outside the permitted file scope.");
            }
            // A writing workspace operation runs under the mutation fence.
            using var fenced = write ? module.Fence.Enter() : null;
            // A logger factory is created from the global Serilog logger for each call and
            // disposed when the call ends.
            using var logging = new SerilogLoggerFactory(Serilog.Log.Logger);
            // The workspace helper shares this call's client and path policy, so its Git and path
            // decisions use the same snapshot.
            var folders = new WorkspaceFolders(call.Client, call.Paths, logging.CreateLogger(typeof(WorkspaceFolders).FullName!));
            return await invoke(folders, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The call context is disposed whether the operation returns or throws.
            call?.Dispose();
        }
    }

    /// <summary>
    /// Passes false, so the call never enters the fence.
    /// </summary>
    private Task<T> ReadAsync<T>(HostScopeTarget scope, string directory, IReadOnlyList<string> content, Func<GitClient, CancellationToken, Task<T>> invoke, CancellationToken cancellationToken) =>
        CallAsync(scope, directory, content, false, (call, token) => invoke(call.Client, token), cancellationToken);

    /// <summary>
    /// Passes true, so the call waits on the module's fence for its whole run.
    /// </summary>
    private Task<T> ChangeAsync<T>(HostScopeTarget scope, string directory, IReadOnlyList<string> content, Func<GitClient, CancellationToken, Task<T>> invoke, CancellationToken cancellationToken) =>
        CallAsync(scope, directory, content, true, (call, token) => invoke(call.Client, token), cancellationToken);

    private async Task<T> CallAsync<T>(HostScopeTarget scope, string directory, IReadOnlyList<string> content, bool change, Func<GitCallContext, CancellationToken, Task<T>> invoke, CancellationToken cancellationToken)
    {
        // The context is created before the try block; if creation throws, there is nothing to
        // dispose.
        var call = await ClientAsync(scope, directory, cancellationToken).ConfigureAwait(false);
        try
        {
            // A folder-bound service checks each content path against
            // the checkout before the operation may act.
            if (folderRoot is not null)
            {
                // The repository located from the directory supplies the worktree each content
                // path is checked against. All of these checks finish before the fence is entered.
                var location = await call.RequireRepositoryAsync(directory, cancellationToken).ConfigureAwait(false);
                foreach (var path in content)
                {
                    // The resolved path is discarded; only the throw on a bad path matters here.
                    call.RequireContentPath(location.WorktreePath, path);
                }
            }
            // A mutation runs under the module's fence, so mutations
            // never interleave. A read never waits on the fence.
            using var fenced = change ? module.Fence.Enter() : null;
            // The whole context is passed on, so callers such as DeleteFileAsync can use its files
            // and path checks as well as the client.
            return await invoke(call, cancellationToken).ConfigureAwait(false);
        }
        finally { call?.Dispose(); }
    }

    private async Task<GitCallContext> ClientAsync(HostScopeTarget scope, string directory, CancellationToken cancellationToken)
    {
        // Runs before scope resolution, so an unavailable Git fails without touching the owner's
        // files.
        RequireCapabilities();
        // For a bound service this is the wrapping delegate, so a foreign scope throws here.
        var files = await scopes(scope, cancellationToken).ConfigureAwait(false);
        // Path decisions here use the read-write permission mode with no extra rules, through a managed
        // scope over the owner's current files.
        var snapshot = await files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // The managed scope returns the snapshot taken just above, so every path decision in this
        // call sees the same file view even if the owner's files change meanwhile.
        var owned = module.Files.Create(() => snapshot, _ => Task.FromResult(ExecutionPolicyResolver.Resolve(PermissionMode.ReadWrite, [], null, null, null)));
        var paths = new ScopeGitPathPolicy(owned);
        // Git processes start through the given process access, tagged with the caller's scope.
        // The client shares the module's lock table with DeleteFileAsync and IgnoreFileAsync.
        var client = new GitClient(new HostGitProcesses(processes.StartAsync, scope), paths, module.Locks);
        // Bundles the client, path policy, raw file scope, managed scope and folder root for the
        // rest of the call.
        return new GitCallContext(client, paths, files, owned, folderRoot);
    }

    private void RequireCapabilities()
    {
        if (checksCapabilities && !Capabilities.IsAvailable)
        {
            // The module's diagnostic text is used when present; otherwise a generic message is
            // used.
            throw new NotSupportedException(Capabilities.Diagnostic ?? "Git is unavailable on this host.");
        }
    }

    private void RequireScope(HostScopeTarget scope)
    {
        // An unbound service accepts any scope.
        if (bound is not null && scope != bound)
        {
            throw new ArgumentException("This Git access is bound to one owner and acts only in that owner's scope.", nameof(scope));
        }
    }

    private static void RequireWorktreePath(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Splits on forward slash only.
        var components = path.Split('/');
        // Examples: src/a.txt passes. /etc/x, a//b, a/, ./a, a/../b and .git/config all fail,
        // since a trailing slash or a doubled slash yields an empty component.
        if (Path.IsPathRooted(path) || components.Any(component => component is "" or "." or "..") || components[0] == ".git")
        {
            throw new ArgumentException("A worktree file is named by a repository-relative path outside Git metadata.", nameof(path));
        }
    }

    // A failed index read counts as tracked, so the ignore is refused
    // rather than guessed at.
    private static async Task<bool> IsTrackedAsync(GitClient git, string worktree, string path, CancellationToken cancellationToken)
    {
        // Only a successful read reporting no entry yields false. A present entry, a read failure
        // and a failed Git command all give true; other Git failures propagate.
        try
        {
            // A limit of 0 bytes: a non-empty indexed file fails the read, which counts as tracked too.
            var read = await git.ReadFileAtIndexAsync(new GitIndexFileRequest(worktree, path, 0), cancellationToken).ConfigureAwait(false);
            // The read result is disposed whichever way the check returns.
            await using (read)
            {
                return read.Present;
            }
        }
        catch (GitReadException)
        {
            // An unreadable entry, such as one larger than the zero-byte limit, is treated as
            // tracked.
            return true;
        }
        catch (GitOperationException exception) when (exception.Failure == GitFailure.CommandFailed)
        {
            // A failed Git command is treated as tracked, so the ignore is refused.
            return true;
        }
    }

    // Escapes glob characters and backslashes, a leading "!" or "#",
    // and trailing spaces, so the rule matches the name literally.
    private static string EscapeRule(string path)
    {
        // Length plus 8 is only a starting capacity; the builder grows when more escapes are
        // needed.
        var escaped = new System.Text.StringBuilder(path.Length + 8);
        // Counts the trailing spaces, each of which gets a backslash. For example, "a b" followed
        // by two spaces has two; the inner space stays plain and each trailing one becomes an
        // escaped space.
        var trailingSpaces = path.Length - path.TrimEnd(' ').Length;
        for (var index = 0; index < path.Length; index++)
        {
            var character = path[index];
            var special = character is '*' or '?' or '[' or '\\';
            // The pattern binds tighter than &&, so this reads index == 0 and (character is '!' or
            // '#'). Only a first character of those two is escaped: #notes becomes \#notes, while
            // a#b is unchanged.
            if (special || (index == 0 && character is '!' or '#') ||
                index >= path.Length - trailingSpaces)
            {
                escaped.Append('\\');
            }
            escaped.Append(character);
        }
        return escaped.ToString();
    }
}
