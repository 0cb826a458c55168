/*
 * Keeps the shared appearance state in step with the theme manager. Startup acquires an appearance
 * writer and a notification publisher, subscribes to theme changes and runs a first refresh. Each
 * refresh loads the appearance, applies it and publishes a notification, and refreshes are chained
 * so they run one after another in request order. A failed load applies the bundled default style
 * with an error text instead of propagating. Start and disposal each run once behind one lock, and
 * disposal waits for startup and the last refresh before releasing the writer and publisher.
 */
namespace Taldenix.Agent.Host.Core.Theming;

public sealed class ThemePresentation(
    IThemeManagement themes,
    AppearanceState appearance,
    ThemeNotifications notifications) : IAsyncDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// Shared startup task, null until the first StartAsync.
    /// </summary>
    private Task? starting;
    private Task? disposal;
    /// <summary>
    /// Tail of the refresh chain; each new refresh waits on it and then replaces it with its own
    /// completion.
    /// </summary>
    private Task refreshing = Task.CompletedTask;
    private IAsyncDisposable? observation;
    private AppearanceState.Writer? writer;
    private ThemeNotifications.Publisher? publisher;
    /// <summary>
    /// Set by DisposeAsync; it blocks new starts and makes queued refreshes finish without touching
    /// the writer or publisher.
    /// </summary>
    private bool closed;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        TaskCompletionSource? completion = null;
        Task start;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (starting is null)
            {
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                starting = completion.Task;
            }
            start = starting;
        }

        if (completion is not null)
            _ = StartCoreAsync(completion);
        // All callers share one startup, so cancelling this token only ends this caller's wait,
        // not the startup itself.
        return start.WaitAsync(cancellationToken);
    }

    private async Task StartCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            writer = appearance.AcquireWriter();
            publisher = notifications.AcquirePublisher();
            // The callback ignores its token and queues a refresh; a change arriving before the
            // first refresh below is simply ordered ahead of it in the chain.
            observation = await themes.SubscribeChangesAsync(_ => RefreshAsync()).ConfigureAwait(false);
            await RefreshAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            // A null writer means acquisition itself failed, so startup faults; otherwise the
            // fallback style is shown and startup still counts as complete.
            if (writer is null)
            {
                completion.TrySetException(exception);
                return;
            }

            writer.Apply(Unavailable(exception));
            publisher?.Publish();
            completion.TrySetResult();
        }
    }

    internal ValueTask RefreshAsync()
    {
        Task prior;
        TaskCompletionSource completion;
        lock (gate)
        {
            if (closed)
                return ValueTask.CompletedTask;
            // Swapping the tail under the lock gives each refresh its predecessor; for example,
            // three rapid changes produce three loads in sequence, and the last one applies the
            // newest style.
            prior = refreshing;
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            refreshing = completion.Task;
        }

        _ = RefreshCoreAsync(prior, completion);
        // Failures are not reported through this task; RefreshCoreAsync reports them by applying
        // the fallback style.
        return new ValueTask(completion.Task);
    }

    private async Task RefreshCoreAsync(Task prior, TaskCompletionSource completion)
    {
        try
        {
            // The predecessor's outcome is ignored; it is awaited only to keep refreshes in order.
            try { await prior.ConfigureAwait(false); } catch (Exception) { }
            lock (gate)
            {
                // Checked after waiting, since disposal may have begun while this refresh was
                // queued.
                if (closed)
                {
                    completion.TrySetResult();
                    return;
                }
            }

            // Assumes startup has set the writer and publisher; if it has not, the exception lands
            // in the catch, whose null-conditional calls then do nothing.
            var target = writer!;
            var style = await themes.GetAppearanceAsync().ConfigureAwait(false);
            target.Apply(style);
            publisher!.Publish();
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            writer?.Apply(Unavailable(exception));
            publisher?.Publish();
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// The fallback names only the exception type, not its message.
    /// </summary>
    private static AppearanceStyle Unavailable(Exception error) => BundledThemeCatalog.DefaultStyle with
    {
        Error = $"Theme appearance could not be loaded ({error.GetType().Name}). {BundledThemeCatalog.Default.Name} is applied."
    };

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? completion = null;
        Task start;
        Task dispose;
        lock (gate)
        {
            // Set before the disposal check, so refreshes requested from now on complete without
            // work, even on repeated calls.
            closed = true;
            if (disposal is null)
            {
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                disposal = completion.Task;
            }
            // If disposal comes before any start, startup counts as already complete.
            start = starting ?? Task.CompletedTask;
            dispose = disposal;
        }

        if (completion is not null)
            _ = DisposeCoreAsync(start, completion);
        return new ValueTask(dispose);
    }

    private async Task DisposeCoreAsync(Task startup, TaskCompletionSource completion)
    {
        try
        {
            // Awaiting startup makes sure the observation, writer and publisher fields are
            // assigned before they are released; a startup failure is ignored here.
            try { await startup.ConfigureAwait(false); } catch (Exception) { }
            try
            {
                if (observation is not null)
                    await observation.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                Task pending;
                lock (gate)
                    pending = refreshing;
                try { await pending.ConfigureAwait(false); } catch (Exception) { }
                writer?.Dispose();
                publisher?.Dispose();
            }
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }
}
