/*
 * Holds the global collapsed flag of the sidebar, backed by the "sidebar-collapsed" core setting,
 * and signals subscribers whenever the flag changes. InitializeAsync loads the value and
 * subscribes to setting changes. ToggleAsync flips the value and saves it, and SettingChangedAsync
 * mirrors changes made elsewhere.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using System.Text.Json;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>The durable visibility preference of the shell's exclusive sidebar.</summary>
public sealed class SidebarLayout : IChangeNotifier, IDisposable
{
    private readonly CoreSettings settings;
    private readonly ChangeSignal changes;
    private readonly SemaphoreSlim writes = new(1, 1);
    private IChangeSubscription? settingsChanges;
    private bool initialized;
    private bool disposed;

    public SidebarLayout(CoreSettings settings)
    {
        this.settings = settings;
        changes = new ChangeSignal(nameof(SidebarLayout));
    }

    public bool Collapsed { get; private set; }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        return this.changes.SubscribeAsync(callback, cancellationToken);
    }

    public async Task InitializeAsync()
    {
        if (this.initialized)
        {
            return;
        }
        PluginSettingValues values = await this.settings.GetAsync();
        Collapsed = values.Get<bool>("sidebar-collapsed");
        settingsChanges = await this.settings.SubscribeAsync(SettingChangedAsync);
        this.initialized = true;
        // Subscribers that registered before initialisation learn the stored value here.
        this.changes.Send();
    }

    public async Task ToggleAsync()
    {
        // Serialises toggles. With stored false, two toggles running together could both read
        // false and save true; with the semaphore, the first saves true and the second saves
        // false.
        await this.writes.WaitAsync();
        try
        {
            PluginSettingValues values = await this.settings.GetAsync();
            bool collapsed = !values.Get<bool>("sidebar-collapsed");
            values.Set("sidebar-collapsed", collapsed);
            await this.settings.SaveAsync(values);
            // Collapsed changes only after SaveAsync returns, so a failed save leaves it and the
            // subscribers on the old value.
            Collapsed = collapsed;
            this.changes.Send();
        }
        finally
        {
            this.writes.Release();
        }
    }

    private ValueTask SettingChangedAsync(
        PluginSettingChanged change,
        CancellationToken cancellationToken)
    {
        // Changes to other keys and project-scoped values (non-null ProjectId) are ignored.
        if (this.disposed || change.Key != "sidebar-collapsed" || change.Context.ProjectId is not null)
        {
            return ValueTask.CompletedTask;
        }
        JsonElement? value = change.Value;
        // Any value other than JSON true, including null, means expanded.
        Collapsed = value?.ValueKind == JsonValueKind.True;
        this.changes.Send();
        return ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        // Set first so that late setting callbacks return without touching Collapsed.
        this.disposed = true;
        settingsChanges?.DisposeAsync().AsTask();
        this.writes.Dispose();
    }
}
