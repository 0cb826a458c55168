/*
 * Answers read-only questions about a repository by running git through RunAsync and
 * git.RunReadAsync, then parsing the output. LocateAsync is the entry point. It asks rev-parse for
 * the top-level folder and the common directory, passes both through the path policy's Resolve,
 * and adds HEAD and the current branch. RequireAsync turns a missing worktree into an exception.
 * ReadAsync throws on any failed command, while the methods that call RunAsync directly treat
 * particular exit codes as answers. Output is decoded by GitPaths.Decode and split on NUL (-z), on
 * newlines, or on the 0x1E and 0x1F separators that the format strings write. Path arguments are
 * passed after --literal-pathspecs.
 */
using System.Globalization;
using System.Text;

namespace Taldenix.Common.Git;

/// <summary>
/// The read side of <see cref="GitClient"/>: every answer comes from one git command or a few, run
/// through the shared command runner with the read options, and nothing is cached.
/// </summary>
internal sealed partial class GitRepositoryReader(GitCommands git, IGitPathPolicy paths)
{
    /// <summary>
    /// The fields are commit id, parent ids, author name, strict ISO author date and subject, which
    /// LogAsync reads as record[0] to record[4].
    /// </summary>
    private const string LogFormat = "--format=%H%x1f%P%x1f%an%x1f%aI%x1f%s%x1e";

    /// <summary>The worktree that holds <paramref name="directory"/>, or null when it is in none.</summary>
    internal async Task<GitLayout?> LocateAsync(string directory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        // A folder that does not exist gives null without running git.
        if (!Directory.Exists(directory))
        {
            return null;
        }

        // --path-format=absolute makes both answers absolute: the first line is the top-level
        // folder, the second the common git directory.
        GitRunResult run = await RunAsync(directory, ["rev-parse", "--path-format=absolute", "--show-toplevel", "--git-common-dir"], cancellationToken).ConfigureAwait(false);
        if (run.Exit is not { ExitCode: 0, Diagnostic: null })
        {
            return null;
        }

        string[] lines = Lines(run.Output);
        // Unless both lines are present, the folder is treated as not being in a worktree.
        if (lines.Length < 2)
        {
            return null;
        }

        // The resolved worktree path is the folder every later command in the layout runs in.
        string worktree = paths.Resolve(lines[0]);
        // HEAD is null for an unborn branch, and the branch is null for a detached HEAD.
        return new GitLayout(worktree, paths.Resolve(lines[1]),
            await ResolveCommitAsync(worktree, "HEAD", cancellationToken).ConfigureAwait(false),
            await CurrentBranchAsync(worktree, cancellationToken).ConfigureAwait(false));
    }

