/*
 * Keeps an in-memory picture of the Git repositories, worktrees and checked-out views found under
 * each registered source, and turns file-system events into queued work items and stored writes.
 * RepositoryAsync reads a repository's inventory, records its identity and worktrees, watches its
 * common directory and queues a view refresh per worktree. ViewAsync reads a checkout, diffs it
 * against the cached view and either queues per-file work or runs a full listing, and
 * WorktreeFileAsync finally writes or removes one file. Route, InView and ReconcileWork let event
 * handlers map a changed path back onto that cached state. All cached state is guarded by one lock
 * that is never held across an await; async steps work on snapshots taken under it.
 */
using System.ComponentModel;
using Taldenix.Common.Git;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Sources;

internal sealed class GitReconciler
{
    /// <summary>
    /// Problem text recorded for a checkout when committed blobs could not be read while its tree
    /// was refreshed.
    /// </summary>
    private const string CommittedUnavailable = "Some committed Git content is unavailable locally.";
    private readonly ISourceFileSystem files;
    private readonly ServiceOwnedPaths owned;
    private readonly GitSourceReader reader;
    private readonly SourceWrites writes;
    private readonly SourceWork work;
    private readonly SourceProblems problems;
    /// <summary>
    /// Callback that registers extra watch targets for a source; it is awaited only after the
    /// matching state has been recorded, so Route can already classify events from the new target.
    /// </summary>
    private readonly Func<Guid, IReadOnlyList<WatchTarget>, CancellationToken, Task> watch;
    /// <summary>
    /// Guards the sources map and every dictionary inside each SourceGit; methods copy what they
    /// need under it and release it before any await.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, SourceGit> sources = new();

    public GitReconciler(ISourceFileSystem files, ServiceOwnedPaths owned, GitSourceReader reader, SourceWrites writes,
        SourceWork work, SourceProblems problems, Func<Guid, IReadOnlyList<WatchTarget>, CancellationToken, Task> watch)
    {
        this.files = files;
        this.owned = owned;
        this.reader = reader;
        this.writes = writes;
        this.work = work;
        this.problems = problems;
        this.watch = watch;
    }

    /// <summary>
    /// Classifies a changed path for a source; the order of the checks matters because the same
    /// path can lie under several cached roots.
    /// </summary>
    internal GitRoute Route(SourceSnapshot source, string locator)
    {
        lock (gate)
        {
            if (!sources.TryGetValue(source.Registration.SourceId, out var known))
                return new GitRoute(GitRouteKind.Outside, default, null, null);
            // A view's HEAD and index are checked first: a linked worktree's Git directory sits
            // under the common directory, so its HEAD would otherwise fall into the repository
            // check and be dropped as non-metadata (worktrees/name/HEAD fails RepositoryMetadata).
            foreach (var view in known.Views.Values)
                if (Same(locator, Path.Combine(view.GitDirectory, "HEAD")) ||
                    Same(locator, Path.Combine(view.GitDirectory, "index")))
                    return new GitRoute(GitRouteKind.View, view.WorktreeId, null, null);
            // The Repository route carries the checkout root so the caller can queue a re-read of
            // the inventory.
            foreach (var (root, checkoutRoot) in known.Repositories.Values)
                if (files.Contains(root, locator))
                    return RepositoryMetadata(files.RelativeName(root, locator))
                        ? new GitRoute(GitRouteKind.Repository, default, null, checkoutRoot)
                        : new GitRoute(GitRouteKind.NoWork, default, null, null);
            // Any other path inside a view's Git directory, such as objects or logs, produces no
            // work.
            if (known.Views.Values.Any(view => files.Contains(view.GitDirectory, locator)))
                return new GitRoute(GitRouteKind.NoWork, default, null, null);
            // The deepest worktree wins when worktrees nest: for /r and /r/sub, the path
            // /r/sub/a.txt goes to /r/sub because its path is longer.
            var candidates = known.Views.Values.Where(view => files.Contains(view.WorktreePath, locator))
                .MaxBy(view => view.WorktreePath.Length);
            if (candidates is null)
                return new GitRoute(GitRouteKind.Outside, default, null, null);
            var relative = files.RelativeName(candidates.WorktreePath, locator);
            var status = candidates.Status.TryGetValue(relative, out var entry)
                ? entry
                : null;
            // Rejects the worktree root itself, any path with a .git segment, paths outside the
            // selected root, excluded paths and ignored paths; only what survives becomes per-file
            // work.
            if (relative == "." || relative == "" || relative.Split('/').Contains(".git", StringComparer.Ordinal) ||
                !files.Contains(candidates.SelectedRoot, locator) || Excludes(source, locator, candidates.SelectedRoot) ||
                (status?.IsIgnored ?? false))
                return new GitRoute(GitRouteKind.NoWork, default, null, null);
            return new GitRoute(GitRouteKind.WorktreeFile, candidates.WorktreeId, relative, null);
        }
    }

