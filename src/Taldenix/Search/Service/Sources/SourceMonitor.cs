/*
 * Keeps one filesystem watch for each selected local-folder source, plus one shared watch over the
 * folders of attached originals, and funnels every change through the SourceWork queue. RunAsync
 * reads the catalog, arms each selected root and queues a full listing, then loops: it waits for
 * the queue, checks originals when they are signalled, and runs the items one at a time. Source
 * watches report through Route, which turns a hint into a queued item. Catalog changes queue
 * ConfigureWork, which refreshes or rebuilds the kept source. The sources dictionary and
 * originalsDirty are touched by watch reader tasks and the loop, so they are only read or changed
 * under gate.
 */
using System.Runtime.ExceptionServices;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service.Sources;

/// <summary>
/// Keeps the index in step with the registered local folders and the original files of
/// attached mail. All of it runs through one work queue, and every selected folder is read
/// again when the service starts.
/// </summary>
internal sealed class SourceMonitor
{
    private readonly StoreDatabase database;
    private readonly SourceCatalog catalog;
    private readonly ISourceFileSystem files;
    private readonly ServiceOwnedPaths owned;
    private readonly SourceReconciler reconciler;
    private readonly GitReconciler git;
    private readonly SourceWork work;
    private readonly SourceProblems problems;
    private readonly AttachmentLinker attachments;
    private readonly SearchLog log;
    /// <summary>
    /// Guards sources and originalsDirty; watch reader tasks call Route and SignalOriginals from
    /// their own tasks while the loop runs.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// Keyed by SourceId, and holds only snapshots that passed Selected; Route, WatchAsync and
    /// RunItemAsync ignore any id missing here.
    /// </summary>
    private readonly Dictionary<Guid, KeptSource> sources = new Dictionary<Guid, KeptSource>();
    /// <summary>
    /// Not tied to any source; its targets come from attachments.WatchTargetsAsync, and it is
    /// closed when RunAsync ends.
    /// </summary>
    private readonly RuntimeSource originals = new RuntimeSource();
    /// <summary>
    /// Set by SignalOriginals and consumed by TakeOriginals.
    /// </summary>
    private bool originalsDirty;

    public SourceMonitor(
        StoreDatabase database,
        SourceCatalog catalog,
        ISourceFileSystem files,
        ServiceOwnedPaths owned,
        SourceReconciler reconciler,
        GitReconciler git,
        SourceWork work,
        SourceProblems problems,
        AttachmentLinker attachments,
        SearchLog log)
    {
        this.database = database;
        this.catalog = catalog;
        this.files = files;
        this.owned = owned;
        this.reconciler = reconciler;
        this.git = git;
        this.work = work;
        this.problems = problems;
        this.attachments = attachments;
        this.log = log;
    }

    /// <summary>
    /// Marks the originals of attached files for a new check and wakes the queue, so the
    /// check runs at its next pass.
    /// </summary>
    internal void SignalOriginals()
    {
        lock (gate)
        {
            // The flag is set before Wake, so a woken loop finds it in TakeOriginals.
            originalsDirty = true;
        }
        work.Wake();
    }

    /// <summary>
    /// The catalog calls this through ConfigurationChanged while RunAsync runs; the reconfiguration
    /// itself happens later on the loop, not on the caller.
    /// </summary>
    internal void Configure(Guid sourceId)
    {
        work.Add(new ConfigureWork(sourceId), SourceWorkOrigin.Event);
    }

