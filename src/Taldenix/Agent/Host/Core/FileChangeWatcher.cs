/*
 * Watches a set of directory roots and turns file-system notifications into serialized, debounced
 * calls of the scan callback. Each root gets a recursive FileSystemWatcher when it exists, plus a
 * non-recursive sentinel on its nearest existing ancestor, so the root itself appearing or
 * vanishing is noticed. Event handlers only mark roots stale and push a hint into a capacity-one
 * channel. A single background worker drains hints, waits until a 150 ms interval passes with no
 * new hint, re-arms any root whose watchers no longer match the disk, then runs the scan. The gate
 * lock guards watcher replacement, and DisposeAsync stops the worker before releasing watchers.
 */
#nullable enable
using System.IO;
using System.Threading.Channels;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Observes configured roots and coalesces platform events into 1 scan.
/// </summary>
internal sealed class FileChangeWatcher : IAsyncDisposable
{
    /// <summary>
    /// The worker keeps delaying by this much until a whole interval passes with no new hint, so a
    /// burst of events yields one scan.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(150);
    private readonly RootWatch[] roots;
    private readonly Func<CancellationToken, Task> scan;
    /// <summary>
    /// With capacity one and DropWrite, any number of pending hints collapse into one; a failed
    /// TryWrite on a full channel is harmless because a scan is already owed.
    /// </summary>
    private readonly Channel<bool> hints = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    private readonly CancellationTokenSource stopping = new();
    private readonly Lock gate = new();
    private readonly Task worker;
    /// <summary>
    /// Set to 1 by the first DisposeAsync; after that Signal writes no more hints, and the
    /// Interlocked exchange lets only that first call do the teardown.
    /// </summary>
    private int closed;
    /// <summary>
    /// Set by a watcher Error event to force every root to be re-armed on the next pass, not only
    /// stale ones.
    /// </summary>
    private int rearmAll;

    internal IReadOnlyList<(string Path, bool Recursive)> Watches
    {
        get
        {
            lock (this.gate)
            {
                // Snapshot is taken under the gate so it cannot interleave with Arm replacing a
                // root's watchers.
                return [.. this.roots.SelectMany(watch => watch.Describe())];
            }
        }
    }

    internal FileChangeWatcher(IEnumerable<string> paths, Func<CancellationToken, Task> scan)
    {
        ArgumentNullException.ThrowIfNull(paths);
        this.scan = scan;
        // Paths are made absolute, resolved by PathRules, and de-duplicated ordinally, so two
        // spellings that resolve to the same string share one RootWatch.
        this.roots = [.. paths.Select(path => PathRules.Current.Resolve(Path.GetFullPath(path))).Distinct(StringComparer.Ordinal).Select(root => new RootWatch(root))];
        try
        {
            lock (this.gate)
            {
                foreach (RootWatch watch in this.roots)
                {
                    Arm(watch);
                }
            }
        }
        catch
        {
            // No worker exists yet, so a failed arm must release every root's watchers and dispose
            // the token source here before rethrowing.
            foreach (RootWatch watch in this.roots)
            {
                watch.Release();
            }
            this.stopping.Dispose();
            throw;
        }
        // The worker starts without the caller's ExecutionContext, so the constructing code's
        // AsyncLocal values do not flow into the long-lived loop; SuppressFlow is only called when
        // flow is not already suppressed, because suppressing twice throws.
        if (ExecutionContext.IsFlowSuppressed())
        {
            this.worker = Task.Run(this.RunAsync);
        }
        else
        {
            using (ExecutionContext.SuppressFlow())
            {
                this.worker = Task.Run(this.RunAsync);
            }
        }
        // Queues an initial hint so the worker performs one scan at startup.
        Signal();
    }

    /// <summary>
    /// Must run under the gate. Example: for root /a/b/c where only /a exists, it creates no
    /// recursive watcher and a sentinel on /a; it throws only when neither watcher could be made.
    /// </summary>
    private void Arm(RootWatch watch)
    {
        watch.Release();
        // Cleared before arming, so a structural event arriving during arming marks the root stale
        // again for the next pass.
        watch.MarkCurrent();
        string root = watch.Root;
        if (Directory.Exists(root))
        {
            watch.Recursive = Create(watch, root, recursive: true);
        }
        string? parent = NearestAncestor(root);
        if (parent is not null)
        {
            watch.Sentinel = Create(watch, parent, recursive: false);
            watch.SentinelDirectory = parent;
        }
        if (watch.Recursive is null && watch.Sentinel is null)
        {
            throw new IOException("No observable ancestor of " + root + " exists.");
        }
    }

    /// <summary>
    /// Starts at the root's parent, so it never returns the root itself; returns null when no
    /// ancestor exists, as for a filesystem root.
    /// </summary>
    private static string? NearestAncestor(string root)
    {
        for (string? parent = Path.GetDirectoryName(root); parent is not null; parent = Path.GetDirectoryName(parent))
        {
            if (Directory.Exists(parent))
            {
                return parent;
            }
        }
        return null;
    }

