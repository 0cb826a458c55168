/*
 * Keeps the tail of one process's output as a queue of chunks, each stamped with its absolute
 * start offset, and publishes availability snapshots through a change feed. Append and EndChannel
 * change the state under the gate, bump the revision and take a snapshot inside the lock, then
 * send it after leaving. ReadAsync maps a decimal cursor onto the retained chunk holding that
 * offset and returns the rest of that chunk. The output counts as ended once EndChannel has been
 * called once for each channel given at construction.
 */
using System.Globalization;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The retained output of one process: the last chunks up to a byte capacity, read by cursor. A
/// cursor is the count of bytes the process had written before the read's first byte, so a reader
/// that falls behind the retained window is told of the gap instead of reading stale offsets.
/// </summary>
internal sealed class ProcessOutputHistory : IProcessOutputSink
{
    private readonly Lock gate = new();
    /// <summary>
    /// Start is the absolute offset of a chunk's first byte; each chunk begins where the one before
    /// it ended, and trimming only removes chunks from the front.
    /// </summary>
    private readonly Queue<(long Start, BackgroundOutputChannel Channel, byte[] Bytes)> chunks = new();
    private readonly ChangeFeed<BackgroundOutputAvailability> changes =
        new("BackgroundOutput.OutputReady", nameof(ProcessOutputHistory), Log.Logger);
    private readonly int capacity;
    private readonly int channelCount;
    /// <summary>
    /// retained is the byte total of the queued chunks; end is the total ever appended and never
    /// decreases.
    /// </summary>
    private long retained;
    private long end;
    private int endedChannels;
    private long revision;
    private string? failure;

    internal ProcessOutputHistory(Guid processId, int capacity, int channelCount)
    {
        if (processId == Guid.Empty)
            throw new ArgumentException("A process identity is required.", nameof(processId));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channelCount);
        Key = new CoreProcessKey(processId);
        this.capacity = capacity;
        this.channelCount = channelCount;
    }

    public CoreProcessKey Key { get; }

    /// <summary>
    /// With nothing retained the earliest offset equals end, so an empty history reads as fully
    /// consumed.
    /// </summary>
    private long Earliest => chunks.TryPeek(out var first) ? first.Start : end;

    /// <summary>
    /// A count comparison, so EndChannel calls beyond channelCount leave it true.
    /// </summary>
    private bool Ended => endedChannels >= channelCount;

    public void Append(BackgroundOutputChannel channel, ReadOnlySpan<byte> bytes)
    {
        // Empty writes change nothing and notify no one.
        if (bytes.IsEmpty)
            return;
        BackgroundOutputAvailability snapshot;
        lock (gate)
        {
            chunks.Enqueue((end, channel, bytes.ToArray()));
            // Example: capacity 10, two 6-byte appends; after the second, retained is 12, the
            // first chunk is dropped, retained becomes 6, Earliest is 6 and end is 12. A lone
            // 15-byte chunk stays, with retained 15.
            end += bytes.Length;
            retained += bytes.Length;
            // The oldest chunks go first; the newest always stays, however large.
            while (retained > capacity && chunks.Count > 1)
                retained -= chunks.Dequeue().Bytes.Length;
            revision++;
            snapshot = Snapshot();
        }
        // Sent after the lock is released and not awaited, so subscribers never run under the
        // gate.
        _ = changes.SendAsync(snapshot);
    }

    public void EndChannel(Exception? error)
    {
        BackgroundOutputAvailability snapshot;
        lock (gate)
        {
            endedChannels++;
            // Only the first error message is kept; a later error never replaces it, and a null
            // error adds nothing.
            failure ??= error?.Message;
            revision++;
            snapshot = Snapshot();
        }
        _ = changes.SendAsync(snapshot);
    }

    public Task<BackgroundOutputAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate) return Task.FromResult(Snapshot());
    }

    public ValueTask<IChangeSubscription> SubscribeAsync(
        Func<BackgroundOutputAvailability, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Reads the rest of the chunk the cursor points into: one channel a read.</summary>
    public Task<BackgroundOutputRead> ReadAsync(string? cursor = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null cursor starts at the earliest retained byte; any other cursor must be a plain
        // non-negative decimal, since NumberStyles.None rejects signs, spaces and separators, and
        // anything else throws.
        long position = cursor is null ? long.MinValue
            : long.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0
                ? parsed
                : throw new ArgumentException("The output cursor is not one this process handed out.", nameof(cursor));
        lock (gate)
        {
            long earliest = Earliest;
            string earliestCursor = Format(earliest);
            // Every cursor this class returns is at most end, so a larger one was never handed
            // out.
            if (position > end)
                throw new ArgumentException("The output cursor is past the process's output.", nameof(cursor));
            // A reader behind the retained window learns of the gap and continues from its start.
            if (cursor is not null && position < earliest)
                return Task.FromResult(new BackgroundOutputRead(BackgroundOutputStatus.Gap, ReadOnlyMemory<byte>.Empty,
                    default, earliestCursor, earliestCursor, false, failure));
            // The long.MinValue of a null cursor is raised to the earliest retained offset here.
            position = Math.Max(position, earliest);
            // At end there is nothing to read; the cursor returned is end itself, so a poller
            // repeats the same value until more output arrives.
            if (position == end)
                return Task.FromResult(new BackgroundOutputRead(BackgroundOutputStatus.NoData, ReadOnlyMemory<byte>.Empty,
                    default, Format(end), earliestCursor, Ended, failure));
            // Picks the chunk whose byte range holds position; position 8 in a 6-byte chunk
            // starting at 6 gives offset 2 and next cursor 12. A match always exists because
            // earliest <= position < end here.
            var chunk = chunks.First(item => position < item.Start + item.Bytes.Length);
            int offset = (int)(position - chunk.Start);
            long next = chunk.Start + chunk.Bytes.Length;
            return Task.FromResult(new BackgroundOutputRead(BackgroundOutputStatus.Data, chunk.Bytes.AsMemory(offset),
                chunk.Channel, Format(next), earliestCursor, Ended && next == end, failure));
        }
    }

    private BackgroundOutputAvailability Snapshot() =>
        new(Key, revision, OperationSupport.Supported, Earliest == 0, Format(Earliest), Format(end), Ended, failure);

    private static string Format(long position) => position.ToString(CultureInfo.InvariantCulture);
}