    internal async Task RunAsync(CancellationToken token)
    {
        // The hooks are installed before the first catalog read, so a change saved during startup
        // still queues ConfigureWork.
        catalog.ConfigurationChanged = Configure;
        catalog.RuntimeWaiting = work.Waiting;
        attachments.Linked = SignalOriginals;
        // Held rather than thrown so the watches are closed and the hooks removed before it is
        // rethrown.
        Exception? error = null;
        try
        {
            // Stays empty when the read fails, so no source is kept yet and the loop still runs;
            // later ConfigureWork can add sources.
            IReadOnlyList<SourceSnapshot> found = [];
            try
            {
                found = await ReadSourcesAsync(token).ConfigureAwait(false);
            }
            catch (Exception exception) when (WorkFailure.Is(exception, token))
            {
                log.Error("Source monitoring could not read the registered folders. A folder is read again when it is saved or the service starts.", exception);
            }
            foreach (SourceSnapshot source in found.Where(Selected))
            {
                Guid id = source.Registration.SourceId;
                lock (gate)
                {
                    // The entry must exist before arming, because WatchAsync returns without
                    // arming a source it cannot find here.
                    sources[id] = new KeptSource(source);
                }
                await ArmRootAsync(id, source.Registration.RootPath, token).ConfigureAwait(false);
                work.Add(new RootWork(id), SourceWorkOrigin.Listing);
            }
            // Makes the first pass arm the originals watch and check the originals.
            SignalOriginals();
            while (await work.WaitAsync(token).ConfigureAwait(false))
            {
                // Originals are checked before the items and again after each one, so a signal is
                // handled between items rather than only once the queue is empty.
                if (TakeOriginals())
                {
                    await CheckOriginalsAsync(token).ConfigureAwait(false);
                }
                while (work.TryTake(out SourceWorkItem? item))
                {
                    await RunItemAsync(item, token).ConfigureAwait(false);
                    if (TakeOriginals())
                    {
                        await CheckOriginalsAsync(token).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            error = exception;
        }
        // Unhooked first, so no new work is queued while the watches close.
        catalog.ConfigurationChanged = null;
        catalog.RuntimeWaiting = null;
        work.Complete();
        KeptSource[] kept;
        // Copied under the lock and closed outside it, since closing awaits reader tasks that call
        // Route, which takes gate.
        lock (gate)
        {
            kept = sources.Values.ToArray();
            sources.Clear();
        }
        foreach (KeptSource source in kept)
        {
            await source.Runtime.CloseAsync().ConfigureAwait(false);
        }
        await originals.CloseAsync().ConfigureAwait(false);
        attachments.Linked = null;
        if (error is not null)
        {
            // Rethrows with the original stack trace kept.
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    /// <summary>
    /// Works through the items already queued, without waiting for more.
    /// </summary>
    internal async Task DrainAsync(CancellationToken token)
    {
        // Items queued by the items being run are run too; originals are not checked here.
        while (await StepAsync(token).ConfigureAwait(false))
        {
        }
    }

    internal async Task<bool> StepAsync(CancellationToken token)
    {
        if (!work.TryTake(out SourceWorkItem? item))
        {
            return false;
        }
        await RunItemAsync(item, token).ConfigureAwait(false);
        return true;
    }

    internal void Route(Guid sourceId, SourceHint hint)
    {
        SourceSnapshot? source;
        lock (gate)
        {
            // Hints for a source that is no longer kept are ignored.
            source = sources.GetValueOrDefault(sourceId)?.Snapshot;
        }
        if (source is null)
        {
            return;
        }
        string root = source.Registration.RootPath;
        try
        {
            switch (hint.Kind)
            {
                case SourceHintKind.Path:
                    if (owned.Contains(hint.Locator))
                    {
                        return;
                    }
                    // GitRoute sorts the path into a worktree view, repository data, a worktree
                    // file, or Outside for everything else.
                    GitRoute route = git.Route(source, hint.Locator);
                    switch (route.Kind)
                    {
                        case GitRouteKind.View:
                            work.Add(new ViewWork(sourceId, route.WorktreeId, false), SourceWorkOrigin.Event);
                            return;
                        case GitRouteKind.Repository:
                            work.Add(new RepositoryWork(sourceId, route.CheckoutRoot), SourceWorkOrigin.Event);
                            return;
                        case GitRouteKind.WorktreeFile:
                            work.Add(new WorktreeFileWork(sourceId, route.WorktreeId, route.RelativePath), SourceWorkOrigin.Event);
                            return;
                        // Taken only for paths strictly below the root; the root itself and paths
                        // outside it reach the plain return below.
                        case GitRouteKind.Outside when files.Contains(root, hint.Locator) && !Same(root, hint.Locator):
                            SourceSelection selection = new SourceSelection(files, owned, source.Registration);
                            // For root /data and locator /data/proj/.git/HEAD, parts is ["proj",
                            // ".git", "HEAD"] and marker is 1, so /data/proj is listed as a
                            // directory. For /data/.git/index, marker is 0 and the whole root is
                            // listed again.
                            string[] parts = files.RelativeName(root, hint.Locator).Split('/');
                            int marker = Array.IndexOf(parts, ".git");
                            if (marker == 0)
                            {
                                work.Add(new RootWork(sourceId), SourceWorkOrigin.Listing);
                            }
                            else if (marker > 0)
                            {
                                // Spreads the parts before ".git" after the root into
                                // Path.Combine's argument array.
                                string repository = Path.Combine([root, .. parts[..marker]]);
                                if (!selection.Excludes(repository, root, true))
                                {
                                    work.Add(new DirectoryWork(sourceId, repository), SourceWorkOrigin.Listing);
                                }
                            }
                            else if (!selection.Excludes(hint.Locator, root, false))
                            {
                                work.Add(new FileWork(sourceId, hint.Locator), SourceWorkOrigin.Event);
                            }
                            return;
                    }
                    return;
                // Both kinds list the whole root when they name it; otherwise git.ReconcileWork
                // picks the item, and null means nothing is queued.
                case SourceHintKind.RepositoryRoot:
                case SourceHintKind.Overflow:
                    if (Same(root, hint.Locator))
                    {
                        work.Add(new RootWork(sourceId), SourceWorkOrigin.Listing);
                        return;
                    }
                    SourceWorkItem? tidy = git.ReconcileWork(sourceId, hint.Locator);
                    if (tidy is not null)
                    {
                        work.Add(tidy, SourceWorkOrigin.Listing);
                    }
                    return;
                case SourceHintKind.WatchFailed:
                    work.Add(new WatchProblemWork(sourceId, hint.Reason ?? "Filesystem notifications are unavailable."), SourceWorkOrigin.Event);
                    return;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (hint.Kind == SourceHintKind.Path)
            {
                work.Add(new FileWork(sourceId, hint.Locator), SourceWorkOrigin.Event);
            }
        }
    }

    /// <summary>
    /// Widens the watch over a selected source to the given targets as well as those it
    /// already watches; a watch that already covers them is kept. Afterwards the recorded
    /// watch problem of the source is cleared.
    /// </summary>
    internal async Task WatchAsync(Guid sourceId, IReadOnlyList<WatchTarget> targets, CancellationToken token)
    {
        RuntimeSource? runtime;
        lock (gate)
        {
            runtime = sources.GetValueOrDefault(sourceId)?.Runtime;
        }
        if (runtime is null)
        {
            return;
        }
        // Targets already watched stay in the set, so the watch only widens.
        HashSet<WatchTarget> requested = [.. runtime.Targets.Union(targets)];
        // Since requested contains every current target, SetEquals here means no new target was
        // asked for.
        if (runtime.Watch is not null && runtime.Targets.SetEquals(requested))
        {
            return;
        }
        // When the watch fails, the failure callback routes a WatchFailed hint, which queues
        // WatchProblemWork and records the problem.
        await ArmAsync(
            runtime,
            requested,
            hint => Route(sourceId, hint),
            () => Route(sourceId, new SourceHint(SourceHintKind.WatchFailed, string.Empty, "Filesystem notifications are unavailable.")),
            token).ConfigureAwait(false);
        // Reached only when arming succeeded; an exception from ArmAsync leaves the recorded
        // problem in place.
        await problems.SetAsync(sourceId, "watch", null, token).ConfigureAwait(false);
    }

    private async Task RunItemAsync(SourceWorkItem item, CancellationToken token)
    {
        Guid id = item.SourceId;
        // Names the step in the failure log; ConfigureWork runs first, so the starting value
        // covers it.
        string stage = "configuring the source";
        try
        {
            // Runs before the lookup because a newly selected source is not kept yet. Returning
            // here also skips clearing the store problem and the publish at the end.
            if (item is ConfigureWork)
            {
                await ConfigureAsync(id, token).ConfigureAwait(false);
                return;
            }
            SourceSnapshot? source;
            lock (gate)
            {
                source = sources.GetValueOrDefault(id)?.Snapshot;
            }
            if (source is null)
            {
                // Items for a source removed since they were queued are dropped without
                // publishing.
                return;
            }
            if (item is WatchProblemWork watchProblem)
            {
                stage = "recording the watch problem";
                await problems.SetAsync(id, "watch", watchProblem.Reason, token).ConfigureAwait(false);
            }
            else if (item is RootWork or DirectoryWork or FileWork)
            {
                stage = "reconciling the path";
                await reconciler.RunAsync(source, item, token).ConfigureAwait(false);
            }
            else if (item is RepositoryWork repository)
            {
                stage = "reading the repository";
                await git.RepositoryAsync(source, repository.CheckoutRoot, token).ConfigureAwait(false);
            }
            else if (item is ViewWork view)
            {
                stage = "reading the worktree";
                await git.ViewAsync(source, view.WorktreeId, view.List, token).ConfigureAwait(false);
            }
            else if (item is WorktreeFileWork file)
            {
                stage = "reading the worktree file";
                await git.WorktreeFileAsync(source, file.WorktreeId, file.RelativePath, token).ConfigureAwait(false);
            }
            // Reached after any item that finished without throwing, so one success clears an
            // earlier store problem.
            stage = "clearing the store problem";
            await problems.SetAsync(id, "store", null, token).ConfigureAwait(false);
        }
        catch (SourceChangedException)
        {
        }
        catch (StorageFailure error)
        {
            // The store being unavailable is recorded for this source, and the queue goes
            // on with the next item.
            log.Error($"Source work {item} failed while {stage} because the store is unavailable.", error);
            // Recording the problem uses the store too, so it can fail as well; that failure is
            // logged instead of ending the loop.
            try
            {
                await problems.SetAsync(id, "store", "Source reconciliation is unavailable: " + error.Message, token).ConfigureAwait(false);
            }
            catch (Exception recording) when (WorkFailure.Is(recording, token))
            {
                log.Error($"Source monitoring could not record that the store is unavailable for source {id}.", recording);
            }
        }
        catch (Exception error) when (WorkFailure.Is(error, token))
        {
            log.Error($"Source work {item} failed while {stage}; the item is dropped and a file keeps its saved version.", error);
        }
        // Publishes only once no more items wait for this source, so a burst of events for one
        // source publishes once at its end.
        if (!work.Waiting(id).Any)
        {
            await database.PublishChangedAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fits the selected sources, the filesystem watches and the queue to what the catalog
    /// holds right now.
    /// </summary>
    private async Task ConfigureAsync(Guid id, CancellationToken token)
    {
        // A catalog error surfaces as StorageFailure, which RunItemAsync records as the source's
        // store problem.
        IReadOnlyList<SourceSnapshot> found = await ReadSourcesAsync(token).ConfigureAwait(false);
        SourceSnapshot? source = found.SingleOrDefault(s => s.Registration.SourceId == id);
        KeptSource? kept;
        lock (gate)
        {
            kept = sources.GetValueOrDefault(id);
        }
        if (kept is not null && source is not null && Selected(source))
        {
            SourceSnapshot previous = kept.Snapshot;
            if (previous.Revision == source.Revision)
            {
                // Nothing that decides what is indexed changed, so no path is walked again.
                return;
            }
            // Compares only file extensions, with ordinal case. Previous {".log"} and new {".log",
            // ".tmp"} leave nothing after Except, so only exclusions are reapplied; previous
            // {".log", ".tmp"} and new {".log"} leave ".tmp", so the source is rebuilt.
            if (previous.Registration.RootPath == source.Registration.RootPath
                && !previous.Registration.Exclusions.FileExtensions.Except(
                    source.Registration.Exclusions.FileExtensions,
                    StringComparer.Ordinal).Any())
            {
                // Some exclusions were added and none removed, so only the existing
                // entries are judged again against the refreshed registration.
                lock (gate)
                {
                    // Swapped before ExclusionsAsync so hints routed meanwhile are judged against
                    // the new registration.
                    kept.Snapshot = source;
                }
                await reconciler.ExclusionsAsync(previous, source, token).ConfigureAwait(false);
                return;
            }
        }
        if (kept is not null)
        {
            // Moved, deselected, deleted or with exclusions removed: the watches belong to
            // the source that is gone, and the items that still refer to it are dropped too.
            lock (gate)
            {
                sources.Remove(id);
            }
            await kept.Runtime.CloseAsync().ConfigureAwait(false);
        }
        // Runs even for a source that was never kept, so leftover queue items, git state and
        // problems for the id are cleared.
        work.Drop(id);
        git.Drop(id);
        problems.Drop(id);
        if (source is null || !Selected(source))
        {
            return;
        }
        // Rebuilt like a source at startup: kept, armed, and listed from the root.
        lock (gate)
        {
            sources[id] = new KeptSource(source);
        }
        await ArmRootAsync(id, source.Registration.RootPath, token).ConfigureAwait(false);
        work.Add(new RootWork(id), SourceWorkOrigin.Listing);
    }

    /// <summary>
    /// Watches the registered folder and records the problem when the operating system
    /// cannot, because the start and the configuration change both arm it.
    /// </summary>
    private async Task ArmRootAsync(Guid id, string root, CancellationToken token)
    {
        try
        {
            // A failure here is logged and recorded but not rethrown, so callers still queue the
            // root listing.
            await WatchAsync(id, [new WatchTarget(root, true)], token).ConfigureAwait(false);
        }
        catch (Exception error) when (WorkFailure.Is(error, token))
        {
            log.Error("Source monitoring could not watch " + root + ".", error);
            try
            {
                await problems.SetAsync(
                    id,
                    "watch",
                    "Filesystem notifications are unavailable (" + error.GetType().Name + "): " + error.Message,
                    token).ConfigureAwait(false);
            }
            catch (Exception recording) when (WorkFailure.Is(recording, token))
            {
                log.Error("Source monitoring could not record that " + root + " is not watched.", recording);
            }
        }
    }

    /// <summary>
    /// Takes the signal for the attached originals and clears it before the look at them:
    /// a link that arrives during the look sets it again, so the next pass sees it.
    /// </summary>
    private bool TakeOriginals()
    {
        lock (gate)
        {
            bool taken = originalsDirty;
            originalsDirty = false;
            return taken;
        }
    }

    /// <summary>
    /// Brings the watch over the original files of the attached mail to the folders their
    /// links name now, and checks the originals again.
    /// </summary>
    private async Task CheckOriginalsAsync(CancellationToken token)
    {
        try
        {
            // Taken from the links as they stand now, so folders no longer linked drop out of the
            // watch.
            HashSet<WatchTarget> wanted = [.. await attachments.WatchTargetsAsync(token).ConfigureAwait(false)];
            if (wanted.Count == 0)
            {
                await originals.CloseAsync().ConfigureAwait(false);
            }
            else if (originals.Watch is null || !originals.Targets.SetEquals(wanted))
            {
                // Both events and a stopped watch only set the signal, so the work happens on the
                // loop in a later pass.
                await ArmAsync(
                    originals,
                    wanted,
                    _ => SignalOriginals(),
                    SignalOriginals,
                    token).ConfigureAwait(false);
            }
            // Runs whether or not the watch changed; a failure is logged and waits for the next
            // signal.
            await attachments.CheckOriginalsAsync(token).ConfigureAwait(false);
        }
        catch (Exception error) when (WorkFailure.Is(error, token))
        {
            log.Error("Checking the originals of attached files failed; they are checked again at the next change.", error);
        }
    }

    /// <summary>
    /// Arms a new watch over the targets, then closes the runtime's previous watch and
    /// routes what the new one reports. When reading the watch stops with an error, the
    /// failure callback is called.
    /// </summary>
    private async Task ArmAsync(
        RuntimeSource runtime,
        HashSet<WatchTarget> targets,
        Action<SourceHint> route,
        Action failed,
        CancellationToken token)
    {
        // Created before the old watch closes; if this throws, the runtime keeps its old watch and
        // targets.
        ISourceWatch replacement = await files.WatchAsync(targets.ToArray(), token).ConfigureAwait(false);
        // Disposes the old watch and waits for its reader task to end before the fields are
        // replaced.
        await runtime.CloseAsync().ConfigureAwait(false);
        runtime.Targets = targets;
        runtime.Watch = replacement;
        // Started at once; the local function captures replacement, so it only ever reads this
        // watch.
        runtime.Reader = ReadWatchAsync();
        async Task ReadWatchAsync()
        {
            try
            {
                await foreach (SourceHint hint in replacement.ReadAsync().ConfigureAwait(false))
                {
                    try
                    {
                        // A throwing route is logged for that hint, and reading goes on with the
                        // next one.
                        route(hint);
                    }
                    catch (Exception error)
                    {
                        log.Error($"Source monitoring dropped the file event {hint.Kind} for {hint.Locator}.", error);
                    }
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                log.Error("A filesystem watch stopped.", error);
                failed();
            }
        }
    }

    private static bool Selected(SourceSnapshot source)
    {
        // Only local folders that are not drafts are watched and indexed.
        return source.Registration.Kind == RegisteredSourceKind.LocalFolder && !source.Registration.Draft;
    }

    private async Task<IReadOnlyList<SourceSnapshot>> ReadSourcesAsync(CancellationToken token)
    {
        StorageReply<SourceList> found = await catalog.ListAsync(token).ConfigureAwait(false);
        if (found.Error is not null)
        {
            throw new StorageFailure(found.Error);
        }
        // Value is taken as present whenever Error is null.
        return found.Value!.Sources;
    }

    private bool Same(string left, string right)
    {
        // Equal when each contains the other, so a path and its root count as the same.
        return files.Contains(left, right) && files.Contains(right, left);
    }

    /// <summary>
    /// The snapshot of a selected source and the watch kept over it.
    /// </summary>
    private sealed class KeptSource
    {
        public KeptSource(SourceSnapshot snapshot)
        {
            this.Snapshot = snapshot;
            // Each kept source gets its own runtime, which starts without a watch or reader.
            this.Runtime = new RuntimeSource();
        }

        /// <summary>
        /// Settable so the exclusions fast path in ConfigureAsync can swap the snapshot under gate.
        /// </summary>
        internal SourceSnapshot Snapshot { get; set; }
        internal RuntimeSource Runtime { get; }
    }

    /// <summary>
    /// A watch, the targets it watches and the task that routes what it reports.
    /// </summary>
    private sealed class RuntimeSource
    {
        internal ISourceWatch? Watch;
        internal Task? Reader;

        /// <summary>
        /// Clearing the fields makes a second call do nothing; Targets is left as it is.
        /// </summary>
        internal async Task CloseAsync()
        {
            if (Watch is not null)
            {
                await Watch.DisposeAsync().ConfigureAwait(false);
            }
            if (Reader is not null)
            {
                await Reader.ConfigureAwait(false);
            }
            Watch = null;
            Reader = null;
        }

        /// <summary>
        /// Starts empty, so the first WatchAsync asks for exactly the targets it is given.
        /// </summary>
        internal HashSet<WatchTarget> Targets = [];
    }
}
