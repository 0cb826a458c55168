/*
 * Buffers per-handle changes as cloned JSON elements in a first-in, first-out queue capped by
 * total serialized size. Enqueue drops the oldest entries to make room and releases the semaphore
 * once per item. TakeAsync waits on that semaphore and skips entries whose expiry has passed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Extensions.Protocol;

namespace Taldenix.Agent.Host.Core.Extensions;

internal sealed class ChangeQueue(long bound, TimeProvider time) : IDisposable
{
    public const long DefaultBound = 16L * 1024 * 1024;
    private readonly object gate = new();
    private readonly Queue<(HandleChange Change, long Bytes, DateTimeOffset? Expires)> waiting = new();
    private readonly SemaphoreSlim available = new(0);
    private long bytes;

    public void Enqueue(Guid handleId, object change, DateTimeOffset? expires = null)
    {
        ArgumentNullException.ThrowIfNull(change);
        byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(change, change.GetType(), ExtensionConnection.SerializerOptions);
        using JsonDocument document = JsonDocument.Parse(encoded);
        var item = new HandleChange(handleId, document.RootElement.Clone());
        lock (gate)
        {
            // Eviction removes the oldest entries first. With a bound of 100 and items of 60 and
            // 30 queued, a 20-byte item drops the 60 and leaves 50. An item larger than the bound
            // is still added once the queue is empty.
            while (waiting.Count > 0 && bytes + encoded.Length > bound)
                bytes -= waiting.Dequeue().Bytes;
            waiting.Enqueue((item, encoded.Length, expires));
            bytes += encoded.Length;
        }
        available.Release();
    }

    public async Task<HandleChange> TakeAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Evictions and skipped expired entries leave the semaphore count above the queue
            // length, so a wake-up that finds nothing loops back to wait.
            await available.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (gate)
                while (waiting.TryDequeue(out var item))
                {
                    bytes -= item.Bytes;
                    if (item.Expires is { } expires && expires <= time.GetUtcNow()) continue;
                    return item.Change;
                }
        }
    }

    public void Dispose() => available.Dispose();
}
