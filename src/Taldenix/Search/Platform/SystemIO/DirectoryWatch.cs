/*
 * Turns filesystem and volume notifications for a set of watch targets into a stream of source
 * hints. The constructor subscribes to volume changes, arms FileSystemWatcher instances and starts
 * a background maintenance loop. Watcher and volume callbacks push Change, Reconcile or Degrade
 * hints through Emit, and request rebuilds through the rearm channel. The loop rebuilds watchers
 * under watchGate and sends Reconcile for targets whose own directory gained a watcher. ReadAsync
 * yields hints until DisposeAsync stops the loop, releases the watchers and completes the hint
 * channel.
 */
using System.IO;
using System.Threading.Channels;

namespace Taldenix.Search.Platform.SystemIO;

internal sealed class DirectoryWatch : ISourceWatch, IAsyncDisposable
{
    private const string LostCoverage = "Filesystem notifications lost coverage.";
    /// <summary>
    /// gate guards disposed and the hint writer, so nothing is written once disposal starts;
    /// watchGate separately guards watchers, lost and retired.
    /// </summary>
    private readonly object gate = new();
    private readonly IReadOnlyList<WatchTarget> targets;
    private readonly Func<string, string, bool> contains;
    private readonly IDisposable? volumes;
    /// <summary>
    /// Unbounded, so Emit neither blocks nor drops while not disposed; the channel is configured
    /// for a single reader.
    /// </summary>
    private readonly Channel<SourceHint> hints = Channel.CreateUnbounded<SourceHint>(new UnboundedChannelOptions
    {
        SingleReader = true,
        AllowSynchronousContinuations = false
    });
    /// <summary>
    /// Capacity one with DropWrite coalesces requests: any burst of TryWrite calls leaves at most
    /// one queued item, so a burst causes at most one extra rebuild pass.
    /// </summary>
    private readonly Channel<bool> rearm = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.DropWrite
    });
    private readonly Task maintenance;
    private readonly object watchGate = new();
    /// <summary>
    /// Keyed by full path and recursion flag, so a target directory and a non-recursive ancestor
    /// watch are separate entries.
    /// </summary>
    private readonly Dictionary<(string Path, bool Recursive), FileSystemWatcher> watchers = new();
    /// <summary>
    /// Paths whose watcher raised Error since the last maintenance pass; they label the next
    /// Reconcile hints and are then cleared.
    /// </summary>
    private readonly HashSet<string> lost = new(StringComparer.Ordinal);
    /// <summary>
    /// Watchers taken out by their own Error handler; they are disposed at the start of the next
    /// maintenance pass or during disposal.
    /// </summary>
    private readonly List<FileSystemWatcher> retired = [];
    private bool disposed;

    internal DirectoryWatch(
        IReadOnlyList<WatchTarget> targets,
        Func<string, string, bool> contains,
        Func<Action, Action, IDisposable> watchVolumes)
    {
        this.targets = targets;
        this.contains = contains;
        try
        {
            // The second callback reports that volume notifications failed, as one Degrade hint
            // per target.
            volumes = watchVolumes(VolumesChanged, () =>
            {
                foreach (WatchTarget target in targets)
                {
                    Emit(new SourceHint(SourceHintKind.Degrade, target.Locator,
                        "Volume notifications are unavailable."));
                }
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            foreach (WatchTarget target in targets)
            {
                Emit(new SourceHint(SourceHintKind.Degrade, target.Locator,
                    "Volume notifications are unavailable: " + exception.Message));
            }
        }

        // Arm reads and changes watchers, so it runs under watchGate; this first pass sends no
        // Reconcile hints.
        lock (watchGate)
        {
            Arm();
        }

        maintenance = MaintainAsync();
    }

    private void VolumesChanged()
    {
        foreach (WatchTarget target in targets)
        {
            Emit(new SourceHint(SourceHintKind.Reconcile, target.Locator, null));
        }

        // A volume change can add or remove directories, so watchers are rebuilt as well as
        // reconciled.
        rearm.Writer.TryWrite(true);
    }

    private void Changed(string locator)
    {
        Emit(new SourceHint(SourceHintKind.Change, locator, null));
        try
        {
            // A change at or above a target only forces a rearm when the target's existence no
            // longer matches whether it has a watcher, or while the target is missing, so the
            // watched ancestor moves down as intermediate folders appear and ordinary file edits
            // do not rebuild watchers.
            if (targets.Any(t => contains(locator, t.Locator) &&
                    (ExistenceChanged(t) || !Directory.Exists(Path.GetFullPath(t.Locator)))))
            {
                rearm.Writer.TryWrite(true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            rearm.Writer.TryWrite(true);
        }
    }

    /// <summary>
    /// True when the target's own key has a watcher but the directory is gone, or the directory
    /// exists without one, as when it was just created under a watched ancestor.
    /// </summary>
    private bool ExistenceChanged(WatchTarget target)
    {
        string full = Path.GetFullPath(target.Locator);
        bool watched;
        lock (watchGate)
        {
            watched = watchers.ContainsKey((full, target.Recursive));
        }

        return watched != Directory.Exists(full);
    }

    private async Task MaintainAsync()
    {
        // Runs one rebuild per queued item until DisposeAsync completes the rearm channel.
        await foreach (bool _ in rearm.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
            }

            var emitted = new List<SourceHint>();
            lock (watchGate)
            {
                foreach (FileSystemWatcher watcher in retired)
                {
                    watcher.Dispose();
                }

                retired.Clear();
                // current holds only watchers created in this pass, so Reconcile goes only to
                // targets whose own directory just gained a watcher.
                HashSet<(string Path, bool Recursive)> current = Arm();
                foreach (WatchTarget target in targets)
                {
                    string full = Path.GetFullPath(target.Locator);
                    if (current.Contains((full, target.Recursive)))
                    {
                        // The lost-coverage reason is attached only when lost holds the target's
                        // own full path; entries for ancestor paths are cleared below without any
                        // hint.
                        emitted.Add(new SourceHint(SourceHintKind.Reconcile, target.Locator,
                            lost.Contains(full) ? LostCoverage : null));
                    }
                }

                lost.Clear();
            }

            foreach (SourceHint hint in emitted)
            {
                Emit(hint);
            }
        }
    }

    private void Emit(SourceHint hint)
    {
        // Once disposed is set, late watcher or volume events are dropped rather than written to a
        // channel that is being completed.
        lock (gate)
        {
            if (!disposed)
            {
                hints.Writer.TryWrite(hint);
            }
        }
    }

    private HashSet<(string Path, bool Recursive)> Arm()
    {
        // Example: target /a/b/c with only /a existing gives just (/a, false); creating /a/b
        // raises Created, Changed sees the target still missing and requests a rearm, and the next
        // pass watches (/a/b, false).
        var wanted = new HashSet<(string Path, bool Recursive)>();
        foreach (WatchTarget target in targets)
        {
            string full = Path.GetFullPath(target.Locator);
            if (Directory.Exists(full))
            {
                wanted.Add((full, target.Recursive));
            }

            // The nearest existing ancestor is watched without recursion even when the target
            // exists, so the target's own creation, deletion or rename is seen.
            string? parent = Path.GetDirectoryName(full);
            while (parent is not null && !Directory.Exists(parent))
            {
                parent = Path.GetDirectoryName(parent);
            }

            if (parent is not null)
            {
                wanted.Add((parent, false));
            }
        }

        // ToArray snapshots the keys because the dictionary cannot be modified while it is
        // enumerated.
        foreach ((string Path, bool Recursive) entry in watchers.Keys
                     .Where(k => !wanted.Contains(k)).ToArray())
        {
            watchers[entry].Dispose();
            watchers.Remove(entry);
        }

        var current = new HashSet<(string Path, bool Recursive)>();
        foreach ((string Path, bool Recursive) entry in wanted)
        {
            if (watchers.ContainsKey(entry))
            {
                continue;
            }

            FileSystemWatcher? watcher = null;
            try
            {
                watcher = new FileSystemWatcher(entry.Path)
                {
                    IncludeSubdirectories = entry.Recursive,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                        NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite |
                        NotifyFilters.Security
                };
                watcher.Created += (_, e) => Changed(e.FullPath);
                watcher.Changed += (_, e) => Changed(e.FullPath);
                watcher.Deleted += (_, e) => Changed(e.FullPath);
                watcher.Renamed += (_, e) =>
                {
                    Changed(e.OldFullPath);
                    Changed(e.FullPath);
                };
                // failed pins this instance so the handler removes it only while it is still
                // registered for its key; a replacement under the same key is left alone.
                FileSystemWatcher failed = watcher;
                watcher.Error += (_, _) =>
                {
                    lock (watchGate)
                    {
                        if (watchers.TryGetValue(entry, out FileSystemWatcher? registered) &&
                            ReferenceEquals(registered, failed))
                        {
                            watchers.Remove(entry);
                            retired.Add(failed);
                        }

                        lost.Add(entry.Path);
                    }

                    rearm.Writer.TryWrite(true);
                };
                watcher.EnableRaisingEvents = true;
                watchers.Add(entry, watcher);
                current.Add(entry);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or ArgumentException)
            {
                // The key stays out of watchers, so a later rearm retries it; the Degrade hint
                // names the watched path, not the target locator.
                watcher?.Dispose();
                Emit(new SourceHint(SourceHintKind.Degrade, entry.Path,
                    "Filesystem notifications are unavailable."));
            }
        }

        return current;
    }

    public async IAsyncEnumerable<SourceHint> ReadAsync([System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        await foreach (SourceHint hint in hints.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return hint;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // After this block no Emit writes, and the maintenance loop stops once it reaches its next
        // item.
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            rearm.Writer.TryComplete();
        }

        // Waiting for the loop first keeps a rebuild in progress from creating watchers after the
        // cleanup below.
        await maintenance.ConfigureAwait(false);
        volumes?.Dispose();
        lock (watchGate)
        {
            foreach (FileSystemWatcher watcher in watchers.Values.Concat(retired))
            {
                watcher.Dispose();
            }

            watchers.Clear();
            retired.Clear();
        }

        // Completed last, so ReadAsync ends only after the remaining hints are read.
        hints.Writer.TryComplete();
    }
}
