/*
 * Ties a plugin id and generation to a private ServiceProvider that Revoke detaches, after which
 * reading Services throws.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

// Owns the container that must be CLOSED — ServiceProvider, not the IServiceProvider field type.
internal sealed class PrivateServiceBinding(string pluginId, Guid generationId, ServiceProvider services)
{
    private ServiceProvider? services = services;

    internal string PluginId { get; } = pluginId;
    internal Guid GenerationId { get; } = generationId;
    internal ServiceProvider Services =>
        Volatile.Read(ref this.services) ?? throw new InvalidOperationException($"Plugin '{this.PluginId}' generation {this.GenerationId} has retired its private services.");

    /// <summary>
    /// Only the first caller receives the provider to dispose; every later call returns null.
    /// </summary>
    internal ServiceProvider? Revoke() => Interlocked.Exchange(ref this.services, null);
}
