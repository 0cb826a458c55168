using System.Threading;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>Host-wide and plugin-scoped views of the shared settings store.</summary>
public interface IHostSettings : IPluginSettings
{
    /// <summary>
    /// The callback receives the store's cancellation token; disposing the returned subscription
    /// stops further callbacks.
    /// </summary>
    ValueTask<IChangeSubscription> SubscribeAsync(
        Func<PluginSettingChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);
}
