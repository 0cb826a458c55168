using Taldenix.Agent.Sdk;
using Taldenix.Agent.Remote;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Tells the devices watching when the service's projects or sessions change, and answers when one
/// asks to be put on or taken off the list of those watching.
/// </summary>
internal sealed class RemoteRoster : IAsyncDisposable
{
    /// <summary>The task types the roster handles.</summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "roster.watch", "roster.unwatch",
    };

    /// <summary>Reports whether a task type is handled here.</summary>
    public static bool Handles(string type) => Types.Contains(type);

    /// <summary>Where the roster is taken from.</summary>
    private readonly ISessionManager sessions;

    /// <summary>The line to the devices, over which answers go.</summary>
    private readonly RemoteLink link;

    /// <summary>Tells the devices watching that the roster changed.</summary>
    private readonly RemoteChangeWatch watch;

    /// <summary>The registration of the projects subscription, held until the slot goes.</summary>
    private IPluginRegistration? projectChanges;

    /// <summary>The registration of the sessions subscription, held until the slot goes.</summary>
    private IPluginRegistration? sessionChanges;

    /// <summary>Keeps references and builds the watch.</summary>
    /// <param name="sessions">Where the roster is taken from.</param>
    /// <param name="link">The line from the relay, which hands out devices' requests.</param>
    /// <param name="time">The clock the watch throttle counts in, the slot's own.</param>
    /// <param name="logger">Where a failed send is written.</param>
    public RemoteRoster(ISessionManager sessions, RemoteLink link, TimeProvider time, ILogger logger)
    {
        this.sessions = sessions;
        this.link = link;
        // The watch is built here rather than in StartAsync, so Watch is usable and DisposeAsync
        // has it to end even if the subscriptions never started.
        watch = new RemoteChangeWatch(link, "roster.changed", time, logger);
    }

    /// <summary>The watch that tells devices the roster changed.</summary>
    internal RemoteChangeWatch Watch => watch;

    /// <summary>Subscribes to the service's project and session changes.</summary>
    /// <param name="cancellationToken">Ends the wait for the subscriptions.</param>
    /// <returns>A task that completes when the subscriptions are in place.</returns>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The registrations are held for the slot's life and released when it goes.
        projectChanges = await sessions.SubscribeProjectsAsync(
            (_, _) => Changed(), cancellationToken).ConfigureAwait(false);
        // If this second subscription fails, the first stays registered and is released by
        // DisposeAsync, which checks each for null.
        sessionChanges = await sessions.SubscribeSessionsAsync(
            (_, _) => Changed(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Adds or removes the device as a watcher, and answers.</summary>
    /// <param name="from">The device the request came from.</param>
    /// <param name="message">The request itself.</param>
    /// <param name="cancellationToken">Ends the answer if the line closes.</param>
    /// <returns>A task that completes when the device has been answered.</returns>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        // Watching and unwatching are both answered with an "ok".
        if (message.Type == "roster.watch") watch.Add(from);
        else watch.Remove(from);
        await link.SendAsync(from, "ok",
            RemoteEmpty.Value, message.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Releases the subscriptions.</summary>
    public async ValueTask DisposeAsync()
    {
        // The watch is ended before the subscriptions, so a change arriving during teardown finds
        // nothing left to send to.
        watch.Dispose();
        if (projectChanges is not null) await projectChanges.DisposeAsync().ConfigureAwait(false);
        if (sessionChanges is not null) await sessionChanges.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Puts what changed onto the shared watch, which counts those waiting and decides what to say.</summary>
    /// <returns>A completed task, since the watch sends from its own time rather than from here.</returns>
    private ValueTask Changed()
    {
        // Only marks the change; the watch decides when to send, so a burst of project and session
        // changes can be told as one.
        watch.Changed();
        return ValueTask.CompletedTask;
    }
}
