using System.IO;

using Serilog;

using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Links;

/// <summary>What an owner's transcript resolves its file links against: its project, its session and the index of its root.</summary>
internal sealed record OwnerFiles(Guid ProjectId, Guid? SessionId, IFileScope Scope, WorkspaceFileIndex Index);

/// <summary>
/// The file names under one workspace root, listed through the owner's file scope and kept
/// current by a watch on the root. Names are held relative to the root; files of the scope's
/// other roots are held by their full path.
/// </summary>
internal sealed class WorkspaceFileIndex : IAsyncDisposable
{
    /// <summary>The index budget: listing stops once this many files are held.</summary>
    private const int Budget = 50_000;

    private readonly IFileScope scope;
    private readonly object gate = new();
    private readonly HashSet<string> relative = new(StringComparer.Ordinal);
    private readonly HashSet<string> outside = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> byName = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource stopping = new();
    private IFileWatch? watch;
    private IPluginRegistration? subscription;
    private volatile bool ready;

    private WorkspaceFileIndex(IFileScope scope, string root)
    {
        this.scope = scope;
        Root = root;
    }

    internal string Root { get; }

    /// <summary>True once the first listing has finished.</summary>
    internal bool IsReady => ready;

    /// <summary>Raised when the first listing finishes and whenever the watch reports a change.</summary>
    internal event EventHandler? FilesChanged;

    /// <summary>Starts watching the root and lists it in the background.</summary>
    internal static async Task<WorkspaceFileIndex> StartAsync(IFileScope scope, string root)
    {
        var index = new WorkspaceFileIndex(scope, root);
        try
        {
            index.watch = await scope.WatchAsync(new FileWatchRequest(root, FileWatchKind.Directory, IncludeSubdirectories: true)).ConfigureAwait(false);
            index.subscription = await index.watch.SubscribeAsync(index.OnWatchAsync).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Without a watch the index still answers from its listing.
            Log.Information("The file index of {Root} does not follow changes ({ErrorDetails})", root, exception.Message);
        }
        _ = index.RescanAsync();
        return index;
    }

    /// <summary>The relative names whose path ends with the given name, whole segments only.</summary>
    internal IReadOnlyList<string> Match(string name)
    {
        var wanted = Separators(name).Trim(Path.DirectorySeparatorChar);
        if (wanted.Length == 0) return [];
        lock (gate)
        {
            if (!byName.TryGetValue(Path.GetFileName(wanted), out var named)) return [];
            return named.Where(path => path.Length == wanted.Length
                ? path == wanted
                : path.EndsWith(wanted, StringComparison.Ordinal) && path[^(wanted.Length + 1)] == Path.DirectorySeparatorChar).ToList();
        }
    }

    /// <summary>Whether a name relative to the root is an indexed file.</summary>
    internal bool Holds(string relativePath)
    {
        lock (gate) return relative.Contains(Separators(relativePath));
    }

    /// <summary>Whether a full path beyond the root is an indexed file of another root.</summary>
    internal bool HoldsOutside(string fullPath)
    {
        lock (gate) return outside.Contains(Separators(fullPath));
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        if (subscription is not null) await subscription.DisposeAsync().ConfigureAwait(false);
        if (watch is not null) await watch.DisposeAsync().ConfigureAwait(false);
        stopping.Dispose();
    }

    private static string Separators(string path) =>
        path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

    private async Task RescanAsync()
    {
        var token = stopping.Token;
        var files = new List<string>();
        try
        {
            var snapshot = await scope.GetSnapshotAsync(token).ConfigureAwait(false);
            IEnumerable<string> roots = [Root, .. snapshot.Roots.Select(root => root.Path)];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var pending = new Queue<string>(roots.Where(root => seen.Add(root)));
            while (pending.Count > 0 && files.Count < Budget)
            {
                var directory = pending.Dequeue();
                IReadOnlyList<FileEntry> entries;
                // A folder the scope refuses or that vanished is skipped; the rest is still indexed.
                try { entries = await scope.ListAsync(directory, token).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { continue; }
                foreach (var entry in entries)
                {
                    if (entry.Kind == FileEntryKind.File) files.Add(entry.Path);
                    else if (entry.Kind == FileEntryKind.Directory && seen.Add(entry.Path)) pending.Enqueue(entry.Path);
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception)
        {
            Log.Warning("The file index of {Root} could not list it ({ErrorDetails})", Root, exception.Message);
        }
        lock (gate)
        {
            relative.Clear();
            outside.Clear();
            byName.Clear();
            foreach (var file in files) Add(file);
        }
        ready = true;
        FilesChanged?.Invoke(this, EventArgs.Empty);
    }

    private async ValueTask OnWatchAsync(FileWatchChanged change, CancellationToken cancellationToken)
    {
        if (change.Kind == FileChangeKind.RescanRequired || change.Snapshot.RequiresRescan)
        {
            await RescanAsync().ConfigureAwait(false);
            return;
        }
        if (change.OldPath is { } old) lock (gate) Remove(old);
        if (change.Path is not { } path) return;
        if (change.Kind == FileChangeKind.Deleted)
        {
            lock (gate) Remove(path);
        }
        else
        {
            FileEntry? entry;
            try { entry = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return; }
            if (entry is not { Kind: FileEntryKind.File }) return;
            lock (gate) Add(entry.Path);
        }
        FilesChanged?.Invoke(this, EventArgs.Empty);
    }

    // Called under the gate.
    private void Add(string path)
    {
        path = Separators(path);
        if (PathContainment.IsWithin(path, Root) && path != Root)
        {
            var name = Path.GetRelativePath(Root, path);
            if (!relative.Add(name)) return;
            if (!byName.TryGetValue(Path.GetFileName(name), out var named)) byName[Path.GetFileName(name)] = named = [];
            named.Add(name);
        }
        else outside.Add(path);
    }

    // Called under the gate.
    private void Remove(string path)
    {
        path = Separators(path);
        if (!PathContainment.IsWithin(path, Root)) { outside.Remove(path); return; }
        var name = Path.GetRelativePath(Root, path);
        if (relative.Remove(name) && byName.TryGetValue(Path.GetFileName(name), out var named)) named.Remove(name);
    }
}
