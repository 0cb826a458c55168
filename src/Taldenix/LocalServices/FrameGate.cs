/*
 * Serializes outgoing frames so only one holder writes at a time. EnterAsync grants the gate at
 * once when it is free; otherwise it queues a waiter and waits for it. Body chunks queue in one
 * list and all other messages in another. Disposing the returned Hold calls Release, which passes
 * the gate straight to the next live waiter, taking control frames before data. Dispose fails
 * every queued waiter.
 */
namespace Taldenix.LocalServices;

using System.Diagnostics;

// Connection-wide serialization for outgoing frames: every frame is one critical section, so
// a frame cannot be woven into the bytes of another frame sharing the same pipe.
// Frames other than body chunks wait at the front so they cannot starve behind bulk traffic.
sealed class FrameGate : IDisposable
{
    private readonly object gate = new();
    private readonly LinkedList<Waiter> control = new();
    private readonly LinkedList<Waiter> data = new();
    /// <summary>
    /// Stays true while a Hold is outstanding; Release hands ownership directly to a waiter and
    /// clears this only when no waiter accepts.
    /// </summary>
    private bool held;
    private bool disposed;

    internal async ValueTask<Hold> EnterAsync(
        Contracts.ServiceMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();
        Waiter? waiter;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!held)
            {
                held = true;
                return new Hold(this, TimeSpan.Zero);
            }
            // A BlobChunkMessage goes to the data queue and every other message goes to control.
            waiter = new Waiter();
            (message is Contracts.BlobChunkMessage ? data : control).AddLast(waiter);
        }
        long waiting = Stopwatch.GetTimestamp();
        // A cancelled waiter stays queued; Release later finds its completion already set and
        // skips it.
        using var cancellation = cancellationToken.Register(() =>
            waiter.Entered.TrySetCanceled(cancellationToken));
        await waiter.Entered.Task.ConfigureAwait(false);
        return new Hold(this, Stopwatch.GetElapsedTime(waiting));
    }

    public void Dispose()
    {
        Waiter[] released;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            released = control.Concat(data).ToArray();
            control.Clear();
            data.Clear();
        }
        foreach (var waiter in released)
            waiter.Entered.TrySetException(new ObjectDisposedException(nameof(FrameGate)));
    }

    private void Release()
    {
        lock (gate)
        {
            while (Next() is { } next)
            {
                // TrySetResult fails for a waiter that was cancelled or failed, so the loop moves
                // on instead of handing the gate to nobody.
                if (next.Entered.TrySetResult()) return;
            }
            held = false;
        }
    }

    private Waiter? Next()
    {
        // Control waiters always drain before any data waiter is woken.
        var queue = control.Count > 0 ? control : data;
        var first = queue.First;
        if (first is null) return null;
        queue.RemoveFirst();
        return first.Value;
    }

    internal sealed class Hold(FrameGate gate, TimeSpan waited) : IDisposable
    {
        internal TimeSpan Waited { get; } = waited;
        private FrameGate? holding = gate;

        /// <summary>
        /// Exchange lets only the first Dispose of a Hold call Release; later calls see null and do
        /// nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref holding, null)?.Release();
    }

    private sealed class Waiter
    {
        /// <summary>
        /// Asynchronous continuations keep a woken waiter's code from running inside Release's
        /// lock.
        /// </summary>
        internal TaskCompletionSource Entered { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
