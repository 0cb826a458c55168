using Taldenix.Agent.Sdk;
using Serilog;
using System.Threading.Channels;

namespace Taldenix.Agent.Host.Core.Session;

// One bounded earliest-deadline clock for the questions of every resumable conversation.
// Arming and answering pulse this lane, and the worker only wakes when that has happened.
// Nothing reads or persists per conversation while no deadline is near.
internal sealed class ConversationQuestionClock : IAsyncDisposable
{
    /// <summary>
    /// Capacity one with DropWrite coalesces any burst of pulses into a single pending wake-up, so
    /// writers never block and the worker rereads once per burst.
    /// </summary>
    private readonly Channel<bool> changes = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropWrite,
        });
    private readonly CancellationTokenSource stopping = new();
    private readonly Task loop;

    /// <summary>
    /// readDeadline returns the earliest pending deadline or null; expire returns true when it did
    /// work, which makes the loop reread at once instead of sleeping.
    /// </summary>
    internal ConversationQuestionClock(
        TimeProvider time,
        Func<CancellationToken, Task<DateTimeOffset?>> readDeadline,
        Func<DateTimeOffset, CancellationToken, Task<bool>> expire)
    {
        // A long-lived background lane must not inherit whichever request's execution
        // context it happened to be born in.
        this.loop = SessionExecutionContext.StartWithoutFlow(() => Task.Run(async () =>
        {
            var cancellation = this.stopping.Token;
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    // Drain changes that arrived while this iteration was busy. Answer
                    // paths pulse after their commit wins, so the deadline read below
                    // already reflects every change seen so far and the next wait can
                    // ignore them.
                    while (this.changes.Reader.TryRead(out _))
                    {
                    }

                    DateTimeOffset? next;
                    try
                    {
                        next = await readDeadline(cancellation).ConfigureAwait(false);
                        // The clock is read again for expire so the cutoff is the current instant,
                        // not the one sampled before the comparison.
                        if (next is { } due && due <= time.GetUtcNow())
                        {
                            if (await expire(time.GetUtcNow(), cancellation).ConfigureAwait(false))
                            {
                                continue;
                            }

                            // Nothing expired although a deadline had passed, so waiting for a
                            // pulse avoids spinning on the same overdue row.
                            next = null;
                        }
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception exception)
                    {
                        // An unrecoverable read failure must not spin. The next durable
                        // question change re-seeds this lane.
                        Log.Error(exception, "Conversation question deadline processing paused until the next change");
                        next = null;
                    }

                    if (next is null)
                    {
                        // With no deadline the lane sleeps until a pulse arrives; it does not
                        // consume the item, so the drain at the loop head removes it.
                        await this.changes.Reader.WaitToReadAsync(cancellation).ConfigureAwait(false);
                        continue;
                    }

                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                    var remaining = next.Value - time.GetUtcNow();
                    // Time passed during the read; looping rereads instead of passing a negative
                    // delay to Task.Delay.
                    if (remaining < TimeSpan.Zero)
                    {
                        continue;
                    }

                    // Task.Delay rejects TimeSpans whose millisecond count exceeds
                    // uint.MaxValue - 1. A question deadline is a human timeout and may
                    // legitimately sit further away, so cap the sleep and let the loop
                    // re-read and re-sleep. Every durable change still ends the wait
                    // immediately through the pulse, so a far deadline neither freezes
                    // the lane nor misses a change.
                    remaining = TimeSpan.FromMilliseconds(
                        Math.Min(remaining.TotalMilliseconds, uint.MaxValue - 1.0));
                    // Delaying through the injected TimeProvider lets a fake clock drive expiry in
                    // tests.
                    var timer = Task.Delay(remaining, time, wait.Token);
                    var changed = this.changes.Reader.WaitToReadAsync(wait.Token).AsTask();
                    await Task.WhenAny(timer, changed).ConfigureAwait(false);
                    // Whichever task lost is cancelled here, so neither the timer nor the channel
                    // wait outlives this iteration.
                    await wait.CancelAsync().ConfigureAwait(false);
                    try
                    {
                        // Both tasks are observed, so the loser's cancellation is not left as an
                        // unobserved fault.
                        await Task.WhenAll(timer, changed).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (wait.IsCancellationRequested)
                    {
                        // Finishing this wait only reflects a pulse; that answer already
                        // committed before it signalled, and the loop head re-reads the
                        // durable row regardless.
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
        }));
    }

    /// <summary>
    /// A failed write means a wake-up is already pending, which is enough.
    /// </summary>
    internal void Pulse() => this.changes.Writer.TryWrite(true);

    public async ValueTask DisposeAsync()
    {
        // Stop is signalled before awaiting the loop so an idle channel wait ends instead of
        // hanging disposal.
        await this.stopping.CancelAsync().ConfigureAwait(false);
        await this.loop.ConfigureAwait(false);
        this.stopping.Dispose();
    }
}
