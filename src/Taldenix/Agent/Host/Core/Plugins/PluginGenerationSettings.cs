using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A plugin generation's settings: the prepared host settings of its definition, read and saved as
/// operations of the generation, with subscriptions owned by it.
/// </summary>
internal sealed class PluginGenerationSettings(IHostSettings settings, PluginGenerationLifetime generation) : IPluginSettings
{
    public async ValueTask<PluginSettingValues> GetAsync(SettingsContext context, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await settings.GetAsync(context, operation.Token).ConfigureAwait(false);
    }

    public async ValueTask SaveAsync(PluginSettingValues values, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await settings.SaveAsync(values, operation.Token).ConfigureAwait(false);
    }

    public ValueTask<IPluginRegistration> SubscribeAsync(Func<PluginSettingChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => PluginSubscription<PluginSettingChanged>.SubscribeAsync(generation, "SettingsChanged", generation.PluginId,
            async (relay, token) => await settings.SubscribeAsync(relay, token).ConfigureAwait(false),
            callback, cancellationToken);

    public async ValueTask<StructuredSettingView> GetStructuredAsync(string key, SettingsContext context,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await settings.GetStructuredAsync(key, context, operation.Token).ConfigureAwait(false);
    }

    public async ValueTask<StructuredChangeResult> ChangeStructuredAsync(StructuredChange change,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await settings.ChangeStructuredAsync(change, operation.Token).ConfigureAwait(false);
    }
}
