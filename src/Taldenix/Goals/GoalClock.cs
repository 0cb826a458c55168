namespace Taldenix.Goals;

/// <summary>
/// The one timer behind goal pacing: aimed at the earliest due instant, it calls the runner's due
/// path once that instant arrives; aiming it at null stops it. A call that is still running when
/// the clock is disposed is awaited.
/// </summary>
internal sealed class GoalClock(TimeProvider time, Func<Task> onDue) : IAsyncDisposable
{
    private readonly Lock gate = new();
    private ITimer? timer;
    private Task running = Task.CompletedTask;
    private bool disposed;

    internal void Schedule(DateTimeOffset? at)
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
            if (disposed || at is not { } due) return;
            TimeSpan wait = due - time.GetUtcNow();
            timer = time.CreateTimer(_ => Fire(), null, wait < TimeSpan.Zero ? TimeSpan.Zero : wait, Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire()
    {
        lock (gate)
        {
            if (disposed) return;
            // Each firing runs after the one before it, so two due passes never overlap.
            running = running.ContinueWith(_ => onDue(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task last;
        lock (gate)
        {
            disposed = true;
            timer?.Dispose();
            timer = null;
            last = running;
        }
        await last.ConfigureAwait(false);
    }
}