    /// <summary>
    /// True when the locator lies under the worktree of any cached view of the source, whatever its
    /// status or exclusion.
    /// </summary>
    internal bool InView(Guid sourceId, string locator)
    {
        lock (gate)
        {
            return sources.TryGetValue(sourceId, out var known) &&
                known.Views.Values.Any(view => files.Contains(view.WorktreePath, locator));
        }
    }

    /// <summary>
    /// Maps a watched target back to work: a worktree path gives a full view refresh, a repository
    /// root or a view's Git directory gives a repository re-read; unknown targets give null.
    /// </summary>
    internal SourceWorkItem? ReconcileWork(Guid sourceId, string target)
    {
        lock (gate)
        {
            if (!sources.TryGetValue(sourceId, out var known)) return null;
            var view = known.Views.Values.FirstOrDefault(view => Same(view.WorktreePath, target));
            if (view is not null) return new ViewWork(sourceId, view.WorktreeId, true);
            // FirstOrDefault on the value-tuple values yields a default tuple when nothing
            // matches, whose CheckoutRoot is null, hence the null check.
            var checkoutRoot = known.Repositories.Values.FirstOrDefault(r => Same(r.Root, target)).CheckoutRoot;
            if (checkoutRoot is not null) return new RepositoryWork(sourceId, checkoutRoot);
            var gitView = known.Views.Values.FirstOrDefault(v => Same(v.GitDirectory, target));
            return gitView is not null && known.Repositories.TryGetValue(gitView.RepositoryId, out var stored)
                ? new RepositoryWork(sourceId, stored.CheckoutRoot)
                : null;
        }
    }

    /// <summary>
    /// Keeps each stored repository that still has a worktree overlapping the source root (inside
    /// it or containing it) and not excluded, returning one such worktree path per repository; the
    /// others are removed from the store and from the cache.
    /// </summary>
    internal async Task<IReadOnlyList<string>> StoredRepositoriesAsync(SourceSnapshot source, CancellationToken token)
    {
        var sourceId = source.Registration.SourceId;
        var root = source.Registration.RootPath;
        var selection = new SourceSelection(files, owned, source.Registration);
        var worktrees = await writes.WorktreesAsync(sourceId, token).ConfigureAwait(false);
        var kept = new List<string>();
        foreach (var repository in await writes.RepositoriesAsync(sourceId, token).ConfigureAwait(false))
        {
            var present = worktrees.FirstOrDefault(w =>
                w.RepositoryId == repository.Id && (files.Contains(root, w.Path) || files.Contains(w.Path, root)) &&
                !selection.Excludes(w.Path, w.Path, true));
            if (present is not null)
            {
                kept.Add(present.Path);
                continue;
            }

            await writes.RemoveRepositoryAsync(source, repository.Id, token).ConfigureAwait(false);
            lock (gate)
            {
                // The store removal has already happened, so a source without cached state only
                // skips the cache cleanup.
                if (!sources.TryGetValue(sourceId, out var known)) continue;
                known.Repositories.Remove(repository.Id);
                // ToArray copies the matching keys first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (var (id, _) in known.Worktrees.Where(w => w.Value.RepositoryId == repository.Id).ToArray())
                {
                    known.Worktrees.Remove(id);
                    known.Views.Remove(id);
                }
            }
        }

        return kept;
    }

