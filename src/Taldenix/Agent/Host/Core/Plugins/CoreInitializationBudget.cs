/*
 * Implements a one-shot deadline whose Expiration task completes once the timeout has elapsed, not
 * counting time spent paused. Pause stops the timer and stamps the pause start. Disposing the
 * returned scope adds that span to the paused total, then either re-arms the timer for what is
 * left or completes Expiration at once. Remaining is computed from TimeProvider timestamps under
 * the same lock that guards the pause fields. PauseAll pauses several budgets as one unit, and
 * disposal stops the timer and cancels Expiration if it is still pending.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class CoreInitializationBudget : IAsyncDisposable
{
    private readonly TimeSpan timeout;
    private readonly TimeProvider time;
    private readonly long started;
    private readonly ITimer timer;
    private readonly TaskCompletionSource expired = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object gate = new();
    private TimeSpan paused;
    private long? pausedSince;

    internal CoreInitializationBudget(TimeSpan timeout, TimeProvider time)
    {
        // The timeout must be positive and at most uint.MaxValue - 1 milliseconds, the largest due
        // time the standard timers accept.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMilliseconds(
            uint.MaxValue - 1))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        this.timeout = timeout;
        this.time = time;
        started = time.GetTimestamp();
        Expiration = expired.Task;
        // The timer fires once, because its period is infinite; the budget is passed as state so
        // the static callback captures nothing.
        timer = time.CreateTimer(
            static state => ((CoreInitializationBudget)state!).Expire(),
            this,
            timeout,
            Timeout.InfiniteTimeSpan);
    }

    internal TimeSpan Remaining
    {
        get
        {
            // After expiry this returns zero without locking; before the timer callback runs, the
            // computed value can already be negative.
            if (Expiration.IsCompletedSuccessfully)
            {
                return TimeSpan.Zero;
            }
            lock (gate)
            {
                return RemainingUnderLock();
            }
        }
    }

    /// <summary>
    /// This compares elapsed time, so it can become true slightly before Expiration itself
    /// completes.
    /// </summary>
    internal bool HasExpired => Remaining <= TimeSpan.Zero;
    internal Task Expiration { get; }

    internal IDisposable Pause()
    {
        lock (gate)
        {
            // Pauses do not nest: a second Pause before the first scope is disposed throws.
            if (pausedSince is not null)
            {
                throw new InvalidOperationException(
                    "An initialization budget pause does not nest.");
            }
            // Once Expiration has finished, whether it expired or was cancelled by disposal, the
            // returned scope does nothing.
            if (Expiration.IsCompleted)
            {
                return new PauseScope(null);
            }
            timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            pausedSince = time.GetTimestamp();
            return new PauseScope(this);
        }
    }

    internal static IDisposable PauseAll(
        IEnumerable<CoreInitializationBudget> budgets)
    {
        ArgumentNullException.ThrowIfNull(budgets);
        var scopes = new List<IDisposable>();
        try
        {
            foreach (var budget in budgets)
            {
                scopes.Add(budget.Pause());
            }
        }
        catch
        {
            // If a later budget throws, the pauses already taken are resumed before the exception
            // is rethrown.
            foreach (var scope in scopes)
            {
                scope.Dispose();
            }
            throw;
        }
        return new PauseAllScope(scopes);
    }

    public async ValueTask DisposeAsync()
    {
        await timer.DisposeAsync().ConfigureAwait(false);
        // This has no effect if Expiration already completed.
        expired.TrySetCanceled();
    }

    private TimeSpan RemainingUnderLock()
    {
        // Example: with a 10 s timeout, 7 s since start, 2 s of earlier pauses and 1 s in the
        // current pause, the result is 10 - (7 - 2 - 1) = 6 s.
        var currentlyPaused = pausedSince is null
            ? TimeSpan.Zero
            : time.GetElapsedTime(pausedSince.Value);
        return timeout - (time
            .GetElapsedTime(started) - paused - currentlyPaused);
    }

    private void Expire()
    {
        lock (gate)
        {
            // The timer can fire while a pause begins; it is ignored here because Resume re-arms
            // the timer or completes Expiration itself.
            if (pausedSince is not null)
            {
                return;
            }
        }

        expired.TrySetResult();
    }

    private void Resume()
    {
        lock (gate)
        {
            // Does nothing when no pause is active.
            if (pausedSince is not { } since)
            {
                return;
            }
            paused += time.GetElapsedTime(since);
            pausedSince = null;
            if (Expiration.IsCompleted)
            {
                return;
            }
            var remaining = RemainingUnderLock();
            // If nothing remains, Expiration is completed after the lock is released.
            if (remaining > TimeSpan.Zero)
            {
                timer.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }
        }
        expired.TrySetResult();
    }

    private sealed class PauseScope(CoreInitializationBudget? budget) : IDisposable
    {
        /// <summary>
        /// Interlocked.Exchange ensures only the first Dispose resumes; later calls, and the inert
        /// scope, see null.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(
            ref budget, null)?.Resume();
    }

    private sealed class PauseAllScope(List<IDisposable> scopes) : IDisposable
    {
        public void Dispose()
        {
            foreach (var scope in scopes)
            {
                scope.Dispose();
            }
        }
    }
}