    internal async Task<GitRepositoryLocation> LocateWorktreeAsync(string directory, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(directory, cancellationToken).ConfigureAwait(false);
        return new GitRepositoryLocation(layout.WorktreePath, await GitDirectoryAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false), layout.CommonDirectory);
    }

    /// <summary>The worktree's location, HEAD, branch and status, or null when the folder is in no worktree.</summary>
    internal async Task<GitRepositorySnapshot?> InspectAsync(string directory, CancellationToken cancellationToken)
    {
        GitLayout? layout = await LocateAsync(directory, cancellationToken).ConfigureAwait(false);
        if (layout is null)
        {
            return null;
        }

        // Porcelain v1 with -z writes each entry as "XY path". A rename or copy is followed by its
        // original path in a separate field.
        byte[] status = await ReadAsync(layout.WorktreePath, ["status", "--porcelain=v1", "-z", "--untracked-files=all"], cancellationToken).ConfigureAwait(false);
        List<GitStatusEntry> entries = [];
        string[] fields = Fields(status);
        for (int index = 0; index < fields.Length; index++)
        {
            string field = fields[index];
            // X is the index status, Y the worktree status, and the path starts after the space at
            // position 2.
            char x = field[0], y = field[1];
            string path = field[3..];
            if (x == '?')
            {
                entries.Add(new GitStatusEntry(path, null, null, IsUntracked: true));
                continue;
            }

            if (x == '!')
            {
                entries.Add(new GitStatusEntry(path, null, null, IsIgnored: true));
                continue;
            }

            // A rename or copy is followed by its original path in the next field.
            string? original = x is 'R' or 'C' ? fields[++index] : null;
            // A space means nothing changed on that side: " M a.txt" gives a null index status and
            // "M" for the worktree.
            entries.Add(new GitStatusEntry(path, x == ' ' ? null : x.ToString(), y == ' ' ? null : y.ToString(), original));
        }

        // A missing HEAD or branch is reported as "" in the snapshot.
        return new GitRepositorySnapshot(layout.CommonDirectory, layout.WorktreePath, layout.HeadCommit ?? "", layout.BranchRef ?? "",
            entries, await GitDirectoryAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false))
        {
            ObjectFormat = await ObjectFormatAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false),
        };
    }

    internal async Task<IReadOnlyList<GitWorktreeEntry>> ReadWorktreesAsync(string directory, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(directory, cancellationToken).ConfigureAwait(false);
        return GitWorktreeList.Parse(await ReadAsync(layout.WorktreePath, ["worktree", "list", "--porcelain"], cancellationToken).ConfigureAwait(false));
    }

    internal async Task<IReadOnlyList<GitBranchEntry>> ReadLocalBranchesAsync(string directory, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(directory, cancellationToken).ConfigureAwait(false);
        // Each record is a full ref name followed by the commit id it points to.
        return [.. Records(await ReadAsync(layout.WorktreePath, ["for-each-ref", "--format=%(refname)%1f%(objectname)%1e", "refs/heads"], cancellationToken).ConfigureAwait(false))
            .Select(record => new GitBranchEntry(record[0], record[1]))];
    }

    /// <summary>Local and remote branches; a remote's symbolic HEAD is left out.</summary>
    internal async Task<IReadOnlyList<GitBranchReference>> ReadBranchesAsync(string repository, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(repository, cancellationToken).ConfigureAwait(false);
        return [.. Records(await ReadAsync(layout.WorktreePath,
                ["for-each-ref", "--format=%(refname)%1f%(objectname)%1f%(upstream)%1f%(worktreepath)%1f%(symref)%1e", "refs/heads", "refs/remotes"],
                cancellationToken).ConfigureAwait(false))
            .Where(record => record[4].Length == 0)
            .Select(record => new GitBranchReference(record[0], record[1], Empty(record[2]), Empty(record[3])))];
    }

    /// <summary>The staged blob at the path; a path with no index entry is not present.</summary>
    internal async Task<GitIndexFileContent> ReadFileAtIndexAsync(GitIndexFileRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        GitLayout layout = await RequireAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        RequireRelative(request.Path);
        // Each entry reads "<mode> <object> <stage>\t<path>". Exact path equality drops files that
        // matched only as being under a folder of that name.
        string[] entries = Fields(await ReadAsync(layout.WorktreePath, ["--literal-pathspecs", "ls-files", "--stage", "-z", "--", request.Path], cancellationToken).ConfigureAwait(false));
        // "<mode> <object> <stage>\t<path>"; a conflicted path has several stages, and stage 0 or 2 (ours) is read.
        string? entry = entries.FirstOrDefault(item => item.Split('\t')[1] == request.Path && item.Split(' ')[2].StartsWith('0'))
            ?? entries.FirstOrDefault(item => item.Split('\t')[1] == request.Path && item.Split(' ')[2].StartsWith('2'));
        if (entry is null)
        {
            // A path with no entry at stage 0 or 2 comes back as not present, with an empty mode
            // and an empty stream.
            return new GitIndexFileContent(false, "", Stream.Null);
        }

        string[] parts = entry.Split('\t')[0].Split(' ');
        // parts[0] is the mode and parts[1] the object id; the size limit is enforced before the
        // blob is read.
        return new GitIndexFileContent(true, parts[0], await ReadBlobAsync(layout.WorktreePath, parts[1], request.MaximumBytes, cancellationToken).ConfigureAwait(false));
    }

    internal async Task<GitFileHistoryPage> ReadFileHistoryAsync(GitFileHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireRelative(request.Path);
        (string resolved, List<GitCommitSummary> commits, bool more) = await LogAsync(request.Repository, request.Revision, [request.Path], request.Limit, request.Skip, cancellationToken).ConfigureAwait(false);
        // Every commit is paired with the requested path as given.
        return new GitFileHistoryPage(resolved, [.. commits.Select(commit => new GitFileVersion(commit, request.Path))], more);
    }

    internal async Task<GitHistoryPage> ReadHistoryAsync(GitHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        (string resolved, List<GitCommitSummary> commits, bool more) = await LogAsync(request.Repository, request.Revision, request.Paths, request.Limit, request.Skip, cancellationToken).ConfigureAwait(false);
        return new GitHistoryPage(resolved, commits, more);
    }

    /// <summary>The blob at the path in the commit; a path the commit lacks is not present.</summary>
    internal async Task<GitFileContent> ReadFileAtCommitAsync(GitFileAtCommitRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        GitLayout layout = await RequireAsync(request.RepositoryPath, cancellationToken).ConfigureAwait(false);
        RequireRelative(request.Path);
        string commit = await RequireCommitAsync(layout.WorktreePath, request.Reference, cancellationToken).ConfigureAwait(false);
        // Without -r, the listing holds only the named entry, and exact equality picks it out.
        string? entry = Fields(await ReadAsync(layout.WorktreePath, ["--literal-pathspecs", "ls-tree", "-z", commit, "--", request.Path], cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(item => item.Split('\t')[1] == request.Path);
        if (entry is null)
        {
            return new GitFileContent(commit, false, null, null);
        }

        // "<mode> <type> <object>\t<path>"
        string[] parts = entry.Split('\t')[0].Split(' ');
        // A tree or a submodule at the path is refused as NotBlob.
        if (parts[1] != "blob")
        {
            throw new GitReadException(GitReadFailure.NotBlob, $"{request.Path} is not a file in {commit}.");
        }

        return new GitFileContent(commit, true, parts[0], await ReadBlobAsync(layout.WorktreePath, parts[2], request.MaximumBytes, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Every file below the folder in the commit, with its size.</summary>
    internal async Task<IReadOnlyList<GitTreeEntry>> ReadTreeAsync(GitTreeRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        GitLayout layout = await RequireAsync(request.RepositoryPath, cancellationToken).ConfigureAwait(false);
        string commit = await RequireCommitAsync(layout.WorktreePath, request.CommitId, cancellationToken).ConfigureAwait(false);
        // A folder of "" or "/" lists the whole commit. "/src/" is trimmed to "src" and passed as
        // "src/", which limits the listing to files below it.
        string[] arguments = request.Folder.Trim('/').Length == 0
            ? ["ls-tree", "-r", "-l", "-z", commit]
            : ["--literal-pathspecs", "ls-tree", "-r", "-l", "-z", commit, "--", request.Folder.Trim('/') + "/"];
        List<GitTreeEntry> entries = [];
        foreach (string item in Fields(await ReadAsync(layout.WorktreePath, arguments, cancellationToken).ConfigureAwait(false)))
        {
            // "<mode> <type> <object> <size>\t<path>", the size padded with spaces and "-" for a submodule.
            int tab = item.IndexOf('\t');
            // RemoveEmptyEntries drops the spaces that pad the size column, so parts always holds
            // mode, type, object and size.
            string[] parts = item[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only these three modes are singled out; every other mode, such as 100644, is read as
            // a regular file.
            GitEntryKind kind = parts[0] switch
            {
                "100755" => GitEntryKind.ExecutableFile,
                "120000" => GitEntryKind.SymbolicLink,
                "160000" => GitEntryKind.GitLink,
                _ => GitEntryKind.RegularFile,
            };
            entries.Add(new GitTreeEntry(item[(tab + 1)..], kind, parts[0], parts[2],
                long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out long length) ? length : null));
        }

        return entries;
    }

    /// <summary>Each remote with its fetch and push destinations, made safe to show.</summary>
    internal async Task<IReadOnlyList<GitRemoteInfo>> ReadRemoteEndpointsAsync(string directory, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(directory, cancellationToken).ConfigureAwait(false);
        GitRunResult run = await RunAsync(layout.WorktreePath, ["config", "-z", "--get-regexp", "^remote\\..*\\.(url|pushurl)$"], cancellationToken).ConfigureAwait(false);
        // Exit 1 with no output means no url or pushurl key matched, so there are no remotes;
        // every other result goes through Check.
        if (run.Exit is { ExitCode: 1, Diagnostic: null } && run.Output.Length == 0)
        {
            return [];
        }

        GitOperationChecks.Check(run, "read the remote configuration");
        List<GitRemoteInfo> remotes = [];
        foreach (GitRemoteConfiguration remote in GitRemoteEndpoints.ParseConfiguration(run.Output)
            .GroupBy(remote => remote.Name, StringComparer.Ordinal).Select(group => group.First()))
        {
            remotes.Add(new GitRemoteInfo(remote.Name,
                await EndpointsAsync(layout.WorktreePath, remote, push: false, cancellationToken).ConfigureAwait(false),
                await EndpointsAsync(layout.WorktreePath, remote, push: true, cancellationToken).ConfigureAwait(false)));
        }

        return remotes;
    }

    internal async Task<GitCommitResolution> ResolveExactCommitAsync(string directory, string reference, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(directory, cancellationToken).ConfigureAwait(false);
        // The object format is reported even when the reference resolves to nothing.
        GitObjectFormat format = await ObjectFormatAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false);
        string? commit = await ResolveCommitAsync(layout.WorktreePath, reference, cancellationToken).ConfigureAwait(false);
        return commit is null
            ? new GitCommitResolution(GitCommitResolutionStatus.UnresolvedReference, format, null)
            : new GitCommitResolution(GitCommitResolutionStatus.Resolved, format, commit);
    }

    internal async Task<string> ReadCommitMessageAsync(string directory, string commit, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(directory, cancellationToken).ConfigureAwait(false);
        string resolved = await RequireCommitAsync(layout.WorktreePath, commit, cancellationToken).ConfigureAwait(false);
        // %B is the raw message; only the trailing newlines are trimmed off.
        return GitPaths.Decode(await ReadAsync(layout.WorktreePath, ["show", "-s", "--format=%B", resolved], cancellationToken).ConfigureAwait(false)).TrimEnd('\n');
    }

    /// <summary>The changed files and the patch between two commits, or between the index and the worktree.</summary>
    internal async Task<GitDiffResult> ReadDiffAsync(GitDiffRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        GitLayout layout = await RequireAsync(request.RepositoryPath, cancellationToken).ConfigureAwait(false);
        GitComparison resolved;
        string[] range;
        // Both refs are resolved to commit ids once, so the file list and the patch compare the
        // same commits.
        switch (request.Comparison)
        {
            case CommitToCommit commits:
                string from = await RequireCommitAsync(layout.WorktreePath, commits.FromRef, cancellationToken).ConfigureAwait(false);
                string to = await RequireCommitAsync(layout.WorktreePath, commits.ToRef, cancellationToken).ConfigureAwait(false);
                resolved = new CommitToCommit(from, to);
                range = [from, to];
                break;
            case IndexToWorktree:
                resolved = request.Comparison;
                // With no revisions given, git diff compares the worktree with the index.
                range = [];
                break;
            default:
                throw new ArgumentException("The comparison is not supported.", nameof(request));
        }

        // Paths follow "--" only when some are given; otherwise the diff covers the whole tree.
        string[] limit = request.Paths is { Count: > 0 } selected ? ["--", .. selected] : [];
        string[] numbers = Fields(await ReadAsync(layout.WorktreePath, ["--literal-pathspecs", "diff", "--no-ext-diff", "-M", "--numstat", "-z", .. range, .. limit], cancellationToken).ConfigureAwait(false));
        List<GitChangedFile> files = [];
        for (int index = 0; index < numbers.Length; index++)
        {
            // "<added>\t<deleted>\t<path>", or "<added>\t<deleted>\t" followed by the old and new paths of a rename.
            string[] parts = numbers[index].Split('\t');
            bool binary = parts[0] == "-";
            // Fields "1\t2\ta.txt", "0\t0\t", "old.txt", "new.txt" give a.txt, then a rename from
            // old.txt to new.txt. A "-" count marks a binary file.
            if (parts[2].Length == 0)
            {
                string original = numbers[++index];
                // Git writes the old path before the new one, so the original is consumed first.
                files.Add(new GitChangedFile(numbers[++index], original, binary, true));
            }
            else
            {
                files.Add(new GitChangedFile(parts[2], null, binary, false));
            }
        }

        // The patch comes from a second run with the same -M, range and paths, so its renames
        // agree with the file list. The whole patch is held in memory.
        byte[] patch = await ReadAsync(layout.WorktreePath, ["--literal-pathspecs", "diff", "--no-ext-diff", "--no-color", "-M", .. range, .. limit], cancellationToken).ConfigureAwait(false);
        return new GitDiffResult(resolved, files, new MemoryStream(patch, writable: false));
    }

    /// <summary>
    /// What removing or resetting the worktree would lose: changes to tracked files, untracked and
    /// ignored files, and commits that only a detached HEAD reaches.
    /// </summary>
    internal async Task<GitPreservationCheck> CheckPreservationAsync(string worktreePath, CancellationToken cancellationToken)
    {
        // A folder that is no readable worktree cannot be shown safe: the check reports that
        // instead of failing, so a removal can say why it kept the folder.
        GitLayout? located = await LocateAsync(worktreePath, cancellationToken).ConfigureAwait(false);
        if (located is null)
        {
            // The final two flags are false, so a folder that cannot be read is never reported as
            // safe to reset or remove.
            return new GitPreservationCheck(null, null, [], [], [], [], ["The folder could not be read as a git worktree."], false, false);
        }

        GitLayout layout = located;
        string worktree = layout.WorktreePath;
        // Only entries shaped "XY path" are kept, and the path after the status letters is taken.
        string[] tracked = [.. Fields(await ReadAsync(worktree, ["status", "--porcelain=v1", "-z", "--untracked-files=no"], cancellationToken).ConfigureAwait(false))
            .Where(field => field.Length > 3 && field[2] == ' ').Select(field => field[3..])];
        string[] untracked = Fields(await ReadAsync(worktree, ["ls-files", "--others", "--exclude-standard", "-z"], cancellationToken).ConfigureAwait(false));
        // With --directory, a wholly ignored folder is listed once instead of file by file.
        string[] ignored = Fields(await ReadAsync(worktree, ["ls-files", "--others", "--ignored", "--exclude-standard", "--directory", "-z"], cancellationToken).ConfigureAwait(false));
        // Unreachable commits are only looked for on a detached HEAD that has a commit. rev-list
        // lists the commits HEAD reaches that no branch, remote-tracking branch or tag reaches.
        string[] unpreserved = layout.HeadCommit is not null && layout.BranchRef is null
            ? Lines(await ReadAsync(worktree, ["rev-list", "HEAD", "--not", "--branches", "--remotes", "--tags"], cancellationToken).ConfigureAwait(false))
            : [];
        List<string> blockers = [];
        if (tracked.Length > 0) blockers.Add("Tracked changes are not preserved.");
        if (untracked.Length > 0) blockers.Add("Untracked files are not preserved.");
        if (ignored.Length > 0) blockers.Add(GitPreservationCheck.IgnoredFilesBlocker);
        if (unpreserved.Length > 0) blockers.Add("Commits reachable only from the detached HEAD are not preserved.");
        // The first flag needs no blockers at all. The second ignores ignored files: a worktree
        // holding only ignored files gives false then true.
        return new GitPreservationCheck(layout.HeadCommit, layout.BranchRef, tracked, untracked, ignored, unpreserved, blockers,
            blockers.Count == 0, tracked.Length == 0 && untracked.Length == 0 && unpreserved.Length == 0);
    }

    /// <summary>HEAD, the branch and its upstream, every change and any operation in progress.</summary>
    internal async Task<GitStatusSnapshot> ReadStatusAsync(string repository, CancellationToken cancellationToken)
    {
        GitWorkingState state = await ReadWorkingStateAsync(repository, cancellationToken).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("The repository is unavailable.");
        GitUpstream? upstream = null;
        if (state.UpstreamName is { } name)
        {
            string? oid = await ResolveCommitAsync(state.Worktree, name, cancellationToken).ConfigureAwait(false);
            // An upstream that no longer resolves keeps its name with an oid of "".
            upstream = new GitUpstream(name, oid ?? "", state.Ahead, state.Behind);
        }

        return new GitStatusSnapshot(state.CommonDirectory, state.Worktree, state.Head, state.BranchRef ?? "", upstream!,
            state.Changes, new GitOperationState(state.OperationKind!, state.ConflictedPaths), state.ObservedAt);
    }

    /// <summary>The working state from <c>git status --porcelain=v2</c> and the operation files, or null outside a worktree.</summary>
    internal async Task<GitWorkingState?> ReadWorkingStateAsync(string worktree, CancellationToken cancellationToken)
    {
        GitLayout? layout = await LocateAsync(worktree, cancellationToken).ConfigureAwait(false);
        if (layout is null)
        {
            return null;
        }

        // --branch adds "# branch.*" header lines before the change entries.
        string[] fields = Fields(await ReadAsync(layout.WorktreePath, ["status", "--porcelain=v2", "--branch", "-z", "--untracked-files=all"], cancellationToken).ConfigureAwait(false));
        string head = "";
        string? branch = null, upstream = null;
        int? ahead = null, behind = null;
        List<GitChange> changes = [];
        List<string> conflicted = [];
        for (int index = 0; index < fields.Length; index++)
        {
            string field = fields[index];
            if (field.StartsWith("# branch.oid ", StringComparison.Ordinal))
                head = field["# branch.oid ".Length..] is var oid && oid != "(initial)" ? oid : "";
            else if (field.StartsWith("# branch.head ", StringComparison.Ordinal))
                branch = field["# branch.head ".Length..] is var name && name != "(detached)" ? "refs/heads/" + name : null;
            else if (field.StartsWith("# branch.upstream ", StringComparison.Ordinal))
                upstream = field["# branch.upstream ".Length..];
            else if (field.StartsWith("# branch.ab ", StringComparison.Ordinal))
            {
                string[] counts = field["# branch.ab ".Length..].Split(' ');
                // "# branch.ab +3 -1" gives ahead 3 and behind 1. Both stay null when no upstream
                // is set.
                ahead = int.Parse(counts[0].TrimStart('+'), CultureInfo.InvariantCulture);
                behind = int.Parse(counts[1].TrimStart('-'), CultureInfo.InvariantCulture);
            }
            else if (field.StartsWith("1 ", StringComparison.Ordinal))
            {
                // "1 XY sub mH mI mW hH hI path"
                string[] parts = field.Split(' ', 9);
                // The split limit keeps spaces inside the path within the last part. parts[1]
                // holds the two status letters, index first.
                changes.Add(new GitChange(parts[8], parts[8], parts[1][0], parts[1][1]));
            }
            else if (field.StartsWith("2 ", StringComparison.Ordinal))
            {
                // "2 XY sub mH mI mW hH hI Xscore path", followed by the original path.
                string[] parts = field.Split(' ', 10);
                // The original path is the next NUL field, and ++index consumes it so it is not
                // read as an entry of its own.
                changes.Add(new GitChange(parts[9], fields[++index], parts[1][0], parts[1][1]));
            }
            else if (field.StartsWith("u ", StringComparison.Ordinal))
            {
                // "u XY sub m1 m2 m3 mW h1 h2 h3 path"
                string[] parts = field.Split(' ', 11);
                changes.Add(new GitChange(parts[10], parts[10], parts[1][0], parts[1][1]));
                // An unmerged path is listed both as a change and as conflicted.
                conflicted.Add(parts[10]);
            }
            else if (field.StartsWith("? ", StringComparison.Ordinal))
            {
                changes.Add(new GitChange(field[2..], field[2..], '?', '?'));
            }
        }

        // The per-worktree git directory is where the files of an operation in progress live.
        string gitDirectory = await GitDirectoryAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false);
        GitOperationPaths operation = new(
            Path.Combine(gitDirectory, "rebase-merge"),
            Path.Combine(gitDirectory, "rebase-apply"),
            Path.Combine(gitDirectory, "MERGE_HEAD"),
            Path.Combine(gitDirectory, "CHERRY_PICK_HEAD"),
            Path.Combine(gitDirectory, "REVERT_HEAD"),
            Path.Combine(gitDirectory, "sequencer"));
        // The first match wins, in the order rebase, merge, cherry-pick, revert; when none of
        // these files exist, the kind is null.
        string? kind = Directory.Exists(operation.RebaseMerge) || Directory.Exists(operation.RebaseApply) ? "rebase"
            : File.Exists(operation.MergeHead) ? "merge"
            : File.Exists(operation.CherryPickHead) ? "cherry-pick"
            : File.Exists(operation.RevertHead) ? "revert"
            : null;
        return new GitWorkingState(layout.CommonDirectory, layout.WorktreePath,
            await ObjectFormatAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false),
            head, branch, upstream, ahead, behind, changes, conflicted, kind, operation, DateTimeOffset.UtcNow);
    }

    /// <summary>Merge bases, how far each side is ahead of the other and whether either contains the other.</summary>
    internal async Task<GitAncestryResult> ReadAncestryAsync(GitAncestryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        GitLayout layout = await RequireAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        string left = await RequireCommitAsync(layout.WorktreePath, request.Left, cancellationToken).ConfigureAwait(false);
        string right = await RequireCommitAsync(layout.WorktreePath, request.Right, cancellationToken).ConfigureAwait(false);
        // --all lists every merge base, so a criss-cross history can give more than one.
        GitRunResult bases = await RunAsync(layout.WorktreePath, ["merge-base", "--all", left, right], cancellationToken).ConfigureAwait(false);
        // merge-base answers unrelated histories with exit 1 and no output.
        if (bases.Exit is not { ExitCode: 1, Diagnostic: null })
        {
            GitOperationChecks.Check(bases, "read the merge bases");
        }

        // "A...B" with --left-right --count prints the commits only on the left side and only on
        // the right, so "2\t0" means left is ahead by 2.
        string[] counts = GitPaths.Decode(await ReadAsync(layout.WorktreePath, ["rev-list", "--left-right", "--count", $"{left}...{right}"], cancellationToken).ConfigureAwait(false))
            .Trim().Split('\t');
        int leftAhead = int.Parse(counts[0], CultureInfo.InvariantCulture);
        int rightAhead = int.Parse(counts[1], CultureInfo.InvariantCulture);
        // rightAhead == 0 means every commit of right is already reached from left, and the
        // reverse holds for leftAhead == 0.
        return new GitAncestryResult(left, right, Lines(bases.Output), leftAhead, rightAhead, rightAhead == 0, leftAhead == 0);
    }

    internal async Task<IReadOnlyList<string>> ReadRemotesAsync(string repository, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(repository, cancellationToken).ConfigureAwait(false);
        return Lines(await ReadAsync(layout.WorktreePath, ["remote"], cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Whether any ref of the repository names a commit.</summary>
    internal async Task<bool> HasCommitsAsync(string repositoryPath, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(repositoryPath, cancellationToken).ConfigureAwait(false);
        // A HEAD commit answers at once. Otherwise, -n 1 stops after the first commit reachable
        // from any ref.
        return layout.HeadCommit is not null
            || (await ReadAsync(layout.WorktreePath, ["rev-list", "-n", "1", "--all"], cancellationToken).ConfigureAwait(false)).Length > 0;
    }

    internal async Task<GitBlobReader> OpenBlobReaderAsync(string directory, CancellationToken cancellationToken)
    {
        GitLayout layout = await RequireAsync(directory, cancellationToken).ConfigureAwait(false);
        // The reader starts in the worktree with the repository's object format, so it expects
        // object ids of the right length.
        return await GitBlobReader.StartAsync(git, layout.WorktreePath,
            await ObjectFormatAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The output of a read-only git command that must succeed.</summary>
    internal async Task<byte[]> ReadAsync(string directory, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        GitRunResult run = await RunAsync(directory, arguments, cancellationToken).ConfigureAwait(false);
        // The error label names the first argument that is not an option, for example "read
        // ls-tree" for a --literal-pathspecs ls-tree call.
        GitOperationChecks.Check(run, "read " + arguments.FirstOrDefault(argument => !argument.StartsWith('-')));
        return run.Output;
    }

    /// <summary>The commit a revision names, or null when it names none.</summary>
    internal async Task<string?> ResolveCommitAsync(string directory, string revision, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(revision);
        // ^{commit} peels a tag to its commit and rejects trees and blobs. --end-of-options keeps
        // a revision starting with '-' from being read as an option.
        GitRunResult run = await RunAsync(directory, ["rev-parse", "--verify", "--quiet", "--end-of-options", revision + "^{commit}"], cancellationToken).ConfigureAwait(false);
        // Success must produce exactly one line of output; anything else is treated as no commit.
        return run.Exit is { ExitCode: 0, Diagnostic: null } && Lines(run.Output) is [var commit] ? commit : null;
    }

    /// <summary>The commits the revisions name, in order; a revision that names none fails the call.</summary>
    internal async Task<IReadOnlyList<string>> ResolveCommitsAsync(string directory, IEnumerable<string> revisions, CancellationToken cancellationToken)
    {
        List<string> commits = [];
        // The revisions are resolved in order, and the first one that names no commit throws, so
        // no partial list is returned.
        foreach (string revision in revisions)
            commits.Add(await RequireCommitAsync(directory, revision, cancellationToken).ConfigureAwait(false));
        return commits;
    }

    /// <summary>The push destination of a remote; fails when the remote has none.</summary>
    internal async Task<string> ReadPushUrlAsync(string worktree, string remoteName, CancellationToken cancellationToken) =>
        GitPaths.Decode(await ReadAsync(worktree, ["remote", "get-url", "--push", "--", remoteName], cancellationToken).ConfigureAwait(false)).Trim();

    /// <summary>The named refs as the remote has them now; a failed or timed-out read is reported, not thrown.</summary>
    internal async Task<GitRemoteRefsResult> ReadRemoteRefsAsync(GitRemoteRefsRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        GitLayout layout = await RequireAsync(request.Repository, cancellationToken).ConfigureAwait(false);
        // This read runs with the caller's timeout. --refs leaves out peeled tag entries and HEAD.
        GitRunResult run = await git.RunReadAsync(layout.WorktreePath, ["ls-remote", "--refs", "--", request.Remote, .. request.Refs], timeout, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (run.TimedOut || run.Exit is not { ExitCode: 0, Diagnostic: null })
        {
            return new GitRemoteRefsResult(DateTimeOffset.UtcNow, [], GitRemoteReadOutcome.Failed,
                run.TimedOut ? "The remote did not answer in time." : GitOperationChecks.Reason(run.Errors) ?? run.Exit.Diagnostic);
        }

        return new GitRemoteRefsResult(DateTimeOffset.UtcNow,
            [.. Lines(run.Output).Select(line => line.Split('\t')).Select(parts => new GitRemoteRef(parts[1], parts[0]))],
            GitRemoteReadOutcome.Confirmed);
    }

    /// <summary>The worktree-relative paths that the path policy lets git read, in their order.</summary>
    internal async Task<IReadOnlyList<string>> PermittedAsync(string worktree, IEnumerable<string> relativePaths, CancellationToken cancellationToken)
    {
        List<string> permitted = [];
        foreach (string path in relativePaths)
        {
            // Paths that are not relative to the worktree are dropped silently instead of
            // throwing, and the kept paths stay in their given order.
            if (GitPaths.IsRelativePath(path) && await PermitsAsync(paths, GitPaths.Combine(worktree, path), cancellationToken).ConfigureAwait(false))
                permitted.Add(path);
        }

        return permitted;
    }

    private async Task<GitLayout> RequireAsync(string directory, CancellationToken cancellationToken) =>
        await LocateAsync(directory, cancellationToken).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("The folder is not in a git worktree.");

    private async Task<string> RequireCommitAsync(string directory, string revision, CancellationToken cancellationToken) =>
        await ResolveCommitAsync(directory, revision, cancellationToken).ConfigureAwait(false)
            ?? throw new GitOperationException(GitFailure.RevisionNotFound, $"{revision} names no commit.");

    private async Task<string?> CurrentBranchAsync(string worktree, CancellationToken cancellationToken)
    {
        GitRunResult run = await RunAsync(worktree, ["symbolic-ref", "--quiet", "HEAD"], cancellationToken).ConfigureAwait(false);
        // symbolic-ref --quiet fails without output on a detached HEAD, which gives null.
        // Otherwise the full ref, such as "refs/heads/main", is returned.
        return run.Exit is { ExitCode: 0, Diagnostic: null } ? Lines(run.Output).FirstOrDefault() : null;
    }

    private async Task<string> GitDirectoryAsync(string worktree, CancellationToken cancellationToken) =>
        paths.Resolve(Lines(await ReadAsync(worktree, ["rev-parse", "--absolute-git-dir"], cancellationToken).ConfigureAwait(false))[0]);

    private async Task<GitObjectFormat> ObjectFormatAsync(string worktree, CancellationToken cancellationToken) =>
        Lines(await ReadAsync(worktree, ["rev-parse", "--show-object-format"], cancellationToken).ConfigureAwait(false)) is ["sha256"]
            ? GitObjectFormat.Sha256
            : GitObjectFormat.Sha1;

    /// <summary>The blob's bytes, refused past the limit before they are read.</summary>
    private async Task<Stream> ReadBlobAsync(string worktree, string objectId, long maximumBytes, CancellationToken cancellationToken)
    {
        // The size is asked for first: a 2048-byte blob with a limit of 1024 throws before its
        // content is read, while one of exactly 1024 bytes passes.
        long size = long.Parse(GitPaths.Decode(await ReadAsync(worktree, ["cat-file", "-s", objectId], cancellationToken).ConfigureAwait(false)).Trim(), CultureInfo.InvariantCulture);
        if (size > maximumBytes)
        {
            throw new GitReadException(GitReadFailure.LimitExceeded, $"The file is {size} bytes, more than the {maximumBytes} allowed.");
        }

        // The whole blob is held in memory, in a read-only stream.
        return new MemoryStream(await ReadAsync(worktree, ["cat-file", "blob", objectId], cancellationToken).ConfigureAwait(false), writable: false);
    }

    private async Task<(string Resolved, List<GitCommitSummary> Commits, bool More)> LogAsync(
        string repository, string revision, IReadOnlyList<string> limitPaths, int limit, int skip, CancellationToken cancellationToken)
    {
        // A page needs at least one commit, and the skip cannot be negative.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        ArgumentOutOfRangeException.ThrowIfNegative(skip);
        GitLayout layout = await RequireAsync(repository, cancellationToken).ConfigureAwait(false);
        string resolved = await RequireCommitAsync(layout.WorktreePath, revision, cancellationToken).ConfigureAwait(false);
        // One commit more than the page is read, only to tell whether another page follows.
        List<GitCommitSummary> commits = [.. Records(await ReadAsync(layout.WorktreePath,
                ["--literal-pathspecs", "log", LogFormat, $"--skip={skip}", $"--max-count={limit + 1}", resolved, "--", .. limitPaths],
                cancellationToken).ConfigureAwait(false))
            .Select(record => new GitCommitSummary(record[0], record[1].Split(' ', StringSplitOptions.RemoveEmptyEntries), record[2],
                DateTimeOffset.Parse(record[3], CultureInfo.InvariantCulture), record[4]))];
        bool more = commits.Count > limit;
        // With a limit of 20, reading 21 commits sets more and returns the first 20; 20 or fewer
        // means this is the last page.
        return (resolved, more ? commits[..limit] : commits, more);
    }

    private async Task<IReadOnlyList<GitRemoteEndpoint>> EndpointsAsync(string worktree, GitRemoteConfiguration remote, bool push, CancellationToken cancellationToken)
    {
        if (remote.LineBreak)
        {
            // A remote whose configuration holds a line break is reported as unrecognized, and no
            // git command is run for it.
            return [GitRemoteEndpoints.Unrecognized];
        }

        // --all lists every configured URL rather than only the first one.
        byte[] output = await ReadAsync(worktree, push ? ["remote", "get-url", "--push", "--all", "--", remote.Name] : ["remote", "get-url", "--all", "--", remote.Name], cancellationToken).ConfigureAwait(false);
        return await GitRemoteEndpoints.ParseDestinationsAsync(output, worktree, paths, cancellationToken).ConfigureAwait(false);
    }

    private Task<GitRunResult> RunAsync(string directory, IReadOnlyList<string> arguments, CancellationToken cancellationToken) =>
        git.RunReadAsync(directory, arguments, cancellationToken: cancellationToken);

    private static void RequireRelative(string path)
    {
        if (!GitPaths.IsRelativePath(path))
        {
            throw new ArgumentException("The path must be relative to the worktree.", nameof(path));
        }
    }

    private static string? Empty(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// Empty lines are dropped, so output ending in a newline gives no trailing empty entry.
    /// </summary>
    private static string[] Lines(byte[] output) =>
        GitPaths.Decode(output).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    private static string[] Fields(byte[] output) =>
        GitPaths.Decode(output).Split('\0', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Records separated by 0x1E with fields separated by 0x1F, as the format strings above write them.</summary>
    private static IEnumerable<string[]> Records(byte[] output) =>
        GitPaths.Decode(output).Split('\x1e').Select(record => record.Trim('\n')).Where(record => record.Length > 0)
            .Select(record => record.Split('\x1f'));
}
