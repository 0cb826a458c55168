/*
 * Keeps the left dock's selection, where null stands for Projects and any other value is a plugin
 * contribution key, and keeps it in step with persistence and with the plugin dock.
 * InitializeAsync runs once: it loads the saved choice, records the dock's selection counter and
 * subscribes to dock changes. After that, SelectProjectsAsync and ReadDockAsync both run under the
 * writes lock. Each saves the new value first, then sets Selected, and sends the change signal
 * only after the lock is released.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>The durable and live state of the left utility dock.
/// Projects is a dedicated canonical presence, outside the plugin-id format
/// and outside the contribution transaction. User activation of a plugin
/// contribution is persisted and broadcast.</summary>
public sealed class LeftDockLayout : IChangeNotifier, IAsyncDisposable {
    private readonly IPersist persistence;
    private readonly PluginDockHost dock;
    private readonly ChangeSignal changes = new("LeftDockLayout");
    private readonly SemaphoreSlim initialization = new(1, 1), writes = new(1, 1);
    private const string Store = "agent-ds", SelectedKey = "layout/left-selected", Projects = "projects";
    private IAsyncDisposable? subscription;
    private bool initialized;
    private long selections;

    public LeftDockLayout(IPersist persistence, [FromKeyedServices("left-panel")] PluginDockHost dock)
    {
        this.persistence = persistence;
        this.dock = dock;
    }

    /// <summary>Canonical Projects or the chosen dock contribution.</summary>
    public ContributionKey? Selected { get; private set; }

    public bool ProjectsSelected => Selected is null;

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    public async Task InitializeAsync(CancellationToken cancellationToken = default) {
        await initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            if (initialized) return;
            var persisted = await persistence.ReadStringAsync(Store, SelectedKey, cancellationToken).ConfigureAwait(false);
            // The stored "projects" value maps back to null (Projects). Any other stored text goes
            // through the bottom dock's parser.
            Selected = persisted == Projects ? null : BottomDockLayout.ParseTarget(persisted);
            // Records the current counter so that ReadDockAsync reacts only to dock selections
            // made after initialization.
            Interlocked.Exchange(ref selections, dock.Selections);
            subscription = await dock.SubscribeChangesAsync(ReadDockAsync, cancellationToken)
                .ConfigureAwait(false);
            initialized = true;
        } finally { initialization.Release(); }
        // This is reached only on the first successful run, because the early return above skips
        // it.
        changes.Send();
    }

    public async Task SelectProjectsAsync() {
        await writes.WaitAsync().ConfigureAwait(false);
        try {
            // Projects is already selected, so there is nothing to save or signal.
            if (Selected is null) return;
            // Saving before the assignment means a failed save leaves Selected unchanged and sends
            // no signal.
            await persistence.SaveStringAsync(Store, SelectedKey, Projects).ConfigureAwait(false);
            Selected = null;
        } finally { writes.Release(); }
        changes.Send();
    }

    private async ValueTask ReadDockAsync(CancellationToken cancellationToken) {
        var changed = false;
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var version = dock.Selections;
            // Exchange stores the new counter and returns the old one. For example, with 4 stored,
            // a reading of 4 returns here, while a reading of 5 goes on and leaves 5 stored.
            if (version <= Interlocked.Exchange(ref selections, version)) return;
            // If no panel is active, target is null and nothing changes.
            var target = (await dock.GetSnapshotAsync(cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(panel => panel.IsActive)?.Target;
            if (target is not null && target != Selected) {
                await persistence.SaveStringAsync(Store, SelectedKey,
                    target.PluginId + '/' + target.LocalId, cancellationToken).ConfigureAwait(false);
                Selected = target;
                changed = true;
            }
        } finally { writes.Release(); }
        if (changed) changes.Send();
    }

    public async ValueTask DisposeAsync() {
        // Exchange clears the field, so a second dispose call does not dispose the subscription
        // again.
        var current = Interlocked.Exchange(ref subscription, null);
        if (current is not null) await current.DisposeAsync().ConfigureAwait(false);
        initialization.Dispose();
        writes.Dispose();
    }
}
