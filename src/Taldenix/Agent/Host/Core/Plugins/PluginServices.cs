/*
 * Gives a plugin generation a service facade that passes imports and exports to an optional core
 * service registration and exposes the logger factory. When there is no registration, Import,
 * TryImport and Export all throw InvalidOperationException.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginServices : IPluginServices
{
    /// <summary>
    /// Null when the generation has no registration. Every import or export call then throws rather
    /// than doing nothing.
    /// </summary>
    private readonly CoreServiceRegistration? _coreServices;

    public PluginServices(CoreServiceRegistration? coreServices, ILoggerFactory logging)
    {
        _coreServices = coreServices;
        Logging = logging;
    }

    public T Import<T>(string roleId, string exportId) where T : class
    {
        return Imports().Import<T>(roleId, exportId);
    }

    public bool TryImport<T>(string roleId, string exportId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? service)
        where T : class
    {
        return Imports().TryImport(roleId, exportId, out service);
    }

    public void Export<T>(string exportId, T service) where T : class
    {
        (_coreServices ?? throw new InvalidOperationException("This generation exports no services.")).Export(exportId, service);
    }

    public ILoggerFactory Logging { get; }

    /// <summary>
    /// Throws when there is no registration and also when the registration has null imports. In
    /// both cases TryImport throws instead of returning false.
    /// </summary>
    private ExportedServiceImports Imports()
    {
        return _coreServices?.Imports ?? throw new InvalidOperationException("This generation declares no service imports.");
    }
}
