/*
 * These tests check GitClient against real repositories. The git command line builds the state and
 * gives the expected values. xUnit creates a new instance for each test, so the constructor gives
 * every test a fresh temporary repository on branch main with one commit, "first", that adds a.txt
 * containing "one\n". Dispose deletes that repository afterwards. The Git helper runs the git
 * executable synchronously inside the repository, and only for setup and checks.
 */
using System.Text;
using Taldenix.Common.Git;
using Xunit;

namespace Taldenix.Tests.Common;

public sealed class GitClientTests : IDisposable
{
    /// <summary>
    /// Every test instance gets its own folder, so tests that run in parallel never share a
    /// repository.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("taldenix-gitclient-").FullName;
    private readonly string repository;
    /// <summary>
    /// The path policy puts no limit on which paths the client may touch, so the temporary folder
    /// can be used.
    /// </summary>
    private readonly GitClient git = new(new SystemGitProcessLauncher(), UnrestrictedGitPathPolicy.Instance, new GitRepositoryLocks());

    public GitClientTests()
    {
        repository = Path.Combine(root, "repo");
        Directory.CreateDirectory(repository);
        // The branch is named explicitly so that BranchRef is refs/heads/main whatever git's
        // default branch is.
        Git("init", "-q", "-b", "main");
        // Without a user name and email, the commit below fails on machines that have no global
        // git identity.
        Git("config", "user.email", "test@localhost");
        Git("config", "user.name", "Test");
        File.WriteAllText(Path.Combine(repository, "a.txt"), "one\n");
        Git("add", "a.txt");
        Git("commit", "-q", "-m", "first");
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task ReadsStatusStashesAndBlobsOfARepository()
    {
        string head = Git("rev-parse", "HEAD").Trim();
        GitRepositorySnapshot snapshot = await git.InspectAsync(repository);
        Assert.Equal(head, snapshot.HeadCommit);
        Assert.Equal("refs/heads/main", snapshot.BranchRef);
        // A freshly committed repository has no status entries.
        Assert.Empty(snapshot.Status);

        File.WriteAllText(Path.Combine(repository, "a.txt"), "two\n");
        File.WriteAllText(Path.Combine(repository, "new.txt"), "new\n");
        GitStatusSnapshot status = await git.ReadStatusAsync(repository);
        // In this status, '.' means the index entry is unchanged and 'M' means the file in the
        // working tree was modified.
        Assert.Contains(status.Changes, change => change is { Path: "a.txt", IndexStatus: '.', WorktreeStatus: 'M' });
        // An untracked file is marked '?'.
        Assert.Contains(status.Changes, change => change is { Path: "new.txt", IndexStatus: '?' });

        // IncludeUntracked puts new.txt into the stash as well, so afterwards the working tree is
        // back to the committed a.txt and new.txt is gone.
        GitStashSaveResult saved = await git.SaveStashAsync(new GitStashSaveRequest(repository, "work", IncludeUntracked: true));
        Assert.Equal("one\n", File.ReadAllText(Path.Combine(repository, "a.txt")));
        Assert.False(File.Exists(Path.Combine(repository, "new.txt")));
        GitStashEntry stash = Assert.Single(await git.ListStashesAsync(repository));
        // The newest stash has index 0. The stash records the message it was given and the branch
        // it was made on.
        Assert.Equal((0, saved.StashCommit, "work", "main"), (stash.Index, stash.StashCommit, stash.Message, stash.Branch));

        // The stash is applied by its commit id, not by its stash@{n} position.
        GitStashApplyResult applied = await git.ApplyStashAsync(new GitStashApplyRequest(repository, saved.StashCommit));
        Assert.Equal(GitSequenceState.Completed, applied.State);
        Assert.Equal("two\n", File.ReadAllText(Path.Combine(repository, "a.txt")));
        Assert.True((await git.DropStashAsync(new GitStashDropRequest(repository, saved.StashCommit))).Dropped);
        // Dropping a stash that is already gone reports Dropped = false instead of throwing.
        Assert.False((await git.DropStashAsync(new GitStashDropRequest(repository, saved.StashCommit))).Dropped);

        // GitFileContent holds an open content stream, so it is disposed with await using.
        await using (GitFileContent committed = await git.ReadFileAtCommitAsync(new GitFileAtCommitRequest(repository, "HEAD", "a.txt", 1024)))
        {
            Assert.True(committed.Present);
            Assert.Equal("one\n", new StreamReader(committed.Content!).ReadToEnd());
        }

        // The limit is 2 bytes but "one\n" is 4 bytes, so reading the file fails with
        // GitReadException.
        await Assert.ThrowsAsync<GitReadException>(() => git.ReadFileAtCommitAsync(new GitFileAtCommitRequest(repository, "HEAD", "a.txt", 2)));
        // A path that does not exist in the commit gives Present = false, not an exception.
        Assert.False((await git.ReadFileAtCommitAsync(new GitFileAtCommitRequest(repository, "HEAD", "missing.txt", 1024))).Present);

        // "HEAD:a.txt" resolves to the id of the blob that the blob reader is then asked for.
        string blob = Git("rev-parse", "HEAD:a.txt").Trim();
        await using GitBlobReader blobs = await git.OpenBlobReaderAsync(repository);
        Assert.Equal("one\n", Encoding.UTF8.GetString(await blobs.ReadAsync(blob, 1024, CancellationToken.None)));
    }

    [Fact]
    public async Task CreatesListsAndRemovesAWorktree()
    {
        string worktree = Path.Combine(root, "feature");
        // The worktree checks out a new branch, feature, created from main.
        GitWorktreeSnapshot created = await git.CreateWorktreeAsync(new GitWorktreeRequest(repository, worktree, "main", "feature"));
        Assert.Equal("refs/heads/feature", created.BranchRef);
        Assert.Equal(Git("rev-parse", "main").Trim(), created.BaseCommit);
        Assert.True(File.Exists(Path.Combine(worktree, "a.txt")));

        IReadOnlyList<GitWorktreeEntry> listed = await git.ReadWorktreesAsync(repository);
        Assert.Contains(listed, entry => entry.Branch == "refs/heads/feature" && entry.Path == worktree);

        // A worktree with unsaved work is not removed without loss.
        File.WriteAllText(Path.Combine(worktree, "scratch.txt"), "x");
        // An untracked file makes the worktree unsafe to remove, and the check names that file.
        GitPreservationCheck check = await git.CheckPreservationAsync(worktree);
        Assert.False(check.CanRemoveWithoutLoss);
        Assert.Equal(["scratch.txt"], check.UntrackedFiles);
        // The scratch file is deleted first so that the removal below has nothing to lose.
        File.Delete(Path.Combine(worktree, "scratch.txt"));

        await git.RemoveWorktreeAsync(worktree);
        Assert.False(Directory.Exists(worktree));
        Assert.DoesNotContain(await git.ReadWorktreesAsync(repository), entry => entry.Path == worktree);
    }

    [Fact]
    public async Task ReadsARenameInADiffAndPagesHistory()
    {
        Git("mv", "a.txt", "b.txt");
        Git("commit", "-q", "-m", "rename");

        // With a pure move between the two commits, the diff reports one renamed file instead of a
        // deletion and an addition.
        await using GitDiffResult diff = await git.ReadDiffAsync(new GitDiffRequest(repository, new CommitToCommit("HEAD~1", "HEAD")));
        GitChangedFile renamed = Assert.Single(diff.Files);
        Assert.Equal(("b.txt", "a.txt", true), (renamed.Path, renamed.OriginalPath, renamed.IsRename));
        Assert.Contains("rename to b.txt", new StreamReader(diff.Patch).ReadToEnd());

        // With a page size of 1, the first page holds only "rename", and HasMore is true because
        // "first" is still to come.
        GitHistoryPage first = await git.ReadHistoryAsync(new GitHistoryRequest(repository, "HEAD", [], 1));
        Assert.Equal("rename", Assert.Single(first.Commits).Subject);
        Assert.True(first.HasMore);
        // Skipping 1 reaches the last commit, so HasMore is false.
        GitHistoryPage second = await git.ReadHistoryAsync(new GitHistoryRequest(repository, "HEAD", [], 1, Skip: 1));
        Assert.Equal(("first", false), (Assert.Single(second.Commits).Subject, second.HasMore));
        // A revision that does not exist raises GitOperationException.
        await Assert.ThrowsAsync<GitOperationException>(() => git.ReadHistoryAsync(new GitHistoryRequest(repository, "no-such-branch", [], 1)));
    }

    private string Git(params string[] arguments)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", arguments)
        {
            WorkingDirectory = repository,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Standard output is read to the end before WaitForExit, so the process never blocks on a
        // full output pipe. Standard error is read only to give the assert its message.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        return output;
    }
}
