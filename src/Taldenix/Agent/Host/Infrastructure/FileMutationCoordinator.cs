/*
 * Hands out async locks on sets of path strings. Each distinct path gets a one-slot semaphore in a
 * shared dictionary; the entry is created on first use and removed when its last waiter or holder
 * leaves. LockAsync deduplicates the paths, sorts them ordinally, takes them one at a time, and
 * returns a handle that releases all of them when disposed. A plain lock guards the dictionary,
 * and the user count keeps an entry alive while anyone still waits on its gate.
 */
using System.Collections.Generic;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Serializes mutations of the same real paths across every file scope of the host: a writer
/// holds all of its destinations at once, taken in ordinal order so two writers never deadlock.
/// </summary>
internal sealed class FileMutationCoordinator
{
    private readonly Dictionary<string, Entry> held = new(StringComparer.Ordinal);

    public async Task<IAsyncDisposable> LockAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Duplicates are removed so a path listed twice never waits on its own gate; ["b","a","b"]
        // becomes ["a","b"].
        var ordered = paths.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var taken = new List<string>(ordered.Length);
        try
        {
            foreach (var path in ordered)
            {
                Entry entry;
                lock (held)
                {
                    if (!held.TryGetValue(path, out entry!)) held[path] = entry = new Entry();
                    // The count is raised before waiting so that a concurrent Leave cannot remove
                    // this entry while the caller waits on it.
                    entry.Users++;
                }
                try
                {
                    await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // The gate was not taken, so only the count is dropped and nothing is
                    // released.
                    Leave(path, release: false);
                    throw;
                }
                taken.Add(path);
            }
        }
        catch
        {
            // Gates already acquired are given back before the failure propagates.
            foreach (var path in taken) Leave(path, release: true);
            throw;
        }
        return new Held(this, taken);
    }

    private void Leave(string path, bool release)
    {
        lock (held)
        {
            var entry = held[path];
            if (release) entry.Gate.Release();
            if (--entry.Users == 0) held.Remove(path);
        }
    }

    private sealed class Entry
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public int Users { get; set; }
    }

    private sealed class Held(FileMutationCoordinator owner, List<string> paths) : IAsyncDisposable
    {
        private int released;

        public ValueTask DisposeAsync()
        {
            // Exchange turns a second dispose into a no-op, so no gate is released twice.
            if (Interlocked.Exchange(ref released, 1) == 0)
                foreach (var path in paths) owner.Leave(path, release: true);
            return ValueTask.CompletedTask;
        }
    }
}
