/*
 * Stages, unstages and commits explicitly named paths in a Git worktree. Each public method first
 * validates its inputs. EnterAsync then locates the layout, requires the request to name the
 * worktree root, checks write access and takes a lock on the common directory, which is held until
 * the method returns. Paths are normalized by RelativePath and deduplicated before they reach git.
 * Commits read the checked-out branch first and report the resolved HEAD afterwards.
 */
using System.Text;

namespace Taldenix.Common.Git;

internal sealed class GitCommits(GitCommands git, GitRepositoryReader reader, GitRepositoryLocks locks, IGitPathPolicy paths)
{
    internal async Task<GitStageResult> StageAsync(GitStageRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        string[] supplied = RequirePaths(request.Paths);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(
            request.Repository, "stage", "Staging requires the worktree root, not a subdirectory.", cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        string worktree = layout.WorktreePath;
        // Deduplication happens after normalization, so a.txt and ./a.txt collapse to one entry.
        string[] paths = [.. supplied.Select(path => RelativePath(worktree, path)).Distinct(StringComparer.Ordinal)];
        GitOperationChecks.RequireCompleted(
            await git.RunAsync(worktree, ["--literal-pathspecs", "add", "--", .. paths], cancellationToken).ConfigureAwait(false),
            "stage the requested paths");
        // Lists which of the requested paths now differ between the index and HEAD. The -z option
        // gives NUL-separated names with '/' separators, which are converted below so they can be
        // compared with the platform-style relative paths.
        byte[] output = await reader.ReadAsync(worktree, ["diff", "--cached", "--name-only", "-z", "--", .. paths], cancellationToken).ConfigureAwait(false);
        HashSet<string> staged = [];
        foreach (string path in Encoding.UTF8.GetString(output).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            staged.Add(path.Replace('/', Path.DirectorySeparatorChar));
        }

        // The result keeps the request order. For example, if a.txt and b.txt were staged but
        // b.txt matches HEAD, the result holds only a.txt.
        return new(Array.AsReadOnly(paths.Where(staged.Contains).ToArray()));
    }

    internal async Task<GitUnstageResult> UnstageAsync(GitUnstageRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        string[] supplied = RequirePaths(request.Paths);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(
            request.Repository, "unstage", "Unstaging requires the worktree root, not a subdirectory.", cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        string worktree = layout.WorktreePath;
        string[] paths = [.. supplied.Select(path => RelativePath(worktree, path)).Distinct(StringComparer.Ordinal)];
        // With no head commit in the layout there is no HEAD tree to restore from, so the entries
        // are dropped from the index. Otherwise restore --staged resets them to HEAD. Every
        // requested path is reported, whether it changed or not.
        string[] arguments = layout.HeadCommit is null
            ? ["update-index", "--force-remove", "--", .. paths]
            : ["--literal-pathspecs", "restore", "--staged", "--source=HEAD", "--", .. paths];
        GitOperationChecks.RequireCompleted(await git.RunAsync(worktree, arguments, cancellationToken).ConfigureAwait(false), "unstage the requested paths");
        return new(paths.AsReadOnly());
    }

    internal async Task<GitCommitResult> CommitStagedAsync(GitCommitStagedRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireMessage(request.Message);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(
            request.Repository, "commit", "Commit requires the worktree root, not a subdirectory.", cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        string worktree = layout.WorktreePath;
        // The branch is read before committing, so a detached HEAD fails before git is asked to
        // change anything.
        string branchRef = await CheckedOutBranchAsync(worktree, cancellationToken).ConfigureAwait(false);
        GitOperationChecks.RequireCompleted(
            await git.RunAsync(worktree, ["commit", "--no-edit", "-m", request.Message], cancellationToken).ConfigureAwait(false),
            "commit the staged changes (inspect current state after failure; no reset or retry was attempted)");
        // HEAD is resolved after the commit run, under the same lock, to report the new commit
        // alongside branchRef.
        string commit = await reader.ResolveCommitAsync(worktree, "HEAD", cancellationToken).ConfigureAwait(false);
        return new(commit, branchRef);
    }

    internal async Task<GitCommitResult> CommitAsync(GitCommitRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireMessage(request.Message);
        string[] supplied = RequirePaths(request.Paths);
        (GitRepositoryReader.GitLayout layout, IDisposable reservation) = await EnterAsync(
            request.WorktreePath, "commit", "Commit requires the worktree root, not a subdirectory.", cancellationToken).ConfigureAwait(false);
        using IDisposable held = reservation;
        string worktree = layout.WorktreePath;
        string branchRef = await CheckedOutBranchAsync(worktree, cancellationToken).ConfigureAwait(false);
        string[] paths = [.. supplied.Select(path => RelativePath(worktree, path)).Distinct(StringComparer.Ordinal)];

        // The explicit paths are the only content selection. Paths present in the worktree are added
        // first, then pathspec-limited --only leaves other staged changes outside the commit.
        string[] presentPaths = [.. paths.Where(path => InWorktree(worktree, path))];
        // A path that is neither on disk nor a link skips add but stays in the commit pathspec.
        // When no path exists at all, add is skipped entirely.
        if (presentPaths.Length is not 0)
        {
            GitOperationChecks.RequireCompleted(
                await git.RunAsync(worktree, ["--literal-pathspecs", "add", "--", .. presentPaths], cancellationToken).ConfigureAwait(false),
                "stage requested commit paths");
        }
        GitOperationChecks.RequireCompleted(
            await git.RunAsync(worktree, ["--literal-pathspecs", "commit", "--only", "--no-edit", "-m", request.Message, "--", .. paths], cancellationToken).ConfigureAwait(false),
            "commit requested paths (inspect current state after failure; no reset or retry was attempted)");
        string commit = await reader.ResolveCommitAsync(worktree, "HEAD", cancellationToken).ConfigureAwait(false);
        return new(commit, branchRef);
    }

    /// <summary>
    /// The request path, after the path policy's Resolve, must equal the worktree root exactly, so
    /// a subdirectory is rejected with the per-operation message. Write access to both the common
    /// directory and the worktree is checked before the lock is taken, so those failures leave
    /// nothing held. The caller disposes the returned reservation.
    /// </summary>
    private async Task<(GitRepositoryReader.GitLayout Layout, IDisposable Reservation)> EnterAsync(
        string repository, string operation, string notRoot, CancellationToken cancellationToken)
    {
        GitRepositoryReader.GitLayout layout = await reader.LocateAsync(repository, cancellationToken).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException($"The {operation} worktree is unavailable.");
        if (paths.Resolve(repository) != layout.WorktreePath)
        {
            throw new ArgumentException(notRoot, nameof(repository));
        }

        await paths.RequireWriteAsync([layout.CommonDirectory, layout.WorktreePath], cancellationToken).ConfigureAwait(false);
        // The lock is keyed by the common directory, so worktrees that share one serialize against
        // each other.
        return (layout, await locks.EnterAsync(layout.CommonDirectory, cancellationToken).ConfigureAwait(false));
    }

    private async Task<string> CheckedOutBranchAsync(string worktree, CancellationToken cancellationToken)
    {
        GitRunResult result = await git.RunReadAsync(worktree, ["symbolic-ref", "--quiet", "HEAD"], cancellationToken: cancellationToken).ConfigureAwait(false);
        // An exit code of 1 with no Diagnostic is treated as a detached HEAD, since symbolic-ref
        // --quiet exits 1 silently when HEAD is not a symbolic ref. An exit of 1 that carries a
        // Diagnostic goes on to the general check.
        if (result.Exit is { ExitCode: 1, Diagnostic: null })
        {
            throw new GitOperationException(GitFailure.StaleState, "HEAD is detached; a commit needs a checked-out branch. Nothing was staged.");
        }

        GitOperationChecks.Check(result, "read the checked-out branch");
        // Output such as refs/heads/main followed by a newline becomes refs/heads/main.
        return Encoding.UTF8.GetString(result.Output).TrimEnd('\n');
    }

    private static void RequireMessage(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // A NUL cannot be carried in a process argument, so it is refused here with a clear error.
        if (message.Contains('\0'))
        {
            throw new ArgumentException("A commit message cannot contain a null character.", nameof(message));
        }
    }

    /// <summary>
    /// Counts regular files, and counts symbolic links through LinkTarget whatever Exists reports
    /// for them; a plain directory counts as absent.
    /// </summary>
    private static bool InWorktree(string worktree, string relative)
    {
        FileInfo file = new(Path.Combine(worktree, relative));
        return file.Exists || file.LinkTarget is not null;
    }

    private static string[] RequirePaths(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The list is copied once, so validation and later use see the same entries even if the
        // caller's list changes.
        string[] copied = [.. paths];
        if (copied.Length is 0 || copied.Any(path => string.IsNullOrWhiteSpace(path) || path.Contains('\0')))
        {
            throw new ArgumentException("Explicit nonempty paths without null characters are required.", nameof(paths));
        }

        return copied;
    }

    /// <summary>
    /// Only the parent directory goes through the path policy's Resolve. The last component is
    /// appended unresolved, so a symbolic link named directly stays the link rather than becoming
    /// its target. For worktree /w and path sub/a.txt, the result is sub/a.txt.
    /// </summary>
    private string RelativePath(string worktree, string path)
    {
        string full = Path.GetFullPath(path, worktree);
        string parent = paths.Resolve(Path.GetDirectoryName(full) ?? full);
        string relative = Path.GetRelativePath(worktree, Path.Combine(parent, Path.GetFileName(full)));
        // Rejects the worktree itself (.), anything outside it (.., ../x, or a rooted result such
        // as a path on another drive), and .git or anything inside it.
        if (relative is "." or ".." || Path.IsPathRooted(relative) || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative is ".git" || relative.StartsWith(".git" + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException("Commit paths must name explicit worktree content, not the whole tree or Git metadata.", nameof(path));
        }

        DirectoryInfo directory = new(Path.Combine(worktree, relative));
        // A real directory is refused, but a link to a directory passes because its LinkTarget is
        // set.
        if (directory.Exists && directory.LinkTarget is null)
        {
            throw new ArgumentException("Paths must name files or entries, not a directory.", nameof(path));
        }

        return relative;
    }
}
