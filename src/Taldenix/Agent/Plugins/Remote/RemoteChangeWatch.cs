using Taldenix.Agent.Remote;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>A plugin's set of Web Controllers watching for changes: the timer runs only while something watches, and a watcher whose connection goes away is dropped.</summary>
public sealed class RemoteChangeWatch : IDisposable
{
    /// <summary>The upper bound on a change notification being sent.</summary>
    public static TimeSpan Tick { get; } = TimeSpan.FromMilliseconds(250);

    private readonly RemoteLink link;
    private readonly string eventType;
    private readonly TimeProvider time;
    private readonly ILogger? logger;
    private readonly object gate = new();
    private readonly HashSet<string> watchers = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim ticking = new(1, 1);
    private ITimer? timer;
    private int dirty;

    /// <summary>Starts watching a plugin's changes, sending the given event type.</summary>
    /// <param name="link">The plugin link to send on.</param>
    /// <param name="eventType">The event type of each change notification.</param>
    /// <param name="time">The time provider creating the notification timer.</param>
    /// <param name="logger">The host's logger.</param>
    public RemoteChangeWatch(RemoteLink link, string eventType, TimeProvider time, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(link);
        this.link = link;
        this.eventType = eventType;
        this.time = time;
        this.logger = logger;
        link.ClientsChanged += OnClientsChanged;
    }

    /// <summary>Whether any controller is watching.</summary>
    public bool Watched { get { lock (gate) return watchers.Count > 0; } }

    /// <summary>Starts watching (a Web Controller subscribing), and starts the notification timer with the first watcher.</summary>
    /// <param name="controller">The watching controller.</param>
    public void Add(string controller)
    {
        lock (gate)
        {
            watchers.Add(controller);
            // The timer is created only with the first watcher. Later adds reuse it, and it fires
            // every Tick (250 ms).
            timer ??= time.CreateTimer(_ => _ = TickAsync(), null, Tick, Tick);
        }
    }

    /// <summary>Stops watching with the given controller; the timer stops when no watcher is left.</summary>
    /// <param name="controller">The stopping controller.</param>
    public void Remove(string controller)
    {
        lock (gate)
        {
            RemoveWatcher(controller);
        }
    }

    /// <summary>Marks the plugin as changed; it is sent at the next timer tick (concurrent mutations coalesce to one sending).</summary>
    public void Changed() => Interlocked.Exchange(ref dirty, 1);

    /// <summary>The notification tick: sends the change to each watching controller when the plugin has changed, an unavailable watcher dropped and a failed sending logged (one sending at a time).</summary>
    public async Task TickAsync()
    {
        // Only one tick runs at a time. A timer callback that arrives while a slow send is still
        // in progress returns at once, and the change flag stays set for the next tick.
        if (!await ticking.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            // Clearing the flag before sending means a Changed() call made during the sends sets
            // it again, so that change goes out on a later tick. Several changes within one tick
            // produce one notification.
            if (Interlocked.Exchange(ref dirty, 0) == 0)
            {
                return;
            }
            string[] by;
            lock (gate)
            {
                by = [.. watchers];
            }
            foreach (var watcher in by)
            {
                try
                {
                    await link.SendAsync(watcher, eventType, RemoteEmpty.Value).ConfigureAwait(false);
                }
                catch (RemoteUnavailableException)
                {
                    // An unreachable controller is dropped. If it was the last watcher, the timer
                    // stops too.
                    Remove(watcher);
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    RemoteLog.Warning(logger, $"The Remote {eventType} for {watcher} was not sent", error);
                }
            }
        }
        finally
        {
            ticking.Release();
        }
    }

    /// <summary>Stops reacting to connection changes and the notification timer.</summary>
    public void Dispose()
    {
        // Unsubscribing first keeps a late connection change from touching the set after it is
        // cleared.
        link.ClientsChanged -= OnClientsChanged;
        lock (gate)
        {
            watchers.Clear();
            timer?.Dispose();
            timer = null;
        }
    }

    private void OnClientsChanged()
    {
        // Ids are gathered before taking the lock so that reading link.Clients does not happen
        // under gate.
        var connected = new HashSet<string>();
        foreach (var client in link.Clients)
        {
            connected.Add(client.ClientId);
        }
        lock (gate)
        {
            // ToArray snapshots the ids to drop, because RemoveWatcher changes the set being
            // enumerated.
            foreach (var watcher in watchers.Where(watcher => !connected.Contains(watcher)).ToArray())
            {
                RemoveWatcher(watcher);
            }
        }
    }

    // Caller holds gate; the timer is stopped when no watcher is left.
    private void RemoveWatcher(string watcher)
    {
        watchers.Remove(watcher);
        // The timer is kept while any watcher remains. Removing an id that is not present still
        // stops the timer if the set is empty.
        if (watchers.Count > 0)
        {
            return;
        }
        timer?.Dispose();
        timer = null;
    }
}
