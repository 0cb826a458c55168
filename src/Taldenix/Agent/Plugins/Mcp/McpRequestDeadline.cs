/*
 * Gives one request a cancellable time budget that can be stored in HttpRequestOptions under
 * Option. The constructor links to the caller's token and starts the timer for the full limit.
 * Pause stops the timer and records how much budget is left. Disposing the returned handle
 * restarts the timer with that remainder. Nested pauses are counted, and only the outermost pause
 * and resume change the timer.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;

namespace Taldenix.Agent.Plugins.Mcp;

internal sealed class McpRequestDeadline : IDisposable
{
    internal static readonly HttpRequestOptionsKey<McpRequestDeadline> Option =
        new("Taldenix.Mcp.RequestDeadline");
    private readonly CancellationTokenSource source;
    private readonly CancellationToken linked;
    private TimeSpan remaining;
    private long since;
    private int paused;
    private bool disposed;
    private volatile bool dispatched;
    private readonly object gate = new();

    internal McpRequestDeadline(TimeSpan limit, CancellationToken cancellationToken)
    {
        Limit = limit;
        linked = cancellationToken;
        source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        remaining = limit;
        since = Stopwatch.GetTimestamp();
        source.CancelAfter(limit);
    }

    internal TimeSpan Limit { get; }
    internal CancellationToken Token => source.Token;

    /// <summary>
    /// True only when the timer cancelled the token, not the caller's own token.
    /// </summary>
    internal bool Expired => source.IsCancellationRequested && !linked.IsCancellationRequested;

    internal bool Dispatched
    {
        get => dispatched;
        set => dispatched = value;
    }

    internal IDisposable Pause()
    {
        lock (gate)
        {
            // Only the first of nested pauses stops the timer. For example, with a 10s limit,
            // pausing after 3s leaves remaining at 7s.
            if (paused++ == 0 && !disposed && !source.IsCancellationRequested)
            {
                remaining -= Stopwatch.GetElapsedTime(since);
                source.CancelAfter(Timeout.InfiniteTimeSpan);
            }
        }

        return new Paused(this);
    }

    private void Resume()
    {
        lock (gate)
        {
            // Only the last outstanding resume restarts the timer. A budget that has dropped below
            // zero is clamped, so the timer fires at once.
            if (--paused != 0 || disposed || source.IsCancellationRequested)
            {
                return;
            }

            since = Stopwatch.GetTimestamp();
            source.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // Setting this flag under the lock stops later pauses and resumes from touching the
            // source once disposal begins.
            disposed = true;
        }

        source.Dispose();
    }

    private sealed class Paused(McpRequestDeadline owner) : IDisposable
    {
        private McpRequestDeadline? deadline = owner;
        private int ended;

        public void Dispose()
        {
            // Resume only once, even if disposed more than once.
            if (Interlocked.Exchange(ref ended, 1) == 0)
            {
                deadline!.Resume();
            }
        }
    }
}
