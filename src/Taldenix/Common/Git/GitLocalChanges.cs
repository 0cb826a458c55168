/*
 * Changes branches, stashes and paths in a worktree, and moves a worktree onto another branch.
 * Each changing call goes through EnterAsync, which locates the worktree, requires write access to
 * the common directory and the worktree, and takes the lock keyed by the common directory. That
 * lock is held through a using until the call returns. Callers pass the HEAD, branch tip or stash
 * commit they saw, and the call compares it with the current value under the lock before it acts.
 * Stashes are named by their commit, and their current stash@{n} index is looked up again on every
 * call. GitWorkspaceTransitions switches branches only after the reader's preservation check finds
 * nothing that would be lost.
 */
using System.Globalization;

namespace Taldenix.Common.Git;

/// <summary>
/// Branch checkout, creation and deletion, stashes and path restores. Each operation locates the
/// worktree, checks write access and holds the repository lock until it returns, as the commit
/// component does.
/// </summary>
internal sealed class GitLocalChanges(GitCommands git, GitRepositoryReader reader, GitRepositoryLocks locks, IGitPathPolicy paths)
{
    /// <summary>
    /// Branch names are accepted with or without this prefix, and every result carries the full ref
    /// name.
    /// </summary>
    private const string BranchPrefix = "refs/heads/";

