using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Taldenix.Search.Service.Sources;

/// <summary>Work waiting for one source: file units, and whether any unit waits.</summary>
internal readonly record struct SourceWaiting(int Files, bool Any);

/// <summary>
/// Queued source work in three lanes. Event work is taken first. Directory
/// listing alternates with file work, and listing pauses while
/// ListingFileLimit file units are waiting. An item already queued is not
/// added again. After Complete, nothing more is added or taken.
/// </summary>
internal sealed class SourceWork
{
    internal const int ListingFileLimit = 10_000;
    private readonly object gate = new();
    private readonly WorkQueue events = new(), structure = new(), files = new();
    private readonly Dictionary<Guid, (int Files, int All)> counts = new();
    private readonly Channel<bool> wake = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    private bool fileTurn;
    private bool completed;

    internal void Add(SourceWorkItem item, SourceWorkOrigin origin)
    {
        lock (gate)
          {
            if (completed) return;
            // Event-origin items always go to the event lane, even when they are files. The same
            // item can therefore sit once in events and once in another lane.
            if (!(origin is SourceWorkOrigin.Event ? events
              : IsFile(item) ? files
              : structure).Add(item)) return;
            Count(item, 1);
        }

        // The write happens outside the lock. The one-slot channel drops a write when a wake is
        // already pending, so repeated adds collapse into a single signal.
        wake.Writer.TryWrite(true);
    }

    internal void Drop(Guid sourceId)
    {
        lock (gate)
        {
            events.Drop(sourceId);
            structure.Drop(sourceId);
            files.Drop(sourceId);
            // Removing the counts together with the lanes keeps Waiting consistent with what
            // remains queued.
            counts.Remove(sourceId);
        }
    }

    internal SourceWaiting Waiting(Guid sourceId)
    {
        lock (gate)
        {
            if (!counts.TryGetValue(sourceId, out var count))
              return new SourceWaiting(0, false);

            return new SourceWaiting(count.Files, count.All > 0);
        }
    }

    internal async ValueTask<bool> WaitAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            lock (gate)
            {
                if (completed) return false;
                // Queued work is checked under the lock before waiting, so a wake that was
                // consumed earlier cannot leave queued items unnoticed.
                if (events.Count + structure.Count + files.Count > 0) return true;
            }

            // This returns false once Complete has completed the channel and no wake remains.
            if (!await wake.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
              return false;

            // Every Add either reaches workers below or writes this bounded
            // channel, and PostgreSQL reclaim writes it when it queues a file.
            var woke = false;
            while (wake.Reader.TryRead(out _)) woke = true;
            // A wake does not guarantee work, since another worker may already have taken it. The
            // caller should treat TryTake failing as normal.
            if (woke) return true;
        }
    }

    /// <summary>
    /// Wakes workers waiting for PostgreSQL reclaim to renew bounded backfill.
    /// Redundant wakes coalesce in the same one-slot channel as Add.
    /// </summary>
    internal void Wake() => wake.Writer.TryWrite(true);

    internal bool TryTake([NotNullWhen(true)] out SourceWorkItem? item)
    {
        lock (gate)
        {
            item = null;
            if (events.Count > 0) item = events.Take();
            else
            {
                // Listing is allowed only while fewer than ListingFileLimit file units wait, so
                // that directory expansion cannot keep growing the file backlog.
                bool listing = structure.Count > 0 && files.Count < ListingFileLimit;

                // Listing and file work take turns: after a listing the next take prefers a file,
                // and files are also taken whenever listing is paused or empty.
                if (files.Count > 0 && (fileTurn || !listing))
                {
                    item = files.Take();
                    fileTurn = false;
                }
                else if (listing)
                {
                    item = structure.Take();
                    fileTurn = true;
                }
            }

            if (item is null) return false;
            Count(item, -1);
            return true;
        }
    }

    internal void Complete()
    {
        // Setting the flag under the lock means that any Add which checks completed afterwards
        // adds nothing.
        lock (gate) completed = true;
        wake.Writer.TryComplete();
    }

    /// <summary>File work goes to the file lane; all other non-event work is structure.</summary>
    private static bool IsFile(SourceWorkItem item)
      => item is FileWork or WorktreeFileWork;

    private void Count(SourceWorkItem item, int delta)
    {
        counts.TryGetValue(item.SourceId, out var count);
        // Only file items change the Files tally, while every item changes All. For example,
        // adding two files and one directory gives (2, 3).
        count = (count.Files + (IsFile(item) ? delta : 0), count.All + delta);
        // A source's entry is removed once its last unit leaves, so Waiting reports (0, false) for
        // sources with nothing pending.
        if (count.All == 0) counts.Remove(item.SourceId);
        else counts[item.SourceId] = count;
    }

    /// <summary>
    /// First-in, first-out queue that ignores items already queued.
    /// </summary>
    private sealed class WorkQueue
    {
        private readonly Queue<SourceWorkItem> order = new();
        private readonly HashSet<SourceWorkItem> queued = new();

        internal int Count => order.Count;

        internal bool Add(SourceWorkItem item)
        {
            // The set rejects duplicates by record equality. An item can be queued again once it
            // has been taken.
            if (!queued.Add(item)) return false;
            order.Enqueue(item);
            return true;
        }

        internal SourceWorkItem Take()
        {
            var item = order.Dequeue();
            queued.Remove(item);
            return item;
        }

        internal void Drop(Guid sourceId)
        {
            // When the source has nothing queued, this returns early and skips rebuilding the
            // queue.
            if (!queued.Any(item => item.SourceId == sourceId)) return;

            // The queue is rebuilt so that the remaining items keep their first-in, first-out
            // order.
            var items = order
              .Where(item => item.SourceId != sourceId)
              .ToArray();
            order.Clear();
            queued.Clear();
            foreach (var item in items)
            {
                order.Enqueue(item);
                queued.Add(item);
            }
        }
    }
}

/// <summary>A file's path, length and modification time, or that it is missing.</summary>
internal sealed record StoredFile(
  string Path,
  long ByteLength,
  long? ModifiedTicks,
  bool Missing);

/// <summary>Tracked file already stored in the common Git object database.</summary>
internal sealed record StoredLink(
  Guid RecordId,
  string GitObjectId,
  long ByteLength,
  long? ModifiedTicks);

/// <summary>Freshly expanded repository. Git-owned metadata is keyed by id.</summary>
internal sealed record KnownRepository(Guid Id, string CommonDirectory);

/// <summary>Branch metadata invalidated by the complete branch listing.</summary>
internal sealed record KnownBranch(Guid Id, Guid RepositoryId, string RefName);

/// <summary>Worktree metadata invalidated by the complete worktree listing.</summary>
internal sealed record KnownWorktree(Guid Id, Guid RepositoryId, string Path);
