using Taldenix.Agent.Host.Core.Session;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Shows in the native title bar the chat the native window is on right now, and renames the title
/// whenever that changes.
/// </summary>
/// <remarks>
/// <para>
/// The title belongs to the native interface alone. The browser leaves the tab title to its page,
/// and the headless host has no window at all, so on every other host this observation is never
/// started.
/// </para>
/// <para>
/// The change never arrives on the UI thread: the core runs on its own dispatcher and the title is
/// window state, so the push is re-entered onto the UI thread before the title is read.
/// </para>
/// </remarks>
internal sealed class DesktopSessionTitle : IAsyncDisposable
{
    private readonly ISessionsView sessions;
    private readonly Func<Action, Task> dispatch;
    private readonly Action<string> setTitle;
    private readonly ILogger logger;
    private readonly object gate = new();
    private readonly HashSet<Task> pending = [];
    private Task? startup;
    private Task? disposal;
    private IAsyncDisposable? subscription;
    private bool closed;
    private string? applied;

    public DesktopSessionTitle(ISessionsView sessions, Func<Action, Task> dispatch, Action<string> setTitle, Serilog.ILogger logger)
    {
        this.sessions = sessions;
        this.dispatch = dispatch;
        this.setTitle = setTitle;
        this.logger = logger;
    }

    internal void Start()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // Started at most once; later calls reuse the same task, and a call after disposal
            // throws.
            startup ??= StartCoreAsync();
        }
    }

    private async Task StartCoreAsync()
    {
        try
        {
            IAsyncDisposable sessionSubscription = await sessions.NavigationChanges
                .SubscribeChangesAsync(_ =>
                {
                    Refresh();
                    return ValueTask.CompletedTask;
                })
                .ConfigureAwait(false);

            // Refresh runs after storing the subscription so a title is set even if no change ever
            // arrives.
            subscription = sessionSubscription;
            Refresh();
        }
        catch (Exception exception)
        {
            logger.Error(exception, "Native session title observation could not start");
        }
    }

    private void Refresh()
    {
        Task posted;
        lock (gate)
        {
            if (closed)
            {
                return;
            }
        }

        try
        {
            // Posted outside the lock, so a dispatcher that runs Apply inline cannot deadlock on
            // the gate.
            posted = dispatch(Apply);
        }
        catch (Exception exception)
        {
            logger.Error(exception, "Native session title refresh could not be posted");
            return;
        }

        lock (gate)
        {
            // Tracked so disposal can wait for pushes still in flight; ObserveAsync removes it
            // when it ends.
            pending.Add(posted);
            _ = ObserveAsync(posted);
        }
    }

    private void Apply()
    {
        lock (gate)
        {
            // Checked again on the UI thread because disposal may have begun between posting and
            // running.
            if (closed)
            {
                return;
            }

            SessionsNavigation navigation = sessions.Navigation;
            // No selection or an unknown row gives an empty title rather than keeping the previous
            // one.
            string title = navigation.SelectedSessionId is { } selected ? navigation.Row(selected)?.Title ?? string.Empty : string.Empty;
            // Skips redundant window updates when a navigation change did not alter the visible
            // title.
            if (title == applied)
            {
                return;
            }

            setTitle(title);
            applied = title;
        }
    }

    private async Task ObserveAsync(Task posted)
    {
        try
        {
            await posted.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.Error(exception, "Native session title refresh failed");
        }
        finally
        {
            lock (gate)
            {
                pending.Remove(posted);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            closed = true;
            // Every call returns the same disposal task, so repeated disposal waits on one
            // teardown.
            return new ValueTask(disposal ??= DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        Task? start = startup;
        if (start is not null)
        {
            // Waits for startup so a subscription still being created is disposed too rather than
            // leaked.
            await start.ConfigureAwait(false);
        }

        if (subscription is not null)
        {
            await subscription.DisposeAsync().ConfigureAwait(false);
        }

        Task[] outstanding;
        lock (gate)
        {
            // Copied under the lock because ObserveAsync removes entries concurrently.
            outstanding = [.. pending];
        }

        try
        {
            await Task.WhenAll(outstanding).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Already logged where the push failed; a refresh that never ran changes nothing.
        }
    }
}