    /// <summary>
    /// Called after an exclusion is added: views are copied under the lock and administrative views
    /// skipped, then stored links now excluded are queued as file work and excluded branch paths
    /// are removed directly.
    /// </summary>
    internal async Task ExcludedAsync(SourceSnapshot source, CancellationToken token)
    {
        var sourceId = source.Registration.SourceId;
        GitView[] views;
        lock (gate)
            views = sources.TryGetValue(sourceId, out var known)
                ? known.Views.Values.Where(view => !view.Administrative).ToArray()
                : [];
        foreach (var view in views)
        {
            foreach (var relative in (await writes.WorktreeLinksAsync(view.WorktreeId, token).ConfigureAwait(false)).Keys)
                if (Excludes(source, Path.Combine(view.WorktreePath, relative), view.SelectedRoot))
                    work.Add(new WorktreeFileWork(sourceId, view.WorktreeId, relative), SourceWorkOrigin.Event);
            if (view.BranchId is { } branch)
                foreach (var relative in await writes.BranchPathsAsync(branch, token).ConfigureAwait(false))
                    if (Excludes(source, Path.Combine(view.WorktreePath, relative), view.SelectedRoot))
                        await writes.BranchFileGoneAsync(source, branch, relative, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called after an exclusion is removed: any view whose worktree holds a no-longer-excluded
    /// path that is not missing loses its cached view and gets a full refresh.
    /// </summary>
    internal async Task IncludedAsync(SourceSnapshot source, string exclusion, CancellationToken token)
    {
        var sourceId = source.Registration.SourceId;
        var root = source.Registration.RootPath;
        GitView[] views;
        lock (gate)
            views = sources.TryGetValue(sourceId, out var known)
                ? known.Views.Values.Where(view => !view.Administrative).ToArray()
                : [];
        foreach (var view in views)
        {
            // A relative exclusion is tried against both the source root and the view's selected
            // root, since either may be its base.
            var prefixes = Path.IsPathFullyQualified(exclusion)
                ? new[] { exclusion }
                : new[] { Path.Combine(root, exclusion), Path.Combine(view.SelectedRoot, exclusion) };
            var present = false;
            foreach (var prefix in prefixes.Where(path => files.Contains(view.WorktreePath, path)))
                present |= (await files.ProbeAsync(prefix, token).ConfigureAwait(false)).State != PathProbeState.Missing;
            if (!present) continue;
            lock (gate)
                Known(sourceId).Views.Remove(view.WorktreeId);
            work.Add(new ViewWork(sourceId, view.WorktreeId, true), SourceWorkOrigin.Listing);
        }
    }

    /// <summary>
    /// Reads the repository behind a checkout, records it with each of its worktrees that overlaps
    /// the source root and is not excluded, watches its common directory and queues a full listing
    /// of each such worktree.
    /// </summary>
    internal async Task RepositoryAsync(SourceSnapshot source, string checkoutRoot, CancellationToken token)
    {
        var sourceId = source.Registration.SourceId;
        GitInventory? inventory;
        try
        {
            // Only IO and Win32 failures from the reader are turned into a source problem; other
            // exceptions propagate to the caller.
            inventory = await reader.ReadInventoryAsync(checkoutRoot, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or Win32Exception)
        {
            await problems.SetAsync(sourceId, checkoutRoot, "A Git repository is unavailable.", token).ConfigureAwait(false);
            return;
        }

        if (inventory is null) return;
        var identity = new GitIdentity(writes, files);
        var repositoryId = await identity.RepositoryAsync(source, inventory, token).ConfigureAwait(false);
        var root = source.Registration.RootPath;
        var selection = new SourceSelection(files, owned, source.Registration);
        var worktrees = new List<(Guid Id, string Path)>();
        // Bare entries have no working files and are skipped; the rest must overlap the source
        // root and not be excluded, the same test StoredRepositoriesAsync applies.
        foreach (var entry in inventory.Worktrees.Where(w => !w.Bare &&
            (files.Contains(root, w.Path) || files.Contains(w.Path, root)) && !selection.Excludes(w.Path, w.Path, true)))
        {
            var branch = await identity.BranchAsync(source, repositoryId, entry.Branch, token).ConfigureAwait(false);
            worktrees.Add((await identity.WorktreeAsync(source, repositoryId, entry.Path, entry.Head!, branch, token)
                .ConfigureAwait(false), entry.Path));
        }

        // State is recorded only after every identity write has finished, so no await happens
        // under the lock.
        lock (gate)
        {
            var known = Known(sourceId);
            known.Repositories[repositoryId] = (inventory.Repository.CommonDirectory, checkoutRoot);
            foreach (var (id, path) in worktrees) known.Worktrees[id] = (repositoryId, path);
        }

        // The common directory is watched only after Repositories holds it, so Route can classify
        // its events as repository metadata.
        await watch(sourceId, [new WatchTarget(inventory.Repository.CommonDirectory, true)], token).ConfigureAwait(false);
        foreach (var (id, _) in worktrees) work.Add(new ViewWork(sourceId, id, true), SourceWorkOrigin.Listing);
    }

    /// <summary>
    /// Re-reads one worktree's checkout, rebuilds its GitView and queues either changed files or a
    /// full listing; list requests a listing and is forced when no view was cached yet.
    /// </summary>
    internal async Task ViewAsync(SourceSnapshot source, Guid worktreeId, bool list, CancellationToken token)
    {
        var sourceId = source.Registration.SourceId;
        (Guid RepositoryId, string Path) stored;
        GitView? view;
        string repositoryRoot;
        // A worktree or repository unknown to the cache means RepositoryAsync has not recorded it,
        // so nothing is done.
        lock (gate)
        {
            var known = Known(sourceId);
            if (!known.Worktrees.TryGetValue(worktreeId, out stored) ||
                !known.Repositories.TryGetValue(stored.RepositoryId, out var common))
                return;

            repositoryRoot = common.Root;
            view = known.Views.GetValueOrDefault(worktreeId);
        }

        var checkoutRoot = stored.Path;
        GitRepositorySnapshot checkout;
        try
        {
            checkout = await reader.ReadCheckoutAsync(checkoutRoot, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or Win32Exception)
        {
            await problems.SetAsync(sourceId, checkoutRoot, "A Git worktree is unavailable.", token).ConfigureAwait(false);
            return;
        }

        // The checkout now points at a different common directory, so the repository is re-read
        // instead of refreshing this view.
        if (!Same(checkout.CommonDirectory, repositoryRoot))
        {
            work.Add(new RepositoryWork(sourceId, checkoutRoot), SourceWorkOrigin.Event);
            return;
        }

        // A linked worktree's Git directory outside the common directory needs its own watch,
        // since only the common directory was watched earlier.
        if (!files.Contains(repositoryRoot, checkout.GitDirectory))
            await watch(sourceId, [new WatchTarget(checkout.GitDirectory, true)], token).ConfigureAwait(false);
        var root = source.Registration.RootPath;
        // The selected root narrows to the source root when that lies inside the worktree:
        // worktree /w with source root /w/src gives /w/src, while source root /r containing /w
        // gives /w.
        var selectedRoot = files.Contains(checkout.WorktreePath, root) ? root : checkout.WorktreePath;
        // When the selected root is inside Git's own directories the view is administrative: it is
        // cached with an empty tree, its problem is cleared and no file work follows.
        var administrative = files.Contains(checkout.CommonDirectory, selectedRoot) ||
            files.Contains(checkout.GitDirectory, selectedRoot);
        // Mounts are carried over from the previous view so earlier observations are kept.
        var mounts = view?.Mounts ?? new SourceMounts(files, null);
        var ownership = await files.ProbeAsync(checkout.WorktreePath, token).ConfigureAwait(false);
        if (ownership.Path is not null) mounts.Observe(ownership.Path, null);
        var identity = new GitIdentity(writes, files);
        var branch = await identity.BranchAsync(source, stored.RepositoryId, checkout.BranchRef, token).ConfigureAwait(false);
        var status = new Dictionary<string, GitStatusEntry>(StringComparer.Ordinal);
        foreach (var entry in checkout.Status)
        {
            status[entry.Path] = entry;
            // A renamed entry is keyed under both its new and original path, so both names count
            // as locally changed.
            if (entry.OriginalPath is not null) status[entry.OriginalPath] = entry;
        }

        string? problem = null;
        if (administrative)
        {
            Cache(new GitView(sourceId, stored.RepositoryId, worktreeId, branch, checkout.WorktreePath, checkout.GitDirectory,
                repositoryRoot, selectedRoot, true, checkout.HeadCommit, checkout.BranchRef,
                new Dictionary<string, GitTreeEntry>(), status, mounts));
            await problems.SetAsync(sourceId, checkoutRoot, null, token).ConfigureAwait(false);
            return;
        }

        var selection = new SourceSelection(files, owned, source.Registration);
        var changed = new HashSet<string>(StringComparer.Ordinal);
        IReadOnlyDictionary<string, GitTreeEntry> tree = view?.Tree ?? new Dictionary<string, GitTreeEntry>();
        IReadOnlyList<GitTreeEntry> nested = [];
        // The committed tree is re-read only for a new view or when HEAD or the branch ref
        // changed; otherwise the cached tree is reused.
        if (view is null || view.HeadCommit != checkout.HeadCommit || view.BranchRef != checkout.BranchRef)
        {
            // A null head commit, as on an unborn branch, means nothing is tracked yet.
            IReadOnlyList<GitTreeEntry> tracked = checkout.HeadCommit is null
                ? []
                : await reader.ReadTreeAsync(checkout.WorktreePath, checkout.HeadCommit, token).ConfigureAwait(false);
            // Git links mark nested repositories; they are kept only to probe for .git later.
            nested = tracked.Where(entry => entry.Kind == GitEntryKind.GitLink).ToArray();
            // Only regular and executable files inside the selected root and not excluded enter
            // the tree used for diffs and branch heads.
            var present = tracked.Where(entry => entry.Kind is GitEntryKind.RegularFile or GitEntryKind.ExecutableFile)
                .Where(entry => files.Contains(selectedRoot, Path.Combine(checkout.WorktreePath, entry.Path)) &&
                    !selection.Excludes(Path.Combine(checkout.WorktreePath, entry.Path), selectedRoot, false))
                .ToArray();
            var comparable = present
                .ToDictionary(entry => entry.Path, entry => entry, StringComparer.Ordinal);
            var complete = true;
            var known = await writes.CommittedVersionsAsync(stored.RepositoryId, token).ConfigureAwait(false);
            // Only blobs not yet stored for this repository under their (path, object id) pair are
            // read from Git, in one streaming pass filtered to that set.
            var incomplete = present.Where(entry => !known.Contains((entry.Path, entry.ObjectId))).Select(entry => entry.Path)
                .ToHashSet(StringComparer.Ordinal);
            if (incomplete.Count > 0)
                try
                {
                    await foreach (var committed in reader.ReadCommittedFilesAsync(checkout.WorktreePath,
                        checkout.HeadCommit, "", entry => incomplete.Contains(entry.Path), Array.MaxLength, token)
                        .ConfigureAwait(false))
                        await writes.AddCommittedVersionAsync(source, stored.RepositoryId, new CommittedFile(committed.Entry.Path,
                            committed.Entry.ObjectId, committed.Entry.Mode, SourceCapture.Describe(committed.Entry.Path, committed.Bytes)),
                            token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or Win32Exception)
                {
                    // On a read failure the view is still cached with the new tree, but the branch
                    // head is not recorded and the problem text is set.
                    complete = false;
                    problem = CommittedUnavailable;
                }
            // The branch head is written only when every committed version was stored, so it never
            // refers to blobs missing from the store.
            if (complete && branch is { } branchId && checkout.HeadCommit is { } starting)
                await writes.BranchHeadAsync(source, branchId, stored.RepositoryId, starting, present, token).ConfigureAwait(false);
            await identity.WorktreeAsync(source, stored.RepositoryId, checkout.WorktreePath, checkout.HeadCommit, branch, token)
                .ConfigureAwait(false);
            if (view is not null)
            {
                // A path counts as changed when it is new, its object id differs, or it vanished
                // from the tree.
                foreach (var (path, entry) in comparable)
                {
                    if (!view.Tree.TryGetValue(path, out var old) || old.ObjectId != entry.ObjectId)
                        changed.Add(path);
                }
                foreach (var path in view.Tree.Keys)
                    if (!comparable.ContainsKey(path)) changed.Add(path);
            }
            tree = comparable;
        }
        else if (list && checkout.HeadCommit is not null)
            nested = (await reader.ReadTreeAsync(checkout.WorktreePath, checkout.HeadCommit, token).ConfigureAwait(false))
                .Where(entry => entry.Kind == GitEntryKind.GitLink).ToArray();

        IReadOnlyDictionary<string, StoredLink>? relatedLinks = null;
        // Status entries present before or now are compared with ==; any difference marks the path
        // changed.
        if (view is not null)
            foreach (var path in status.Keys.Union(view.Status.Keys, StringComparer.Ordinal))
            {
                status.TryGetValue(path, out var now);
                view.Status.TryGetValue(path, out var was);
                if (now == was) continue;
                // A newly ignored path is queued only if a stored link exists for it, so its
                // record can be removed; ignored files that were never stored cause no work.
                if (now?.IsIgnored == true)
                {
                    if (relatedLinks is null)
                        relatedLinks = await writes.WorktreeLinksAsync(worktreeId, token).ConfigureAwait(false);
                    if (!relatedLinks.ContainsKey(path)) continue;
                }
                changed.Add(path);
            }

        var updated = new GitView(sourceId, stored.RepositoryId, worktreeId, branch, checkout.WorktreePath, checkout.GitDirectory,
            repositoryRoot, selectedRoot, false, checkout.HeadCommit, checkout.BranchRef, tree, status, mounts);
        Cache(updated);
        await problems.SetAsync(sourceId, checkoutRoot, problem, token).ConfigureAwait(false);
        // A first view always lists, and files stored as plain files under the worktree are queued
        // so they are reconsidered now that a view covers them.
        if (view is null)
        {
            list = true;
            foreach (var file in await writes.PlainFilesUnderAsync(sourceId, checkout.WorktreePath, token)
                .ConfigureAwait(false))
                work.Add(new FileWork(sourceId, file.Path), SourceWorkOrigin.Listing);
        }

        if (!list)
        {
            // Changed paths ending in '/' are directories and are only probed for nested
            // repositories; the rest become per-file work.
            foreach (var relative in changed)
                if (relative.EndsWith('/'))
                    await NestedAsync(sourceId, Path.Combine(updated.WorktreePath, relative), token).ConfigureAwait(false);
                else
                    work.Add(new WorktreeFileWork(sourceId, worktreeId, relative), SourceWorkOrigin.Event);
            return;
        }

        await ListAsync(source, updated, nested, selection, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues per-file work for every path that may need writing or removal, skipping paths whose
    /// stored link still matches.
    /// </summary>
    private async Task ListAsync(SourceSnapshot source, GitView view, IReadOnlyList<GitTreeEntry> nested,
        SourceSelection selection, CancellationToken token)
    {
        var sourceId = source.Registration.SourceId;
        var links = await writes.WorktreeLinksAsync(view.WorktreeId, token).ConfigureAwait(false);
        // Candidates start from the committed tree and gain non-ignored status paths inside the
        // selected root that are not excluded.
        var candidates = new HashSet<string>(view.Tree.Keys, StringComparer.Ordinal);
        foreach (var (relative, status) in view.Status)
        {
            if (status.IsIgnored) continue;
            var locator = Path.Combine(view.WorktreePath, relative);
            if (relative.EndsWith('/'))
                await NestedAsync(sourceId, locator, token).ConfigureAwait(false);
            else if (files.Contains(view.SelectedRoot, locator) && !selection.Excludes(locator, view.SelectedRoot, false))
                candidates.Add(relative);
        }

        foreach (var entry in nested)
            await NestedAsync(sourceId, Path.Combine(view.WorktreePath, entry.Path), token).ConfigureAwait(false);
        foreach (var relative in candidates)
        {
            links.TryGetValue(relative, out var link);
            // A clean tracked file needs no disk probe: it is queued only when the stored link's
            // object id differs from the committed one.
            if (view.Tree.TryGetValue(relative, out var entry) && !view.Status.ContainsKey(relative))
            {
                if (link?.GitObjectId != entry.ObjectId) Queue(relative);
                continue;
            }

            var probe = await files.ProbeAsync(Path.Combine(view.WorktreePath, relative), token).ConfigureAwait(false);
            // A missing file with no stored link has nothing to remove.
            if (probe.State == PathProbeState.Missing && link is null)
                continue;

            var live = probe.Path;
            // A stored link with no object id, the same byte length and the same modification
            // ticks as the live file is taken as unchanged.
            if (live?.Kind == SourceEntryKind.File && link is not null && link.GitObjectId is null &&
                link.ByteLength == live.ByteLength && link.ModifiedTicks == live.LastWrite?.UtcTicks)
                continue;
            Queue(relative);
        }

        // Stored links that are no longer candidates are queued so WorktreeFileAsync can remove
        // them.
        foreach (var relative in links.Keys)
            if (!candidates.Contains(relative)) Queue(relative);
        return;
        void Queue(string relative)
        {
            work.Add(new WorktreeFileWork(sourceId, view.WorktreeId, relative), SourceWorkOrigin.Listing);
        }
    }

    /// <summary>
    /// Queues a repository read for a directory holding a .git entry; the trailing separator is
    /// trimmed so the root compares equal to recorded paths.
    /// </summary>
    private async Task NestedAsync(Guid sourceId, string directory, CancellationToken token)
    {
        if ((await files.ProbeAsync(Path.Combine(directory, ".git"), token).ConfigureAwait(false)).State == PathProbeState.Exists)
            work.Add(new RepositoryWork(sourceId, Path.TrimEndingDirectorySeparator(directory)), SourceWorkOrigin.Listing);
    }

    /// <summary>
    /// Reconciles one worktree file against its cached view and the disk, writing it, recording it
    /// as gone, or deferring to a view refresh.
    /// </summary>
    internal async Task WorktreeFileAsync(SourceSnapshot source, Guid worktreeId, string relativePath, CancellationToken token)
    {
        var sourceId = source.Registration.SourceId;
        GitView? view;
        lock (gate)
            view = sources.TryGetValue(sourceId, out var known) ? known.Views.GetValueOrDefault(worktreeId) : null;
        // Without a cached view the file cannot be judged, so the whole view is refreshed and
        // listed instead.
        if (view is null)
        {
            work.Add(new ViewWork(sourceId, worktreeId, true), SourceWorkOrigin.Listing);
            return;
        }

        var absolute = Path.Combine(view.WorktreePath, relativePath);
        // Paths that leave the index through exclusion, ignoring or an administrative view are
        // recorded as gone with false, unlike the deletions further down, which pass true.
        if (view.Administrative || !files.Contains(view.SelectedRoot, absolute) ||
            Excludes(source, absolute, view.SelectedRoot) ||
            view.Status.TryGetValue(relativePath, out var ignored) && ignored.IsIgnored)
        {
            await writes.WorktreeFileGoneAsync(source, worktreeId, relativePath, false, token).ConfigureAwait(false);
            return;
        }

        var editable = view.Tree.TryGetValue(relativePath, out var committed);
        var local = view.Status.ContainsKey(relativePath);
        // A path that is neither tracked nor locally changed means the cached status is stale, so
        // the view is refreshed without a listing.
        if (!editable && !local)
        {
            work.Add(new ViewWork(sourceId, worktreeId, false), SourceWorkOrigin.Event);
            return;
        }

        var probe = await files.ProbeAsync(absolute, token).ConfigureAwait(false);
        switch (probe.State)
        {
            // An unavailable path leaves stored state as it is.
            case PathProbeState.Unavailable:
                return;
            case PathProbeState.Missing:
                // A missing file counts as deleted only when the worktree itself exists and no
                // mount under the path is unavailable, so a detached volume does not erase its
                // files.
                if ((await files.ProbeAsync(view.WorktreePath, token).ConfigureAwait(false)).State != PathProbeState.Exists ||
                    (await view.Mounts.UnavailableAsync(absolute, token).ConfigureAwait(false)).Count != 0)
                    return;
                await writes.WorktreeFileGoneAsync(source, worktreeId, relativePath, true, token).ConfigureAwait(false);
                return;
        }

        switch (probe.Path?.Kind)
        {
            // A file that became a directory queues every known path beneath it and removes the
            // entry for the old file.
            case SourceEntryKind.Directory:
                var stopPrefix = relativePath + "/";
                var before = await writes.WorktreeLinksAsync(worktreeId, token).ConfigureAwait(false);
                foreach (var relative in view.Tree.Keys.Concat(view.Status.Keys).Concat(before.Keys)
                    .Where(p => p.StartsWith(stopPrefix, StringComparison.Ordinal)))
                    work.Add(new WorktreeFileWork(sourceId, worktreeId, relative), SourceWorkOrigin.Event);
                await writes.WorktreeFileGoneAsync(source, worktreeId, relativePath, true, token).ConfigureAwait(false);
                return;
            case SourceEntryKind.File:
                break;
            default:
                await writes.WorktreeFileGoneAsync(source, worktreeId, relativePath, true, token).ConfigureAwait(false);
                return;
        }

        CapturedFile current;
        try
        {
            // If the file cannot be read or changes while it is read, stored state is left
            // unchanged.
            current = await SourceCapture.ReadAsync(files, probe.Path!, relativePath, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SourceChangedException)
        {
            return;
        }

        // A tracked file with no local status should match its committed blob; its hash comes from
        // the stored committed version, or else from reading the blob itself.
        if (editable && !local)
        {
            string? committedHash = null;
            if (await writes.CommittedVersionAsync(view.RepositoryId, relativePath, committed!.ObjectId, token)
                .ConfigureAwait(false) is { } version)
                committedHash = version.Item2;
            else
            {
                byte[] bytes;
                try
                {
                    bytes = await reader.ReadBlobAsync(view.WorktreePath, committed.ObjectId, committed.Length ?? Array.MaxLength,
                        token).ConfigureAwait(false);
                    committedHash = SourceCapture.Describe(relativePath, bytes).Sha256;
                }
                catch (Exception exception) when (exception is IOException or Win32Exception)
                {
                    // When the blob cannot be read the file is stored as live content below.
                    committedHash = null;
                }
            }

            if (committedHash == current.Sha256)
            {
                // Matching committed content keeps one identity without asserting that the live file is unchanged.
                await writes.WorktreeFileAsync(source, worktreeId, view.RepositoryId, relativePath,
                    new CommittedFile(relativePath, committed.ObjectId, committed.Mode, current with { Locator = "", IdentityKey = "", ModifiedTicks = null }),
                    null, token).ConfigureAwait(false);
                return;
            }
        }

        await writes.WorktreeFileAsync(source, worktreeId, view.RepositoryId, relativePath, null, current, token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Forgets all cached Git state of a source; stored records are untouched.
    /// </summary>
    internal void Drop(Guid sourceId)
    {
        lock (gate)
            sources.Remove(sourceId);
    }

    /// <summary>
    /// Stores or replaces a view, creating the source entry if needed.
    /// </summary>
    private void Cache(GitView view)
    {
        lock (gate)
            Known(view.SourceId).Views[view.WorktreeId] = view;
    }

    /// <summary>
    /// Get-or-create for a source entry; callers must already hold gate.
    /// </summary>
    private SourceGit Known(Guid sourceId)
    {
        if (!sources.TryGetValue(sourceId, out var known))
            sources[sourceId] = known = new SourceGit();
        return known;
    }

    /// <summary>
    /// Builds a fresh selection from the current registration on each call, so changed exclusions
    /// are seen at once.
    /// </summary>
    private bool Excludes(SourceSnapshot source, string locator, string viewRoot) =>
        new SourceSelection(files, owned, source.Registration).Excludes(locator, viewRoot, false);

    /// <summary>
    /// Decides whether a path relative to the common directory changes repository structure:
    /// "refs/heads/x", "config" and "worktrees/a/gitdir" do; "index.lock", "objects/ab" and
    /// "worktrees/a/HEAD" do not.
    /// </summary>
    private static bool RepositoryMetadata(string relative)
    {
        if (relative.EndsWith(".lock", StringComparison.Ordinal)) return false;
        if (relative == "packed-refs" || relative == "config" || relative.StartsWith("refs/", StringComparison.Ordinal))
            return true;
        var parts = relative.Split('/');
        return parts[0] == "worktrees" && (parts.Length == 2 || parts.Length == 3 && parts[2] == "gitdir");
    }

    /// <summary>
    /// Two paths are treated as the same when each contains the other under the file system's
    /// containment rules.
    /// </summary>
    private bool Same(string left, string right) => files.Contains(left, right) && files.Contains(right, left);

    /// <summary>
    /// Cached state of one source: Repositories and Worktrees come from inventories, while Views
    /// hold the last checkout read, so a worktree can be known before it has a view.
    /// </summary>
    private sealed class SourceGit
    {
        internal Dictionary<Guid, GitView> Views { get; } = new();
        internal Dictionary<Guid, (Guid RepositoryId, string Path)> Worktrees { get; } = new();
        internal Dictionary<Guid, (string Root, string CheckoutRoot)> Repositories { get; } = new();
    }
}
