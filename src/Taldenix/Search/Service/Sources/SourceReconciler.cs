/*
 * Reconciles the stored index of one registered source with what the filesystem currently shows,
 * turning root, directory and file work items into more queued work or into stored writes.
 * RunAsync dispatches each item: root work checks the root and seeds directory or repository work,
 * directory work lists one level and queues children and stale stored files, and file work
 * captures or removes a single file. Exclusion changes come in through ExclusionsAsync, which
 * requeues affected stored files, repositories and re-included directories. Git checkouts found on
 * the way become repository work instead of being walked here. Mount state per source is cached
 * across calls behind a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Sources;

internal sealed class SourceReconciler
{
    private ISourceFileSystem files;
    private ServiceOwnedPaths owned;
    private SourceWrites writes;
    private GitReconciler git;
    private SourceWork work;
    private SourceProblems problems;
    /// <summary>
    /// Mount state per source, keyed by source id and root path; every read and insert goes through
    /// Mounts, which locks this dictionary.
    /// </summary>
    private readonly Dictionary<string, SourceMounts> mounts =
        new Dictionary<string, SourceMounts>(StringComparer.Ordinal);

    public SourceReconciler(ISourceFileSystem files, ServiceOwnedPaths owned, SourceWrites writes,
        GitReconciler git, SourceWork work, SourceProblems problems)
    {
        this.files = files;
        this.owned = owned;
        this.writes = writes;
        this.git = git;
        this.work = work;
        this.problems = problems;
    }

    /// <summary>
    /// Only the three plain kinds are handled here; any other work item type, repository work
    /// included, throws ArgumentException.
    /// </summary>
    internal Task RunAsync(SourceSnapshot source, SourceWorkItem item, CancellationToken token)
    {
        if (item is RootWork) return RootAsync(source, token);
        if (item is DirectoryWork directory) return DirectoryAsync(source, directory.Directory, token);
        if (item is FileWork file) return FileAsync(source, file.Locator, token);
        throw new ArgumentException("The item is not plain source work.", nameof(item));
    }

    private async Task RootAsync(SourceSnapshot source, CancellationToken token)
    {
        SourceRegistration registration = source.Registration;
        Guid sourceId = registration.SourceId;
        string root = registration.RootPath;
        PathProbe probe = await files.ProbeAsync(root, token).ConfigureAwait(false);
        // A root that is a symbolic link is probed again at the locator the first probe reported,
        // so the kind checked below comes from that second probe; a null path from it records a
        // problem against the root and stops.
        if (probe.Path?.Kind == SourceEntryKind.SymbolicLink)
            probe = await files.ProbeAsync(probe.Path.Locator, token).ConfigureAwait(false);
        SourcePath? path = probe.Path;
        if (path == null)
        {
            await problems.SetAsync(sourceId, root, probe.Reason ?? "A source location is unavailable.", token)
                .ConfigureAwait(false);
            return;
        }
        // A usable root clears any earlier problem recorded on it before work is queued.
        await problems.SetAsync(sourceId, root, null, token).ConfigureAwait(false);
        Mounts(source).Observe(path, null);
        SourceSelection selection = new SourceSelection(files, owned, registration);
        // Every stored repository is requeued on each root pass.
        foreach (string repository in await git.StoredRepositoriesAsync(source, token).ConfigureAwait(false))
            work.Add(new RepositoryWork(sourceId, repository), SourceWorkOrigin.Listing);
        // Stored plain paths that lie outside the current root are queued so FileAsync can remove
        // them.
        foreach (string stored in await writes.PlainPathsAsync(sourceId, token).ConfigureAwait(false))
            if (!files.Contains(root, stored))
                work.Add(new FileWork(sourceId, stored), SourceWorkOrigin.Listing);
        // A root that is a single file needs no listing or checkout search and is queued as file
        // work under its own path.
        if (path.Kind == SourceEntryKind.File)
        {
            work.Add(new FileWork(sourceId, root), SourceWorkOrigin.Listing);
            return;
        }
        // An excluded root skips checkout discovery and is listed as a plain directory; otherwise,
        // if the root or any ancestor holds a .git entry, the whole source becomes repository work
        // for that checkout.
        string? containing = selection.Excludes(root, root, true) ? null :
            await FindContainingCheckoutAsync(root, token).ConfigureAwait(false);
        work.Add(containing == null ? (SourceWorkItem)new DirectoryWork(sourceId, root) :
            new RepositoryWork(sourceId, containing), SourceWorkOrigin.Listing);
    }

    internal async Task ExclusionsAsync(SourceSnapshot before, SourceSnapshot source, CancellationToken token)
    {
        SourceRegistration registration = source.Registration;
        Guid sourceId = registration.SourceId;
        string root = registration.RootPath;
        SourceExclusions previous = before.Registration.Exclusions;
        SourceExclusions current = registration.Exclusions;
        SourceSelection selection = new SourceSelection(files, owned, registration);
        // Only newly added directory or extension exclusions rescan stored files. Removed
        // directory exclusions are handled by the loop below; a removed extension exclusion never
        // comes here, as the monitor rebuilds the whole source for it.
        if (current.Directories.Except(previous.Directories, StringComparer.Ordinal).Any() ||
            current.FileExtensions.Except(previous.FileExtensions, StringComparer.Ordinal).Any())
        {
            // Each stored plain file that the new rules now exclude is queued, and FileAsync then
            // removes it on seeing the exclusion.
            foreach (string stored in await writes.PlainPathsAsync(sourceId, token).ConfigureAwait(false))
                if (selection.Excludes(stored, root, false))
                    work.Add(new FileWork(sourceId, stored), SourceWorkOrigin.Event);
            // All stored repositories are requeued whichever rule was added, and the git side is
            // told about the exclusion afterwards.
            foreach (string repository in await git.StoredRepositoriesAsync(source, token).ConfigureAwait(false))
                work.Add(new RepositoryWork(sourceId, repository), SourceWorkOrigin.Event);
            await git.ExcludedAsync(source, token).ConfigureAwait(false);
        }
        foreach (string entry in previous.Directories.Except(current.Directories, StringComparer.Ordinal))
        {
            // Removed entries may be relative to the root: entry build under root /src resolves to
            // /src/build, while a fully qualified entry is used as it stands.
            string directory = Path.IsPathFullyQualified(entry) ? entry : Path.Combine(root, entry);
            // The directory is relisted only when it lies inside the root, is not covered by a git
            // view and is not still excluded by another rule; the git side hears of every removed
            // entry either way, as written.
            if (files.Contains(root, directory) && !git.InView(sourceId, directory) &&
                !selection.Excludes(directory, root, true))
                work.Add(new DirectoryWork(sourceId, directory), SourceWorkOrigin.Listing);
            await git.IncludedAsync(source, entry, token).ConfigureAwait(false);
        }
    }

    private async Task DirectoryAsync(SourceSnapshot source, string directory, CancellationToken token)
    {
        SourceRegistration registration = source.Registration;
        Guid sourceId = registration.SourceId;
        string root = registration.RootPath;
        SourceSelection selection = new SourceSelection(files, owned, registration);
        // Exclusion only skips directories that do not contain the root, so the root itself is
        // listed even when a rule matches it.
        if (!files.Contains(directory, root) && selection.Excludes(directory, root, true)) return;
        SourceMounts sourceMounts = Mounts(source);
        // A directory inside a filesystem known to be unavailable gets a problem and nothing
        // stored is touched, so files are not dropped only because their mount is gone.
        IReadOnlyList<string> unavailable = await sourceMounts.UnavailableAsync(directory, token).ConfigureAwait(false);
        if (unavailable.Any(path => files.Contains(path, directory)))
        {
            await problems.SetAsync(sourceId, directory, "A source filesystem is unavailable.", token).ConfigureAwait(false);
            return;
        }
        PathProbe probe = await files.ProbeAsync(directory, token).ConfigureAwait(false);
        // A directory that vanished or became another kind requeues all its stored files, and each
        // FileAsync call decides removal from its own probe.
        if (probe.State == PathProbeState.Missing ||
            (probe.Path != null && probe.Path.Kind != SourceEntryKind.Directory))
        {
            await QueueStoredAsync(sourceId, directory, SourceWorkOrigin.Listing, token).ConfigureAwait(false);
            return;
        }
        SourcePath? observed = probe.Path;
        // A null path without Missing means the probe could not decide; the reason is recorded and
        // stored files are left alone.
        if (observed == null)
        {
            await problems.SetAsync(sourceId, directory, probe.Reason ?? "A source location is unavailable.", token)
                .ConfigureAwait(false);
            return;
        }
        // A non-root directory holding .git becomes repository work, and its stored plain files
        // are requeued so FileAsync removes the ones a git view covers.
        if (!files.Contains(directory, root) &&
            (await files.ProbeAsync(Path.Combine(directory, ".git"), token)
                .ConfigureAwait(false)).State == PathProbeState.Present)
        {
            work.Add(new RepositoryWork(sourceId, directory), SourceWorkOrigin.Listing);
            await QueueStoredAsync(sourceId, directory, SourceWorkOrigin.Listing, token).ConfigureAwait(false);
            return;
        }
        DirectoryInventory inventory = await files.ListAsync(directory, token).ConfigureAwait(false);
        // An incomplete listing keeps its reason as a problem; a complete one clears it.
        await problems.SetAsync(sourceId, directory,
                inventory.Complete ? null : inventory.Reason ?? "A source location is unavailable.", token)
            .ConfigureAwait(false);
        IReadOnlyList<StoredFile> stored = await writes.PlainFilesUnderAsync(sourceId, directory, token)
            .ConfigureAwait(false);
        Dictionary<string, StoredFile> storedByPath = stored.ToDictionary(file => file.Path, StringComparer.Ordinal);
        HashSet<string> listed = new HashSet<string>(StringComparer.Ordinal);
        HashSet<string> excluded = new HashSet<string>(StringComparer.Ordinal);
        List<string> checkouts = new List<string>();
        foreach (SourcePath entry in inventory.Entries)
        {
            string name = Path.GetFileName(entry.Locator);
            // The .git entry itself is never indexed or counted as listed.
            if (name == ".git") continue;
            // Owned and excluded entries are remembered as excluded names; every kind except File
            // is checked against the rules as a directory.
            if (owned.Contains(entry.Locator) || selection.Excludes(entry.Locator, root, entry.Kind != SourceEntryKind.File))
                excluded.Add(name);
            else if (unavailable.Any(path => files.Contains(path, entry.Locator)))
                listed.Add(name);
            else if (entry.Kind == SourceEntryKind.Directory || entry.Kind == SourceEntryKind.File)
            {
                // Mount state records the entry against this directory's observed path; symbolic
                // links and other kinds skip all of this and are neither listed nor excluded.
                sourceMounts.Observe(entry, observed);
                if (entry.Kind == SourceEntryKind.Directory)
                {
                    // A subdirectory with its own .git is handed to repository work, and its name
                    // goes into checkouts so stored plain files beneath it are requeued below.
                    PathProbe child = await files.ProbeAsync(Path.Combine(entry.Locator, ".git"), token)
                        .ConfigureAwait(false);
                    if (child.State == PathProbeState.Present)
                    {
                        work.Add(new RepositoryWork(sourceId, entry.Locator), SourceWorkOrigin.Listing);
                        checkouts.Add(name);
                    }
                    else work.Add(new DirectoryWork(sourceId, entry.Locator), SourceWorkOrigin.Listing);
                    listed.Add(name);
                    continue;
                }
                listed.Add(name);
                // A file whose stored record is present and matches both byte length and last
                // write ticks is skipped; a stored 120-byte file now listed at 121 bytes is
                // requeued.
                if (storedByPath.TryGetValue(entry.Locator, out StoredFile? storedFile) && !storedFile.Missing &&
                    storedFile.ByteLength == entry.ByteLength &&
                    storedFile.ModifiedTicks == entry.LastWrite?.UtcTicks)
                    continue;
                work.Add(new FileWork(sourceId, entry.Locator), SourceWorkOrigin.Listing);
            }
        }
        // Stored files are matched by the first segment of their path below this directory: for
        // /r/a/b/c.txt in /r/a that is b. With a complete listing a file is requeued when b was
        // not listed or is now a checkout; with an incomplete one only when b is excluded.
        foreach (StoredFile file in stored)
        {
            string top = files.RelativeName(directory, file.Path).Split('/')[0];
            if (inventory.Complete ? !listed.Contains(top) || checkouts.Contains(top) : excluded.Contains(top))
                work.Add(new FileWork(sourceId, file.Path), SourceWorkOrigin.Listing);
        }
    }

    private async Task FileAsync(SourceSnapshot source, string locator, CancellationToken token)
    {
        SourceRegistration registration = source.Registration;
        Guid sourceId = registration.SourceId;
        string root = registration.RootPath;
        SourceSelection selection = new SourceSelection(files, owned, registration);
        // A root that is itself a file is named by its file name, as it has no path relative to
        // itself.
        bool rootFile = Same(root, locator);
        // Files owned by the service, outside the root, excluded, inside any .git directory or
        // covered by a git view are removed from the plain index with false, without touching the
        // disk.
        if (owned.Contains(locator) || !files.Contains(root, locator) ||
            selection.Excludes(locator, root, false) || InGitDirectory(root, locator) ||
            git.InView(sourceId, locator))
        {
            await writes.PlainGoneAsync(source, locator, false, token).ConfigureAwait(false);
            return;
        }
        PathProbe probe = await files.ProbeAsync(locator, token).ConfigureAwait(false);
        switch (probe.State)
        {
            // An unavailable probe leaves the stored state as it is.
            case PathProbeState.Unavailable:
                return;
            case PathProbeState.Missing:
                // A missing file is removed only while the root is present and no unavailable
                // mount contains the path; stored files under the locator are then requeued, in
                // case it was a directory.
                if ((await files.ProbeAsync(root, token).ConfigureAwait(false)).State != PathProbeState.Present ||
                    (await Mounts(source).UnavailableAsync(locator, token)
                        .ConfigureAwait(false)).Any(path => files.Contains(path, locator)))
                    return;
                await writes.PlainGoneAsync(source, locator, true, token).ConfigureAwait(false);
                await QueueStoredAsync(sourceId, locator, SourceWorkOrigin.Event, token)
                    .ConfigureAwait(false);
                return;
        }
        SourceEntryKind? kind = probe.Path?.Kind;
        // A path that became a directory is relisted as directory work and its plain file entry
        // removed.
        if (kind == SourceEntryKind.Directory)
        {
            work.Add(new DirectoryWork(sourceId, locator), SourceWorkOrigin.Listing);
            await writes.PlainGoneAsync(source, locator, true, token).ConfigureAwait(false);
            return;
        }
        // Any other present kind, or a present probe without a path, is removed.
        if (kind != SourceEntryKind.File)
        {
            await writes.PlainGoneAsync(source, locator, true, token).ConfigureAwait(false);
            return;
        }
        CapturedFile captured;
        try
        {
            // The captured file is named relative to the root, or by its own file name when it is
            // the root.
            captured = await SourceCapture.ReadAsync(files, probe.Path!,
                rootFile ? Path.GetFileName(locator) : files.RelativeName(root, locator), token)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
            error is SourceChangedException)
        {
            // Read failures and a file changing during capture keep the stored entry unchanged,
            // and no retry is queued here.
            return;
        }
        await writes.PlainFileAsync(source, captured, token).ConfigureAwait(false);
    }

    private async Task QueueStoredAsync(Guid sourceId, string directory,
        SourceWorkOrigin origin, CancellationToken token)
    {
        // Every stored plain file under the path is queued with the origin the caller passes.
        foreach (StoredFile file in await writes.PlainFilesUnderAsync(sourceId, directory, token)
            .ConfigureAwait(false))
            work.Add(new FileWork(sourceId, file.Path), origin);
    }

    private SourceMounts Mounts(SourceSnapshot source)
    {
        // The key joins source id and root path with a newline, so a source whose root changes
        // starts with fresh mount state.
        string key = source.Registration.SourceId.ToString("D") + "\n" + source.Registration.RootPath;
        lock (mounts)
        {
            // Lookup and creation happen under one lock so concurrent items of a source get the
            // same instance.
            if (!mounts.TryGetValue(key, out SourceMounts? value)) mounts[key] = value = new SourceMounts(files, null);
            return value;
        }
    }

    private bool InGitDirectory(string root, string locator)
    {
        // True when any segment below the root is exactly .git: /r/x/.git/config relative to /r
        // splits into x, .git and config. The root itself never counts.
        return !Same(root, locator) &&
            files.RelativeName(root, locator).Split('/').Contains(".git", StringComparer.Ordinal);
    }

    private bool Same(string left, string right)
    {
        // Two paths are the same when each contains the other.
        return files.Contains(left, right) && files.Contains(right, left);
    }

    private async Task<string?> FindContainingCheckoutAsync(string root, CancellationToken token)
    {
        // Walks from the root up through each ancestor until Path.GetDirectoryName returns null,
        // returning the first directory with a .git entry; an unavailable probe throws, so root
        // work fails instead of listing a checkout as plain files.
        for (string? directory = root; directory != null; directory = Path.GetDirectoryName(directory))
        {
            PathProbe probe = await files.ProbeAsync(Path.Combine(directory, ".git"), token).ConfigureAwait(false);
            if (probe.State == PathProbeState.Present) return directory;
            if (probe.State == PathProbeState.Unavailable)
                throw new IOException("Git discovery is unavailable for this source.");
        }
        return null;
    }
}
