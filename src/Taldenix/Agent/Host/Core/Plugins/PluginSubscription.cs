/*
 * Wraps a plugin callback as a subscription owned by a plugin generation lifetime. SubscribeAsync
 * builds the wrapper, passes its InvokeAsync to the caller's subscribe function, stores the
 * returned source and registers the wrapper with the generation. If registration throws
 * InvalidOperationException, the wrapper is disposed and the exception rethrown. Each delivery
 * enters the generation as a callback invocation, runs the callback with the generation's lifetime
 * token, and records entry, failure and exit with elapsed milliseconds. DisposeAsync clears the
 * callback and source under the lock, releases from the generation, then disposes the source, so
 * later deliveries find no callback and return.
 */
using System.Diagnostics;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginSubscription<T> : IPluginRegistration where T : notnull
{
    private readonly PluginGenerationLifetime generation;
    private readonly string name;
    private readonly string publisher;
    private readonly Func<T, Guid?>? projectId;
    private Func<T, CancellationToken, ValueTask>? callback;
    private IAsyncDisposable? source;
    private bool disposed;
    private readonly object gate = new();

    private PluginSubscription(PluginGenerationLifetime generation,
        string name, string publisher,
        Func<T, CancellationToken, ValueTask> callback,
        Func<T, Guid?>? projectId)
    {
        this.generation = generation;
        this.name = name;
        this.publisher = publisher;
        this.callback = callback;
        this.projectId = projectId;
    }

    internal static async ValueTask<IPluginRegistration> SubscribeAsync(
        PluginGenerationLifetime generation, string name, string publisher,
        Func<Func<T, CancellationToken, ValueTask>, CancellationToken,
            ValueTask<IAsyncDisposable>> subscribe,
        Func<T, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken, Func<T, Guid?>? projectId = null)
    {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(subscribe);
        ArgumentNullException.ThrowIfNull(callback);
        // A fenced generation throws before any source is created, so nothing needs undoing.
        generation.ThrowIfFenced();
        var subscription = new PluginSubscription<T>(
            generation, name, publisher, callback, projectId);
        var source = await subscribe(subscription.InvokeAsync, cancellationToken)
            .ConfigureAwait(false);
        // The source is stored under the same lock that DisposeAsync uses to read and clear it.
        lock (subscription.gate)
            subscription.source = source;
        try
        {
            generation.OwnSubscription(subscription);
        }
        catch (InvalidOperationException)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        generation.Record(LogEventLevel.Debug, name, publisher,
            "Subscribe", "Added");
        return subscription;
    }

    public async ValueTask DisposeAsync()
    {
        IAsyncDisposable? source;
        lock (gate)
        {
            // Repeated disposal returns at once, so the generation release and source disposal
            // happen once.
            if (disposed)
                return;
            disposed = true;
            callback = null;
            source = this.source;
            this.source = null;
        }

        // Deliveries that passed the gate before disposal may still be running their callback at
        // this point.
        generation.ReleaseSubscription(this);
        if (source is not null)
            await source.DisposeAsync().ConfigureAwait(false);
        generation.Record(
            LogEventLevel.Debug, name, publisher, "Detach", "Disposed");
    }

    private async ValueTask InvokeAsync(T value, CancellationToken ownerToken)
    {
        Func<T, CancellationToken, ValueTask>? callback = null;
        PluginGenerationLifetime.Invocation? invocation;
        lock (gate)
        {
            // Entry and the callback read share the lock with DisposeAsync, so a delivery sees
            // either the live callback or null after disposal.
            if (generation.TryEnter(PluginInvocationKind.Callback, out invocation))
                callback = this.callback;
        }

        // A generation that refuses entry causes a logged skip, and the callback is not run.
        if (invocation is null)
        {
            generation.Record(LogEventLevel.Verbose, name, publisher,
                "Entry", "Skipped");
            return;
        }

        // The invocation is disposed on every path, including when disposal already cleared the
        // callback.
        using (invocation)
        {
            if (callback is null)
                return;

            var started = Stopwatch.GetTimestamp();
            var project = projectId?.Invoke(value);
            var outcome = "Completed";
            generation.Record(LogEventLevel.Verbose, name, publisher,
                "Entry", "Entered", invocation.Id, projectId: project);
            try
            {
                // The callback receives the generation's lifetime token rather than the delivery's
                // token, and any exception it throws, cancellation included, is recorded and not
                // passed back to the source.
                await callback(value, generation.Lifetime).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                outcome = "Failed";
                generation.Record(LogEventLevel.Error, name, publisher,
                    "Callback", outcome, invocation.Id, error: error,
                    projectId: project);
            }
            finally
            {
                generation.Record(LogEventLevel.Verbose, name, publisher,
                    "Exit", outcome, invocation.Id,
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    projectId: project);
            }
        }
    }
}
