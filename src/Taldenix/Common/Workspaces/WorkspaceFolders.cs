using Microsoft.Extensions.Logging;
using Taldenix.Common.Git;

namespace Taldenix.Common.Workspaces;

/// <summary>
/// A coordinated workspace folder: one linked worktree per repository at
/// <c>&lt;folder&gt;/&lt;repository name&gt;</c>, all on one shared branch. The caller has already
/// checked the folder against its file scope.
/// </summary>
public sealed class WorkspaceFolders(GitClient git, IGitPathPolicy paths, ILogger logger)
{
    public async Task<WorkspaceCreateResult> CreateAsync(WorkspaceCreateRequest request, WorkspaceActor actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        Directory.CreateDirectory(request.Folder);
        List<WorkspaceWorktree> created = [];
        List<WorkspaceSkippedRepository> skipped = [];
        foreach (var repository in request.Repositories)
        {
            var path = MemberPath(request.Folder, repository);
            try
            {
                var worktree = await git.CreateWorktreeAsync(
                    new GitWorktreeRequest(repository.SourceRepository, path, repository.BaseRef, request.BranchName),
                    cancellationToken).ConfigureAwait(false);
                created.Add(new WorkspaceWorktree(repository, path, worktree));
            }
            // Without SkipFailures the first failure ends the request; the worktrees made so far stay.
            catch (Exception error) when (request.SkipFailures && error is not OperationCanceledException)
            {
                skipped.Add(new WorkspaceSkippedRepository(repository, error.Message));
            }
        }
        logger.LogInformation("{Actor} ({Trigger}) created workspace {Folder}: {Created} worktrees, {Skipped} skipped",
            actor.Actor, actor.Trigger, request.Folder, created.Count, skipped.Count);
        return new WorkspaceCreateResult(request.Folder, created, skipped);
    }

    public async Task<WorkspaceInspection> InspectAsync(string folder, IReadOnlyList<WorkspaceRepository> repositories, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repositories);
        List<WorkspaceRepositoryStatus> statuses = [];
        HashSet<string> members = new(StringComparer.Ordinal);
        foreach (var repository in repositories)
        {
            var path = MemberPath(folder, repository);
            members.Add(paths.Resolve(path));
            if (!Directory.Exists(path))
            {
                statuses.Add(new WorkspaceRepositoryStatus(repository, path, WorkspaceRepositoryState.Missing, null));
                continue;
            }
            // Healthy only when the folder is itself the root of a worktree, not a folder inside another one.
            var snapshot = await git.InspectAsync(path, cancellationToken).ConfigureAwait(false);
            statuses.Add(snapshot is not null && snapshot.WorktreePath == paths.Resolve(path)
                ? new WorkspaceRepositoryStatus(repository, path, WorkspaceRepositoryState.Healthy, snapshot.BranchRef)
                : new WorkspaceRepositoryStatus(repository, path, WorkspaceRepositoryState.Broken, null));
        }
        var names = repositories.Select(repository => repository.Name).ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<string> strays = Directory.Exists(folder)
            ? [.. Directory.EnumerateFileSystemEntries(folder).Where(entry => !names.Contains(Path.GetFileName(entry))).Order(StringComparer.Ordinal)]
            : [];
        List<string> others = [];
        foreach (var source in repositories.Select(repository => repository.SourceRepository).Distinct(StringComparer.Ordinal))
        {
            if (!Directory.Exists(source)) continue;
            foreach (var entry in await git.ReadWorktreesAsync(source, cancellationToken).ConfigureAwait(false))
            {
                var resolved = paths.Resolve(entry.Path);
                if (!members.Contains(resolved) && IsWithin(resolved, paths.Resolve(folder))) others.Add(resolved);
            }
        }
        return new WorkspaceInspection(folder, statuses, strays, others);
    }

    /// <summary>
    /// Removes each linked worktree in the folder, then the folder once it is empty. Branches stay,
    /// so committed work stays reachable; none is reported deleted.
    /// </summary>
    public async Task<WorkspaceRemovalResult> RemoveAsync(string folder, WorkspaceActor actor, CancellationToken cancellationToken)
    {
        List<string> removed = [];
        if (Directory.Exists(folder))
        {
            foreach (var child in Directory.EnumerateDirectories(folder).Order(StringComparer.Ordinal).ToArray())
            {
                // A linked worktree has a .git file; anything else is left for the folder check below.
                if (!File.Exists(Path.Combine(child, ".git"))) continue;
                var result = await git.RemoveWorktreeAsync(child, cancellationToken).ConfigureAwait(false);
                if (result.Status != GitRemovalStatus.Removed)
                    throw new IOException(result.Diagnostic ?? child + " holds work that removal would lose.");
                removed.Add(child);
            }
            Directory.Delete(folder);
        }
        logger.LogInformation("{Actor} ({Trigger}) removed workspace {Folder}: {Removed} worktrees",
            actor.Actor, actor.Trigger, folder, removed.Count);
        return new WorkspaceRemovalResult(folder, removed, []);
    }

    /// <summary>
    /// Moves broken members and stray items aside into a sibling folder, then attaches each
    /// missing member to the shared branch again.
    /// </summary>
    public async Task<WorkspaceRepairResult> RepairAsync(WorkspaceRepairRequest request, WorkspaceActor actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var inspection = await InspectAsync(request.Folder, request.Repositories, cancellationToken).ConfigureAwait(false);
        var aside = request.Folder.TrimEnd(Path.DirectorySeparatorChar) + ".repaired-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        List<WorkspaceMovedItem> moved = [];
        var misplaced = inspection.Repositories.Where(status => status.State == WorkspaceRepositoryState.Broken)
            .Select(status => status.Path).Concat(inspection.Strays);
        foreach (var item in misplaced)
        {
            Directory.CreateDirectory(aside);
            var target = Path.Combine(aside, Path.GetFileName(item));
            if (Directory.Exists(item)) Directory.Move(item, target); else File.Move(item, target);
            moved.Add(new WorkspaceMovedItem(item, target));
        }
        List<WorkspaceRecreatedWorktree> recreated = [];
        foreach (var status in inspection.Repositories.Where(status => status.State != WorkspaceRepositoryState.Healthy))
        {
            var attached = await git.AttachWorktreeAsync(new GitWorktreeAttachRequest(
                status.Repository.SourceRepository, status.Path, request.BranchName, status.Repository.BaseRef),
                cancellationToken).ConfigureAwait(false);
            recreated.Add(new WorkspaceRecreatedWorktree(new WorkspaceWorktree(status.Repository, status.Path, attached.Worktree), attached.Source));
        }
        logger.LogInformation("{Actor} ({Trigger}) repaired workspace {Folder}: {Recreated} recreated, {Moved} moved aside",
            actor.Actor, actor.Trigger, request.Folder, recreated.Count, moved.Count);
        return new WorkspaceRepairResult(request.Folder, recreated, moved, moved.Count == 0 ? "" : aside, [], [], inspection.OtherWorktrees);
    }

    private static string MemberPath(string folder, WorkspaceRepository repository) =>
        repository.Name is { Length: > 0 } name && name == Path.GetFileName(name) && name is not ("." or "..")
            ? Path.Combine(folder, name)
            : throw new ArgumentException($"'{repository.Name}' is not a single folder name.", nameof(repository));

    private static bool IsWithin(string path, string root) =>
        path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
}
