using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Observes the runtime-owned bottom dock independently of the shell's visibility setting. The
/// dock stays active after hiding so its plugin can retain renderer state; selecting a panel
/// while hidden makes it visible, and manual hiding is persisted independently from the active
/// panel.
/// </summary>
public sealed class BottomDockLayout : IChangeNotifier, IAsyncDisposable
{
    private const string Store = "agent-ds";
    private const string SelectedKey = "layout/bottom-selected";
    private readonly CoreSettings settings;
    private readonly IPersist persistence;
    private readonly PluginDockHost dock;
    private readonly ChangeSignal changes = new("BottomDockLayout");
    private readonly SemaphoreSlim initialization = new(1, 1);
    private readonly SemaphoreSlim writes = new(1, 1);
    private IAsyncDisposable? subscription;
    private IChangeSubscription? settingsChanges;
    private bool initialized;
    private bool disposed;
    private long selections;

    public BottomDockLayout(CoreSettings settings, IPersist persistence, [FromKeyedServices("bottom-panel")] PluginDockHost dock) =>
        (this.settings, this.persistence, this.dock) = (settings, persistence, dock);

    /// <summary>
    /// True when the user wants the bottom dock shown. This is deliberately distinct from
    /// <see cref="Selected"/>: hiding the shell region does not deactivate the runtime-owned
    /// panel, so its contributed renderer remains alive.
    /// </summary>
    public bool Visible { get; private set; }

    /// <summary>True while the runtime has at least one enabled panel of the required surface.</summary>
    public bool Available { get; private set; }

    /// <summary>True when both the user preference and the plugin capability say the dock is usable.</summary>
    public bool Shown => Visible && Available;

    /// <summary>
    /// Last runtime-active selected panel or tab. The value is service-local shell state and
    /// survives a hide/show cycle, unlike the boolean dock preference.
    /// </summary>
    public ContributionKey? Selected { get; private set; }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
        changes.SubscribeAsync(callback, cancellationToken);

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Initialization runs once; the semaphore makes a concurrent call wait and then
            // return.
            if (initialized)
            {
                return;
            }

            var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
            Visible = values.Get<bool>("bottom-dock-visible");
            settingsChanges = await settings
                .SubscribeAsync((change, token) => SettingChangedAsync(change, token), cancellationToken)
                .ConfigureAwait(false);
            var selected = await persistence.ReadStringAsync(Store, SelectedKey, cancellationToken).ConfigureAwait(false);
            Selected = ParseTarget(selected);
            // The counter baseline is taken before subscribing, so selections made before start do
            // not count as a user switch that shows the dock.
            Interlocked.Exchange(ref selections, dock.Selections);
            subscription = await dock.SubscribeChangesAsync(
                ReadDockAsync, cancellationToken).ConfigureAwait(false);
            // The initial read follows the subscription, so a dock change arriving between the two
            // is not missed.
            await ReadDockAsync(cancellationToken).ConfigureAwait(false);
            initialized = true;
        }
        finally
        {
            initialization.Release();
        }

        changes.Send();
    }

    public async Task ToggleAsync()
    {
        await writes.WaitAsync().ConfigureAwait(false);
        try
        {
            // With no panel available, toggling does nothing, so the preference cannot be flipped
            // for a dock that cannot show.
            if (!Available)
            {
                return;
            }

            var values = await settings.GetAsync().ConfigureAwait(false);
            // The flip reads the saved setting rather than Visible, which can lag behind the
            // setting-change callback.
            var visible = !values.Get<bool>("bottom-dock-visible");
            await SaveVisibleAsync(visible).ConfigureAwait(false);
        }
        finally
        {
            writes.Release();
        }

        changes.Send();
    }

    private async ValueTask ReadDockAsync(CancellationToken cancellationToken)
    {
        await writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        var shouldNotify = false;
        try
        {
            var currentSelections = dock.Selections;
            // True only when the dock's selection counter rose since the last read; the exchange
            // records the new count either way.
            bool selected = currentSelections > Interlocked.Exchange(ref selections, currentSelections);
            var catalog = await dock.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
            bool available = !catalog.IsEmpty;
            var snapshots = await dock.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            // A panel counts as available when it is either in the catalog or already has a
            // snapshot.
            available |= snapshots.Count > 0;
            var active = snapshots.FirstOrDefault(panel => panel.IsActive)?.Target;
            shouldNotify = available != Available;
            Available = available;
            // Only the first active snapshot is kept, and it is persisted as
            // "<pluginId>/<localId>".
            if (active is not null && active != Selected)
            {
                await persistence.SaveStringAsync(
                    Store, SelectedKey, $"{active.PluginId}/{active.LocalId}", cancellationToken).ConfigureAwait(false);
                Selected = active;
                shouldNotify = true;
            }

            // A refreshed manifest is not a user selection: it may arrive while the panel is
            // hidden, for example after its plugin becomes ready. Only an actual panel switch
            // makes the dock visible and persists that manual-show preference.
            if (selected && !Visible)
            {
                await SaveVisibleAsync(true).ConfigureAwait(false);
                shouldNotify = true;
            }
        }
        finally
        {
            writes.Release();
        }

        if (shouldNotify)
        {
            changes.Send();
        }
    }

    private ValueTask SettingChangedAsync(PluginSettingChanged change, CancellationToken cancellationToken)
    {
        // Only the global setting counts; per-project overrides are ignored.
        if (disposed || change.Key != "bottom-dock-visible" || change.Context.ProjectId is not null)
        {
            return ValueTask.CompletedTask;
        }

        // Any value except JSON true, including a missing one, reads as hidden.
        Visible = change.Value is JsonElement { ValueKind: JsonValueKind.True };
        changes.Send();
        return ValueTask.CompletedTask;
    }

    private async Task SaveVisibleAsync(bool visible)
    {
        var values = await settings.GetAsync().ConfigureAwait(false);
        values.Set("bottom-dock-visible", visible);
        await settings.SaveAsync(values).ConfigureAwait(false);
        Visible = visible;
    }

    /// <summary>Reads a normalised selection, using null for the empty and all malformed states.</summary>
    internal static ContributionKey? ParseTarget(string? value)
    {
        int separator = value?.IndexOf('/', StringComparison.Ordinal) ?? -1;
        // An absent separator, an empty plugin id or an empty local id gives null. For example
        // "a/b" parses and "/b", "a/" and "ab" do not. Only the first "/" splits, so the local id
        // may contain more.
        if (separator <= 0 || separator == value!.Length - 1)
        {
            return null;
        }

        string pluginId = value[..separator];
        return PluginIdSyntax.IsValid(pluginId)
            ? new ContributionKey(pluginId, value[(separator + 1)..])
            : null;
    }

    public async ValueTask DisposeAsync()
    {
        // Setting the flag first makes setting callbacks that are still arriving do nothing during
        // teardown.
        disposed = true;
        if (Interlocked.Exchange(ref settingsChanges, null) is { } ownedSettingsChanges)
        {
            await ownedSettingsChanges.DisposeAsync().ConfigureAwait(false);
        }

        if (Interlocked.Exchange(ref subscription, null) is { } dockChanges)
        {
            await dockChanges.DisposeAsync().ConfigureAwait(false);
        }

        initialization.Dispose();
        writes.Dispose();
    }
}