    internal async Task<GitBranchResult> CheckoutAsync(GitCheckoutRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The name is checked before the lock is taken. The "--" and the refusal of a leading '-'
        // keep git from reading the name as an option.
        string name = BranchName(request.BranchRef);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        GitOperationChecks.RequireCompleted(
            await git.RunAsync(layout.WorktreePath, ["switch", "--no-guess", "--", name], cancellationToken).ConfigureAwait(false),
            "check out " + name);
        // HEAD is read after the switch, while the lock is still held; HeadAsync gives "" when the
        // branch has no commit yet.
        return new GitBranchResult(BranchPrefix + name, await HeadAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Creates the branch only while HEAD is still the commit the caller saw.</summary>
    internal async Task<GitBranchResult> CreateBranchAsync(GitBranchCreateRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        // The comparison is ordinal string equality, so a null ExpectedHead matches only a layout
        // whose HEAD has no commit.
        if (layout.HeadCommit != request.ExpectedHead)
        {
            throw new GitOperationException(GitFailure.StaleState, "HEAD moved since it was read; no branch was created.");
        }

        // The start point is resolved to a commit id first, so the branch and the returned result
        // name the same commit.
        string start = await reader.ResolveCommitAsync(layout.WorktreePath, request.StartPoint, cancellationToken).ConfigureAwait(false)
            ?? throw new GitOperationException(GitFailure.RevisionNotFound, $"{request.StartPoint} names no commit.");
        GitRunResult run = await git.RunAsync(layout.WorktreePath, ["branch", "--no-track", "--", request.Name, start], cancellationToken).ConfigureAwait(false);
        // When git fails and the branch now resolves, the failure is reported as BranchExists. Any
        // other failure reaches RequireCompleted with git's own reason.
        if (run.Exit is not { ExitCode: 0, Diagnostic: null }
            && await reader.ResolveCommitAsync(layout.WorktreePath, BranchPrefix + request.Name, cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new GitOperationException(GitFailure.BranchExists, $"The branch {request.Name} already exists.");
        }

        GitOperationChecks.RequireCompleted(run, "create the branch " + request.Name);
        return new GitBranchResult(BranchPrefix + request.Name, start);
    }

    /// <summary>Deletes the branch only while it still names the commit the caller saw.</summary>
    internal async Task<GitBranchResult> DeleteBranchAsync(GitBranchDeleteRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        // Either "x" or "refs/heads/x" gives the reference "refs/heads/x".
        string reference = BranchPrefix + BranchName(request.Name);
        string? current = await reader.ResolveCommitAsync(layout.WorktreePath, reference, cancellationToken).ConfigureAwait(false);
        if (current != request.ExpectedCommit)
        {
            throw new GitOperationException(GitFailure.StaleState, "The branch moved since it was read; it was not deleted.");
        }

        // update-ref with the old value deletes atomically, and refuses if the branch moved meanwhile.
        GitOperationChecks.RequireCompleted(
            await git.RunAsync(layout.WorktreePath, ["update-ref", "-d", reference, request.ExpectedCommit], cancellationToken).ConfigureAwait(false),
            "delete the branch " + request.Name);
        return new GitBranchResult(reference, request.ExpectedCommit);
    }

    internal async Task<GitStashSaveResult> SaveStashAsync(GitStashSaveRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        // The stash tip is read before the push, and is null when no stash exists yet.
        string? before = await reader.ResolveCommitAsync(layout.WorktreePath, "refs/stash", cancellationToken).ConfigureAwait(false);
        GitOperationChecks.RequireCompleted(
            await git.RunAsync(layout.WorktreePath, ["stash", "push", .. (request.IncludeUntracked ? new[] { "--include-untracked" } : []), "-m", request.Message], cancellationToken).ConfigureAwait(false),
            "save a stash");
        string? after = await reader.ResolveCommitAsync(layout.WorktreePath, "refs/stash", cancellationToken).ConfigureAwait(false);
        // git stash answers "no local changes" with success and saves nothing.
        if (after is null || after == before)
        {
            throw new GitOperationException(GitFailure.NotClean, "There were no local changes to stash.");
        }

        // A new stash always sits on top, so it is stash@{0}. Its commit is what the apply and
        // drop calls later take to find it.
        return new GitStashSaveResult("stash@{0}", after);
    }

    /// <summary>The stashes, newest first; the branch is the one named in each stash's message.</summary>
    internal async Task<IReadOnlyList<GitStashEntry>> ListStashesAsync(string repository, CancellationToken cancellationToken = default)
    {
        // Listing only reads, so it takes neither the write check nor the lock.
        GitRepositoryReader.GitLayout layout = await reader.LocateAsync(repository, cancellationToken).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("The stash worktree is unavailable.");
        return await StashesAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<GitStashApplyResult> ApplyStashAsync(GitStashApplyRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        // The stash is applied by its commit id, after confirming that some stash entry still
        // holds that commit.
        await RequireStashAsync(layout.WorktreePath, request.StashCommit, cancellationToken).ConfigureAwait(false);
        GitRunResult run = await git.RunAsync(layout.WorktreePath, ["stash", "apply", request.StashCommit], cancellationToken).ConfigureAwait(false);
        // Conflicts are looked for before the exit code is checked, so an apply that leaves
        // conflicted paths is returned as Conflicted with those paths instead of being thrown.
        IReadOnlyList<string> conflicted = (await reader.ReadWorkingStateAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false))?.ConflictedPaths ?? [];
        if (conflicted.Count > 0)
        {
            return new GitStashApplyResult(GitSequenceState.Conflicted, conflicted);
        }

        GitOperationChecks.RequireCompleted(run, "apply the stash");
        return new GitStashApplyResult(GitSequenceState.Completed, []);
    }

    /// <summary>Drops the stash that holds the commit; false when no stash holds it any more.</summary>
    internal async Task<GitStashDropResult> DropStashAsync(GitStashDropRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        // The index is looked up fresh because it shifts: a stash that was stash@{0} becomes
        // stash@{1} once another stash is saved.
        GitStashEntry? entry = (await StashesAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(stash => stash.StashCommit == request.StashCommit);
        if (entry is null)
        {
            return new GitStashDropResult(false);
        }

        GitOperationChecks.RequireCompleted(
            await git.RunAsync(layout.WorktreePath, ["stash", "drop", $"stash@{{{entry.Index}}}"], cancellationToken).ConfigureAwait(false),
            "drop the stash");
        return new GitStashDropResult(true);
    }

    /// <summary>
    /// Puts the paths back, in the index and the worktree, as the revision has them; paths the
    /// revision lacks are reported missing and left alone.
    /// </summary>
    internal async Task<GitRestoreResult> RestorePathsAsync(GitRestoreRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An empty list, or any path that is not relative to the worktree, is refused before the
        // lock is taken.
        if (request.Paths.Count == 0 || request.Paths.Any(path => !GitPaths.IsRelativePath(path)))
        {
            throw new ArgumentException("Restore needs worktree-relative paths.", nameof(request));
        }

        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        string commit = await reader.ResolveCommitAsync(layout.WorktreePath, request.Revision, cancellationToken).ConfigureAwait(false)
            ?? throw new GitOperationException(GitFailure.RevisionNotFound, $"{request.Revision} names no commit.");
        // With -r, a folder path lists every file under it. --literal-pathspecs keeps characters
        // such as '*' from matching as patterns.
        HashSet<string> present = [.. GitPaths.Decode(await reader.ReadAsync(layout.WorktreePath,
                ["--literal-pathspecs", "ls-tree", "-r", "--name-only", "-z", commit, "--", .. request.Paths], cancellationToken).ConfigureAwait(false))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)];
        // A path counts as present when it is a file in the revision or a folder with files below
        // it. "src" matches "src/a.cs", but "sr" does not.
        string[] restored = [.. request.Paths.Where(path => present.Contains(path) || present.Any(file => file.StartsWith(path + "/", StringComparison.Ordinal)))];
        string[] missing = [.. request.Paths.Except(restored, StringComparer.Ordinal)];
        if (restored.Length > 0)
        {
            // Write access is checked only for the paths that will actually be rewritten.
            await paths.RequireWriteAsync([.. restored.Select(path => GitPaths.Combine(layout.WorktreePath, path))], cancellationToken).ConfigureAwait(false);
            GitOperationChecks.RequireCompleted(
                await git.RunAsync(layout.WorktreePath, ["--literal-pathspecs", "restore", $"--source={commit}", "--staged", "--worktree", "--", .. restored], cancellationToken).ConfigureAwait(false),
                "restore the paths");
        }

        return new GitRestoreResult(commit, restored, missing);
    }

    private async Task<IReadOnlyList<GitStashEntry>> StashesAsync(string worktree, CancellationToken cancellationToken)
    {
        // Each record holds the stash@{n} name, the commit id and the reflog subject, with fields
        // separated by 0x1F and records ended by 0x1E.
        string text = GitPaths.Decode(await reader.ReadAsync(worktree, ["stash", "list", "--format=%gd%x1f%H%x1f%gs%x1e"], cancellationToken).ConfigureAwait(false));
        List<GitStashEntry> entries = [];
        // Trimming drops the newline git writes between records, and empty pieces, such as the
        // text after the last 0x1E, are skipped.
        foreach (string record in text.Split('\x1e').Select(item => item.Trim('\n')).Where(item => item.Length > 0))
        {
            string[] fields = record.Split('\x1f');
            // "stash@{3}" loses its leading "stash@{" and its trailing "}", which leaves 3.
            int index = int.Parse(fields[0]["stash@{".Length..^1], CultureInfo.InvariantCulture);
            // The reflog subject reads "On <branch>: <message>" or "WIP on <branch>: <commit> <subject>".
            string subject = fields[2];
            int on = subject.IndexOf("On ", StringComparison.Ordinal);
            int colon = subject.IndexOf(": ", StringComparison.Ordinal);
            // For "On main: wip", the branch is "main" and the message is "wip". When "On " is
            // absent or comes after the first ": ", the branch is "".
            string branch = on >= 0 && colon > on ? subject[(on + 3)..colon] : "";
            string message = colon >= 0 ? subject[(colon + 2)..] : subject;
            entries.Add(new GitStashEntry(index, fields[1], message, branch));
        }

        return entries;
    }

    private async Task RequireStashAsync(string worktree, string stashCommit, CancellationToken cancellationToken)
    {
        // When there are no stashes at all, All is true and the call throws.
        if ((await StashesAsync(worktree, cancellationToken).ConfigureAwait(false)).All(stash => stash.StashCommit != stashCommit))
        {
            throw new GitOperationException(GitFailure.StaleState, "No stash holds that commit any more.");
        }
    }

    /// <summary>
    /// An unborn HEAD gives "" rather than null.
    /// </summary>
    private async Task<string> HeadAsync(string worktree, CancellationToken cancellationToken) =>
        await reader.ResolveCommitAsync(worktree, "HEAD", cancellationToken).ConfigureAwait(false) ?? "";

    private async Task<(GitRepositoryReader.GitLayout Layout, IDisposable Reservation)> EnterAsync(string repository, CancellationToken cancellationToken)
    {
        GitRepositoryReader.GitLayout layout = await reader.LocateAsync(repository, cancellationToken).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("The worktree is unavailable.");
        // Write access is required on both folders before the lock is taken. Keying the lock by
        // the common directory serializes every worktree that shares one repository.
        await paths.RequireWriteAsync([layout.CommonDirectory, layout.WorktreePath], cancellationToken).ConfigureAwait(false);
        return (layout, await locks.EnterAsync(layout.CommonDirectory, cancellationToken).ConfigureAwait(false));
    }

    private static string BranchName(string branch)
    {
        // The prefix is stripped once: "refs/heads/dev" gives "dev", and "refs/heads/" alone gives
        // "" and is refused.
        string name = branch.StartsWith(BranchPrefix, StringComparison.Ordinal) ? branch[BranchPrefix.Length..] : branch;
        if (name.Length == 0 || name.StartsWith('-'))
        {
            throw new ArgumentException("A branch name is required.", nameof(branch));
        }

        return name;
    }
}

/// <summary>Moves a worktree onto another branch, only when nothing in it would be lost.</summary>
internal sealed class GitWorkspaceTransitions(GitCommands git, GitRepositoryReader reader, GitRepositoryLocks locks, IGitPathPolicy paths)
{
    internal async Task<GitResetResult> ResetAsync(GitResetRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // These are the same steps as EnterAsync: locate, require write access to both folders,
        // then hold the common directory lock until the switch is done.
        GitRepositoryReader.GitLayout layout = await reader.LocateAsync(request.WorktreePath, cancellationToken).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("The worktree is unavailable.");
        await paths.RequireWriteAsync([layout.CommonDirectory, layout.WorktreePath], cancellationToken).ConfigureAwait(false);
        using IDisposable held = await locks.EnterAsync(layout.CommonDirectory, cancellationToken).ConfigureAwait(false);
        // Preservation is read under the lock, so nothing else in the repository can change it
        // before the switch.
        GitPreservationCheck preservation = await reader.CheckPreservationAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false);
        // A null ExpectedHeadCommit skips the HEAD comparison.
        if (request.ExpectedHeadCommit is not null && preservation.HeadCommit != request.ExpectedHeadCommit)
        {
            return new GitResetResult(GitResetStatus.Refused, preservation, preservation.HeadCommit, preservation.BranchRef, [],
                "HEAD moved since it was read.");
        }

        // Every blocker refuses the reset, ignored files included, and the blockers are joined
        // into the reason.
        if (!preservation.CanResetWithoutLoss)
        {
            return new GitResetResult(GitResetStatus.Refused, preservation, preservation.HeadCommit, preservation.BranchRef, [],
                string.Join(" ", preservation.Blockers));
        }

        string[] arguments = request.Target switch
        {
            GitResetToNewBranch target => ["switch", "--no-guess", "--no-track", "-c", target.BranchName, target.StartRef],
            GitResetToExistingBranch target => ["switch", "--no-guess", "--", target.BranchName],
            _ => throw new ArgumentException("The reset target is not supported.", nameof(request)),
        };
        GitOperationChecks.RequireCompleted(await git.RunAsync(layout.WorktreePath, arguments, cancellationToken).ConfigureAwait(false), "switch the worktree");
        // The layout is read again so the result reports the new HEAD and branch. If the worktree
        // cannot be located, the old layout is used.
        GitRepositoryReader.GitLayout after = await reader.LocateAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false) ?? layout;
        return new GitResetResult(GitResetStatus.Reset, preservation, after.HeadCommit, after.BranchRef, []);
    }
}
