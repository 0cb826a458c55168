using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>The durable state of the right plugin dock: the panel the user last opened there,
/// kept across runs, and forgotten when that panel is closed. Written the way
/// <see cref="LeftDockLayout"/> keeps the left dock's choice.</summary>
public sealed class RightDockLayout : IChangeNotifier, IAsyncDisposable {
    private readonly IPersist persistence;
    private readonly PluginDockHost dock;
    private readonly ChangeSignal changes = new("RightDockLayout");
    private readonly SemaphoreSlim initialization = new(1, 1), writes = new(1, 1);
    /// <summary>The persisted value is "pluginId/localId", or empty for no panel.</summary>
    private const string Store = "agent-ds", SelectedKey = "layout/right-selected";
    private IAsyncDisposable? subscription;
    private bool initialized;
    private long selections;

    public RightDockLayout(IPersist persistence, [FromKeyedServices("right-panel")] PluginDockHost dock)
    {
        this.persistence = persistence;
        this.dock = dock;
    }

    /// <summary>The panel last opened in the right dock, or null when none is open.</summary>
    public ContributionKey? Selected { get; private set; }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    public async Task InitializeAsync(CancellationToken cancellationToken = default) {
        await initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            if (initialized) return;
            Selected = BottomDockLayout.ParseTarget(
                await persistence.ReadStringAsync(Store, SelectedKey, cancellationToken).ConfigureAwait(false));
            Interlocked.Exchange(ref selections, dock.Selections);
            subscription = await dock.SubscribeChangesAsync(ReadDockAsync, cancellationToken).ConfigureAwait(false);
            initialized = true;
        } finally { initialization.Release(); }
        changes.Send();
    }

    /// <summary>The panel was closed: it is no longer the one to bring back.</summary>
    public void Closed(ContributionKey target) {
        ArgumentNullException.ThrowIfNull(target);
        _ = ForgetAsync(target);
    }

    private async Task ForgetAsync(ContributionKey target) {
        await writes.WaitAsync().ConfigureAwait(false);
        try {
            if (Selected != target) return;
            await persistence.SaveStringAsync(Store, SelectedKey, string.Empty).ConfigureAwait(false);
            Selected = null;
        } finally { writes.Release(); }
        changes.Send();
    }

    private async ValueTask ReadDockAsync(CancellationToken cancellationToken) {
        var changed = false;
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var version = dock.Selections;
            // Only a user activation newer than the last one seen is remembered.
            if (version <= Interlocked.Exchange(ref selections, version)) return;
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
        var current = Interlocked.Exchange(ref subscription, null);
        if (current is not null) await current.DisposeAsync().ConfigureAwait(false);
        initialization.Dispose();
        writes.Dispose();
    }
}
