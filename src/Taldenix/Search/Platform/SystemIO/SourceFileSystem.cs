/*
 * Supplies the shared half of a source filesystem: derived classes provide probing, opening,
 * path-key normalization, volume watching and execution permission, and the base wraps them as
 * task-returning operations. Listing probes each directory entry and reports whether the inventory
 * is complete. Containment compares normalized path keys, and watching builds a DirectoryWatch
 * from that containment test and the derived volume watcher.
 */
using System.IO;

namespace Taldenix.Search.Platform.SystemIO;

public abstract class SourceFileSystem : ISourceFileSystem
{
    protected abstract PathProbe Probe(string locator);
    protected abstract Stream OpenRegular(string locator);
    protected abstract string PathKey(string locator);
    protected abstract IDisposable WatchVolumes(Action changed, Action failed);

    public Task<PathProbe> ProbeAsync(string locator, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // I/O and access errors become an Unavailable probe instead of a faulted task;
        // cancellation and other exceptions propagate directly.
        try
        {
            return Task.FromResult(Probe(locator));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new PathProbe(PathProbeState.Unavailable, null,
                "The filesystem entry is unavailable: " + exception.Message));
        }
    }

    public async Task<DirectoryInventory> ListAsync(string directory, CancellationToken cancellationToken = default)
    {
        var entries = new List<SourcePath>();
        string? reason = null;
        try
        {
            // An entry whose probe has no path marks the listing incomplete, keeping the last such
            // reason; an enumeration error keeps the entries gathered so far and also marks it
            // incomplete.
            foreach (string locator in Directory.EnumerateFileSystemEntries(directory))
            {
                PathProbe probe = await ProbeAsync(locator, cancellationToken).ConfigureAwait(false);
                if (probe.Path is not null)
                {
                    entries.Add(probe.Path);
                }
                else
                {
                    reason = probe.Reason ?? "An entry changed during enumeration.";
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            reason = "The directory could not be completely read: " + exception.Message;
        }

        return new DirectoryInventory(entries, reason is null, reason);
    }

    public Task<Stream> OpenReadAsync(string locator, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // OpenRegular runs synchronously, so its exceptions reach the caller directly rather than
        // inside the returned task.
        return Task.FromResult(OpenRegular(locator));
    }

    /// <summary>
    /// Example: root /src and locator /src/lib/a.cs give lib/a.cs, with forward slashes on every
    /// platform.
    /// </summary>
    public string RelativeName(string root, string locator)
        => Path.GetRelativePath(root, locator).Replace(Path.DirectorySeparatorChar, '/');

    public bool Contains(string root, string locator)
    {
        // The separator check stops a sibling that shares a prefix from matching: with root /src,
        // /src/a matches but /srcx does not; a root such as / keeps its separator after trimming
        // and is used as the prefix unchanged.
        string container = Path.TrimEndingDirectorySeparator(PathKey(root));
        string target = Path.TrimEndingDirectorySeparator(PathKey(locator));
        return target == container ||
            target.StartsWith(Path.EndsInDirectorySeparator(container)
                ? container
                : container + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    public Task<ISourceWatch> WatchAsync(IReadOnlyList<WatchTarget> targets, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // DirectoryWatch uses Contains to decide whether a change lies at or above a target.
        return Task.FromResult<ISourceWatch>(new DirectoryWatch(targets, Contains, WatchVolumes));
    }

    public abstract void AllowExecution(string locator);

    protected static string FullPath(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
