using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Owns one callback and its same-type change subscriptions. Disposing is the
/// quiescent seam: every publisher subscription is detached and the observation
/// does not resolve until callbacks still running for those detached
/// subscriptions have completed. No post-detachment callback is started. The
/// caller must cancel or complete the work its callback waits on;
/// callback-originated disposal is unsupported and deadlocks until that outside
/// work finishes.
/// </summary>
internal sealed class ChangeObservation(
    Func<CancellationToken, ValueTask> changed,
    params IChangeNotifier[] owners) : IAsyncDisposable
{
    private readonly object gate = new();
    private readonly Func<CancellationToken, ValueTask> changed = changed;
    private readonly IChangeNotifier[] owners = owners;
    private Task? started;
    private IAsyncDisposable[] subscriptions = [];
    private bool disposed;

    /// <summary>Subscribes to the owners and runs one baseline <paramref name="changed"/>
    /// callback; idempotent. If subscription or the first callback fails, the
    /// partial registrations are detached before the failure is returned and a
    /// later call may retry.</summary>
    public Task EnsureAsync()
    {
        TaskCompletionSource? starting = null;
        Task task;
        lock (gate)
        {
            // After disposal the observation never starts, and reports success.
            if (disposed) return Task.CompletedTask;
            if (started is null)
            {
                starting = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                started = starting.Task;
            }
            task = started;
        }
        // Only the caller that created the cached task starts the work; concurrent callers share
        // the same task.
        if (starting is not null) _ = StartAsync(starting);
        return task;
    }

    private async Task StartAsync(TaskCompletionSource starting)
    {
        var made = new List<IAsyncDisposable>();
        try
        {
            // Subscribe to every owner in the original order; dispose is the
            // quiescent seam for all subscriptions.
            foreach (var owner in owners)
                made.Add(await owner.SubscribeChangesAsync(changed).ConfigureAwait(false));
            // Disposal may have run during subscription; in that case the new registrations are
            // released instead of kept.
            bool alreadyDisposed;
            lock (gate)
            {
                alreadyDisposed = disposed;
                if (!alreadyDisposed) subscriptions = [.. made];
            }
            if (alreadyDisposed)
            {
                foreach (var subscription in made)
                    await subscription.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                // The baseline callback is not cancellable, so disposal cannot interrupt it.
                await changed(CancellationToken.None).ConfigureAwait(false);
            }
            starting.TrySetResult();
        }
        catch (Exception error)
        {
            // A failed start must not leave any owner's registration alive
            // behind a failed observation, and a later call is the retry unit:
            // detach every successful subscription and clear the cached task
            // before resolving the start.
            try
            {
                foreach (var subscription in made)
                    await subscription.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                // Clearing the cached task lets the next EnsureAsync try again from the beginning.
                lock (gate) started = null;
                starting.TrySetException(error);
            }
        }
    }

    /// <summary>Detaches everything; idempotent, and no later callback starts. A detach
    /// failure propagates and the remaining subscriptions are not attempted.</summary>
    public async ValueTask DisposeAsync()
    {
        IAsyncDisposable[] current;
        Task? start;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            current = subscriptions;
            subscriptions = [];
            start = started;
        }
        // A start already in progress, including its baseline callback, finishes before detachment.
        if (start is not null) await Task.WhenAny(start).ConfigureAwait(false);
        // Disposal awaits each detach in order, and the first failure stops the rest.
        foreach (var subscription in current)
            await subscription.DisposeAsync().ConfigureAwait(false);
    }
}
