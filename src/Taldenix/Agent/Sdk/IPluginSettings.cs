/*
 * Declares the contract a plugin uses to read its setting values for a context, save them, and be
 * called back when they change. Structured reads and per-item changes are optional: their default
 * bodies throw NotSupportedException, so only implementations that support them need to override
 * them.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Sdk;

public interface IPluginSettings
{
    ValueTask<PluginSettingValues> GetAsync(
        SettingsContext context,
        CancellationToken cancellationToken = default);

    ValueTask SaveAsync(
        PluginSettingValues values,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The callback gets each change together with a cancellation token, and the returned
    /// registration is the handle for the subscription.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeAsync(
        Func<PluginSettingChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);

    ValueTask<StructuredSettingView> GetStructuredAsync(
        string key,
        SettingsContext context,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("This settings implementation has no structured settings.");
    }

    ValueTask<StructuredChangeResult> ChangeStructuredAsync(
        StructuredChange change,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("This settings implementation has no structured settings.");
    }
}
