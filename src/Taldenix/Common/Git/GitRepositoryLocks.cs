/*
 * Serializes work within one process for each Git common directory, so worktrees sharing that
 * directory wait for each other. Each key maps to a reference-counted entry holding a one-slot
 * semaphore. The count covers both waiters and the holder, and the entry is removed and its
 * semaphore disposed when the count returns to zero.
 */
using System.Threading;

namespace Taldenix.Common.Git;

/// <summary>Provides process-local serialization for repositories sharing a common Git directory.</summary>
public sealed class GitRepositoryLocks
{
    /// <summary>
    /// Keys are compared ordinally and as given, so two spellings of one path get separate locks.
    /// </summary>
    static StringComparer Directories { get; } = StringComparer.Ordinal;
    readonly object gate = new();
    readonly Dictionary<string, Entry> repositories =
        new(Directories);

    /// <summary>Waits until the caller owns the lock for a repository common directory.</summary>
    /// <returns>An idempotent release handle.</returns>
    public async Task<IDisposable> EnterAsync(
        string commonDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commonDirectory);
        string key = commonDirectory;
        Entry entry;
        lock (gate)
        {
            if (!repositories.TryGetValue(key, out entry!))
                repositories.Add(key, entry = new Entry());
            // The count rises under the gate before waiting, so a concurrent release cannot
            // dispose the semaphore this caller is about to wait on.
            entry.Users++;
        }
        try
        {
            await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On cancellation the count drops without releasing a slot that was never taken.
            Release(key, entry, acquired: false);
            throw;
        }
        return new Lease(this, key, entry);
    }

    void Release(string key, Entry entry, bool acquired)
    {
        // The slot is freed before the count drops, so the entry is never disposed while it is
        // still held.
        if (acquired) entry.Semaphore.Release();
        lock (gate)
            if (--entry.Users == 0)
            { repositories.Remove(key); entry.Semaphore.Dispose(); }
    }

    sealed class Entry
    {
        internal int Users { get; set; }
        internal SemaphoreSlim Semaphore { get; } = new(1, 1);
    }

    sealed class Lease(GitRepositoryLocks owner, string key, Entry entry) : IDisposable
    {
        int released;

        public void Dispose()
        {
            // Exchange makes repeated or concurrent Dispose calls release only once.
            if (Interlocked.Exchange(ref released, 1) == 0)
                owner.Release(key, entry, true);
        }
    }
}
