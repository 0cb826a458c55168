/*
 * Keeps a control in step with data it reads asynchronously, and re-renders only when a new value
 * differs from the one last shown. Each attach starts a fresh lifetime. It runs InitializeAsync,
 * subscribes through every Owners callback, then reads once. After that, each change notice or
 * Refresh call asks UiRefresh, at background priority, for another read. Reads do not overlap: a
 * request that arrives during a read sets a flag, and the loop reads again. Detach cancels the
 * lifetime and disposes every subscription, including those added with Own.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Errors;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// A control that watches data and redraws itself only when the data actually changes.
/// </summary>
public abstract class Watching<TShown> : UserControl where TShown : System.IEquatable<TShown>
{
    /// <summary>
    /// Wraps ScheduleRefreshAsync at background dispatcher priority; Refresh asks for a read
    /// through it rather than reading directly.
    /// </summary>
    private readonly UiRefresh refresh;
    /// <summary>
    /// Null while detached and replaced on each attach, so a read started under an earlier
    /// attachment can tell it is stale.
    /// </summary>
    private CancellationTokenSource? lifetime;
    private readonly List<System.IAsyncDisposable> subscriptions = new();
    private bool running;
    /// <summary>
    /// Set when a refresh is requested during a read; several requests during one read lead to just
    /// one more pass of the loop.
    /// </summary>
    private bool pending;
    /// <summary>
    /// Separates "nothing rendered yet" from a rendered default value, so the first read of each
    /// attachment always renders.
    /// </summary>
    private bool hasLast;
    private TShown? last;

    protected Watching() => refresh = new UiRefresh(() => _ = ScheduleRefreshAsync(), DispatcherPriority.Background);

    protected virtual IEnumerable<UiChangeSubscription> Owners => [];

    protected abstract Task<TShown> ReadAsync(CancellationToken cancellationToken);

    protected virtual Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected abstract void Render(TShown? previous, TShown current);

    protected void Own(System.IAsyncDisposable subscription) => subscriptions.Add(subscription);

    protected void Refresh() => refresh.Request();

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Clearing the last value makes the first read after reattaching render, even if the data
        // is unchanged.
        hasLast = false;
        last = default;
        CancellationTokenSource started = new();
        lifetime = started;
        _ = StartAsync(started.Token);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _ = StopAsync();
    }

    private async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await InitializeAsync(cancellationToken);
            foreach (UiChangeSubscription owner in Owners)
            {
                // Each owner subscribes with OnChangedAsync as its callback and returns the
                // subscription to dispose.
                System.IAsyncDisposable subscription = await owner(OnChangedAsync, cancellationToken);
                // If the control detached meanwhile, StopAsync may already have emptied the list,
                // so this subscription is disposed here instead of being added.
                if (cancellationToken.IsCancellationRequested)
                {
                    await subscription.DisposeAsync();
                    return;
                }

                subscriptions.Add(subscription);
            }

            await ScheduleRefreshAsync();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (System.Exception error)
        {
            Fail(error);
        }
    }

    private ValueTask OnChangedAsync(CancellationToken cancellationToken)
    {
        Refresh();
        return ValueTask.CompletedTask;
    }

    private async Task ScheduleRefreshAsync()
    {
        CancellationTokenSource? current = lifetime;
        // A request that has no live lifetime is dropped.
        if (current == null || current.IsCancellationRequested) return;
        if (running)
        {
            pending = true;
            return;
        }

        running = true;
        try
        {
            do
            {
                pending = false;
                TShown read = await ReadAsync(current.Token);
                // A read that finishes after detach or reattach is discarded without rendering.
                if (current.IsCancellationRequested) return;
                // For example, with 3 shown, reading 3 skips Render, while reading 4 calls Render
                // with previous 3.
                if (!hasLast || !System.Collections.Generic.EqualityComparer<TShown>.Default.Equals(last, read))
                {
                    Render(hasLast ? last : default, read);
                    last = read;
                    hasLast = true;
                }
            } while (pending);
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested)
        {
        }
        catch (System.Exception error)
        {
            // The error is reported and the loop ends; running is reset, so the next request
            // starts a new loop.
            Fail(error);
        }
        finally
        {
            running = false;
            // A request from a newer attachment that arrived while this loop was ending still runs.
            if (pending && lifetime != current) _ = ScheduleRefreshAsync();
        }
    }

    private void Fail(System.Exception error) => UiRegion.Report(this, error);

    private async Task StopAsync()
    {
        CancellationTokenSource? ending = lifetime;
        // Clearing lifetime first makes any refresh scheduled after this point return at once.
        lifetime = null;
        if (ending == null) return;

        await ending.CancelAsync();
        // The list is copied and cleared before any awaited disposal, so it does not change while
        // being iterated.
        System.IAsyncDisposable[] owned = subscriptions.ToArray();
        subscriptions.Clear();
        foreach (System.IAsyncDisposable subscription in owned) await subscription.DisposeAsync();
        // The token source is disposed last, after the subscriptions that were given its token.
        ending.Dispose();
    }
}
