using Avalonia.Threading;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Coalesces redraw requests: any number of <see cref="Request"/> calls before the dispatcher gets
/// to the posted work run the action once, at the given priority, on the UI thread.
/// </summary>
public sealed class UiRefresh(Action action, DispatcherPriority priority)
{
    private int queued;

    public UiRefresh(Action action) : this(action, DispatcherPriority.Background)
    {
    }

    public void Request()
    {
        if (Interlocked.Exchange(ref queued, 1) == 1)
            return;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before the action runs, so a request made while it runs queues one more pass.
            Volatile.Write(ref queued, 0);
            action();
        }, priority);
    }
}