    private FileSystemWatcher Create(RootWatch watch, string directory, bool recursive)
    {
        FileSystemWatcher watcher = new(directory)
        {
            IncludeSubdirectories = recursive,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        try
        {
            // Events from the non-recursive sentinel count as structural, so a create, delete or
            // rename touching the root forces re-arming; the same events from the recursive
            // watcher only request a scan.
            watcher.Created += (_, item) => Hint(watch, item.FullPath, structural: !recursive);
            watcher.Changed += (_, item) => Hint(watch, item.FullPath, structural: false);
            watcher.Deleted += (_, item) => Hint(watch, item.FullPath, structural: !recursive);
            watcher.Renamed += (_, item) =>
            {
                Hint(watch, item.FullPath, structural: !recursive);
                Hint(watch, item.OldFullPath, structural: !recursive);
            };
            // An error requests that all roots be re-armed, and it still queues a scan.
            watcher.Error += (_, _) =>
            {
                _ = Interlocked.Exchange(ref this.rearmAll, 1);
                Signal();
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch
        {
            watcher.Dispose();
            throw;
        }
    }

    /// <summary>
    /// IsWithin is called with the pair in both orders, so a scan is requested for paths under the
    /// root and also for paths the root lies under, such as a renamed ancestor; other sibling
    /// events are ignored.
    /// </summary>
    private void Hint(RootWatch watch, string path, bool structural)
    {
        bool inside = PathContainment.IsWithin(watch.Root, path);
        if (structural && inside)
        {
            watch.MarkStale();
        }
        if (inside || PathContainment.IsWithin(path, watch.Root))
        {
            Signal();
        }
    }

    private void Signal()
    {
        if (Volatile.Read(in this.closed) == 0)
        {
            _ = this.hints.Writer.TryWrite(true);
        }
    }

    /// <summary>
    /// Runs on the worker before each scan. A root is re-armed when all roots are flagged, when it
    /// is stale, when its existence no longer matches having a recursive watcher, or when its
    /// nearest ancestor changed. Example: a deleted root still holding a recursive watcher is
    /// re-armed with only a sentinel.
    /// </summary>
    private void Rearm()
    {
        // The exchange clears the flag, so one error causes one full pass.
        bool all = Interlocked.Exchange(ref this.rearmAll, 0) != 0;
        lock (this.gate)
        {
            foreach (RootWatch watch in this.roots)
            {
                if (all || watch.IsStale
                    || Directory.Exists(watch.Root) != (watch.Recursive is not null)
                    || !string.Equals(NearestAncestor(watch.Root), watch.SentinelDirectory, StringComparison.Ordinal))
                {
                    try
                    {
                        Arm(watch);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
                    {
                        // The root stays stale so the next pass retries it, and the remaining
                        // roots are still re-armed; other exception types escape to RunAsync and
                        // skip that scan.
                        watch.MarkStale();
                        Serilog.Log.Warning("File change watch of {Path} could not be armed ({ErrorDetails})", watch.Root, LiveDiagnostics.ExceptionText(error));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scans never overlap because each one is awaited inside this single reader loop, which ends
    /// when the channel completes or the token is cancelled.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            // Reading first consumes a capacity-1 hint reserved during startup.
            while (await this.hints.Reader.WaitToReadAsync(this.stopping.Token).ConfigureAwait(false))
            {
                while (this.hints.Reader.TryRead(out _)) { }
                bool rearrived;
                // Example: hints at 0, 100 and 200 ms keep extending the wait, and the scan begins
                // after the first 150 ms delay in which nothing arrived.
                do
                {
                    await Task.Delay(Debounce, this.stopping.Token).ConfigureAwait(false);
                    rearrived = false;
                    while (this.hints.Reader.TryRead(out _))
                    {
                        rearrived = true;
                    }
                } while (rearrived);
                try
                {
                    Rearm();
                    // Hints arriving during the scan stay in the channel and cause one further
                    // cycle afterwards.
                    await this.scan(this.stopping.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (this.stopping.IsCancellationRequested)
                {
                    return;
                }
                catch (ObjectDisposedException) when (Volatile.Read(in this.closed) != 0)
                {
                    // A disposed object after closing began is treated as shutdown, not as a scan
                    // failure.
                    return;
                }
                catch (Exception error)
                {
                    // Other failures are logged and the loop keeps waiting, so one bad scan does
                    // not stop watching.
                    Serilog.Log.Warning("File change refresh failed ({ErrorDetails})", LiveDiagnostics.ExceptionText(error));
                }
            }
        }
        catch (OperationCanceledException) when (this.stopping.IsCancellationRequested) { }
    }

    /// <summary>
    /// Order matters: closed is set first so handlers stop signalling, the channel completes and
    /// the token is cancelled to end the worker, and watchers are released only after the worker
    /// has finished, so Rearm cannot run during release. Later calls just await the worker.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref this.closed, 1) != 0)
        {
            await this.worker.ConfigureAwait(false);
            return;
        }
        _ = this.hints.Writer.TryComplete();
        await this.stopping.CancelAsync().ConfigureAwait(false);
        await this.worker.ConfigureAwait(false);
        lock (this.gate)
        {
            foreach (RootWatch watch in this.roots)
            {
                watch.Release();
            }
        }
        this.stopping.Dispose();
    }

    /// <summary>
    /// Watcher properties are only changed under the outer gate, while the stale flag is written
    /// from event threads with volatile access.
    /// </summary>
    private sealed class RootWatch(string root)
    {
        private int stale;
        internal string Root { get; } = root;
        internal FileSystemWatcher? Recursive { get; set; }
        internal FileSystemWatcher? Sentinel { get; set; }
        internal string? SentinelDirectory { get; set; }
        internal bool IsStale => Volatile.Read(ref this.stale) != 0;

        internal void MarkStale() => Volatile.Write(ref this.stale, 1);
        internal void MarkCurrent() => Volatile.Write(ref this.stale, 0);

        internal IEnumerable<(string Path, bool Recursive)> Describe()
        {
            if (this.Recursive is not null) yield return (this.Root, true);
            if (this.SentinelDirectory is not null) yield return (this.SentinelDirectory, false);
        }

        internal void Release()
        {
            this.Recursive?.Dispose();
            this.Sentinel?.Dispose();
            this.Recursive = null;
            this.Sentinel = null;
            this.SentinelDirectory = null;
        }
    }
}
