using System.Buffers.Text;
using System.Security.Cryptography;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Holds resumable search states in memory under interactive limits
/// suitable for language model tools that search in small follow-up pages.
/// </summary>
public sealed class CursorStore : IDisposable
{
    private static readonly CursorTake ExpiredTake =
        new(CursorTakeStatus.Expired, null);

    private readonly CursorStoreLimits limits;
    private readonly TimeProvider time;
    private readonly Lock gate = new();
    private readonly Dictionary<string, Entry> entries =
        new(StringComparer.Ordinal);
    private readonly LinkedList<Entry> order = new();
    private long bytes;
    private bool disposed;

    /// <summary>Creates a store using the supplied limits and time source.</summary>
    /// <param name="limits">The maximum numbers and sizes of search states.</param>
    /// <param name="time">Provides the current time used to expire idle search states.</param>
    public CursorStore(CursorStoreLimits limits, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limits.PerOwner, 1, nameof(limits));
        ArgumentOutOfRangeException.ThrowIfLessThan(
            limits.BytesPerGeneration, 1L, nameof(limits));
        if (limits.IdleExpiry <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(limits), "The idle expiry must be positive.");
        this.limits = limits;
        this.time = time;
    }

    /// <summary>Stores a state and returns a cursor a caller may present to retrieve it.</summary>
    /// <param name="key">The owner, tool, and query that qualify the cursor.</param>
    /// <param name="state">The stored state.</param>
    /// <returns>The result.</returns>
    public CursorAdd Add(CursorKey key, ICursorState state)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(state);
        var size = state.EstimatedBytes;
        if (size < 0L)
            throw new ArgumentOutOfRangeException(
                nameof(state), "A cursor state cannot estimate fewer than zero bytes.");

        using (gate.EnterScope())
        {
            // A state larger than the whole byte budget can never fit, so it gets no cursor
            // instead of emptying the store.
            if (disposed || size > limits.BytesPerGeneration)
                return new CursorAdd(null);
            var now = time.GetUtcNow();
            RemoveIdle(now);
            // The owner's entries are listed oldest first. Removing from the front until one slot
            // remains frees room for the new state within PerOwner.
            var ownerEntries = order
                .Where(entry => entry.Key.Owner == key.Owner)
                .ToList();
            for (var index = 0; ownerEntries.Count - index >= limits.PerOwner; index++)
                Remove(ownerEntries[index]);
            // Evicts the oldest entries of any owner until the new state fits the byte budget.
            // This loop terminates because size has already been checked against the budget.
            while (bytes + size > limits.BytesPerGeneration)
                Remove(order.First!.Value);

            string identifier;
            // 16 random bytes make a collision unlikely; the loop still guarantees that ids are
            // unique.
            do identifier = NewId();
            while (entries.ContainsKey(identifier));
            var entry = new Entry(identifier, key, state, size, now);
            entry.Node = order.AddLast(entry);
            entries.Add(identifier, entry);
            bytes += size;
            return new CursorAdd(identifier);
        }
    }

    /// <summary>Removes the state identified by a cursor, qualified by the identity that may access it.</summary>
    /// <param name="cursorId">The opaque cursor identity.</param>
    /// <param name="key">The owner, tool, and query presented with the cursor.</param>
    /// <returns>The result.</returns>
    public CursorTake Take(string cursorId, CursorKey key)
    {
        ArgumentNullException.ThrowIfNull(cursorId);
        ArgumentNullException.ThrowIfNull(key);
        using (gate.EnterScope())
        {
            if (disposed) return ExpiredTake;
            RemoveIdle(time.GetUtcNow());
            // An unknown id and another owner's or tool's cursor both report Expired, so the reply
            // shows no difference between them.
            if (!entries.TryGetValue(cursorId, out var entry) ||
                entry.Key.Owner != key.Owner ||
                !string.Equals(entry.Key.ToolId, key.ToolId, StringComparison.Ordinal))
                return ExpiredTake;
            if (!string.Equals(entry.Key.QueryHash, key.QueryHash, StringComparison.Ordinal))
                return new CursorTake(CursorTakeStatus.OtherQuery, null);
            // A cursor can be taken only once; a later page needs a fresh Add.
            Remove(entry);
            return new CursorTake(CursorTakeStatus.Found, entry.State);
        }
    }

    /// <summary>Discards all stored search states.</summary>
    public void Dispose()
    {
        using (gate.EnterScope())
        {
            disposed = true;
            entries.Clear();
            order.Clear();
            bytes = 0L;
        }
    }

    private void RemoveIdle(DateTimeOffset now)
    {
        // Entries expire once they have been idle for exactly IdleExpiry or longer. LastUsed is
        // never updated, so age is measured from when the entry was added.
        foreach (var entry in order.Where(entry => now - entry.LastUsed >= limits.IdleExpiry)
                     .ToList())
            Remove(entry);
    }

    private void Remove(Entry entry)
    {
        order.Remove(entry.Node);
        entries.Remove(entry.Id);
        bytes -= entry.Bytes;
    }

    private static string NewId()
    {
        Span<byte> random = stackalloc byte[16];
        RandomNumberGenerator.Fill(random);
        return Base64Url.EncodeToString(random);
    }

    private sealed class Entry(
        string id, CursorKey key, ICursorState state, long bytes, DateTimeOffset lastUsed)
    {
        public string Id { get; } = id;
        public CursorKey Key { get; } = key;
        public ICursorState State { get; } = state;
        public long Bytes { get; } = bytes;
        public DateTimeOffset LastUsed { get; } = lastUsed;
        public LinkedListNode<Entry> Node { get; set; } = null!;
    }
}
