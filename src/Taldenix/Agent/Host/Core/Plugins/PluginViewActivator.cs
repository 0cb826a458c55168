/*
 * Creates plugin view instances through ActivatorUtilities, taking constructor dependencies from
 * the plugin's private container when its load context published one, else from the host. The
 * private wrapper answers container self-queries with itself, sends scope factory and
 * registration-query services to the host, and prefers owned registrations, falling back to the
 * host for anything owned does not register.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

// Selects the private container for the requested view type, never the incidental parent.
public sealed class PluginViewActivator(PluginPrivateServices privateServices, IServiceProvider host)
{
    public object Create(Type viewType)
    {
        ArgumentNullException.ThrowIfNull(viewType);

        var services = privateServices.Find(viewType) is { } binding
            ? new PrivateThenHostServices(binding.Services, host)
            : host;
        return ActivatorUtilities.CreateInstance(services, viewType);
    }

    private sealed class PrivateThenHostServices(
        ServiceProvider owned,
        IServiceProvider host) : IServiceProvider, IKeyedServiceProvider, IServiceProviderIsKeyedService
    {
        /// <summary>
        /// Owned's own registration checker, fetched once; it alone decides which requests owned
        /// answers.
        /// </summary>
        private readonly IServiceProviderIsService registered = owned.GetRequiredService<IServiceProviderIsService>();

        /// <summary>
        /// For IEnumerable&lt;T&gt; the element type decides: IEnumerable&lt;IFoo&gt; goes to owned
        /// only when owned registers IFoo, so a collection comes wholly from one container, never
        /// merged.
        /// </summary>
        public object? GetService(Type serviceType)
        {
            // Returning this keeps anything that resolves the provider inside the combined view
            // instead of seeing just owned or just host.
            if (serviceType == typeof(IServiceProvider) || serviceType == typeof(IKeyedServiceProvider)
                || serviceType == typeof(IServiceProviderIsService) || serviceType == typeof(IServiceProviderIsKeyedService))
            {
                return this;
            }
            // The scope factory always comes from the host, even when owned registers it itself;
            // registration queries are answered here from both owned and host.
            return IsContainerService(serviceType) || !this.registered.IsService(Registered(serviceType))
                ? host.GetService(serviceType)
                : owned.GetService(serviceType);
        }

        public object? GetKeyedService(Type serviceType, object? serviceKey)
        {
            // Keyed requests reach owned only when it reports that exact key registered; otherwise
            // the host answers, or null when the host is not keyed.
            if (!IsContainerService(serviceType)
                && this.registered is IServiceProviderIsKeyedService keyed
                && keyed.IsKeyedService(Registered(serviceType), serviceKey))
            {
                return owned.GetKeyedService(serviceType, serviceKey);
            }
            return (host as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            this.GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException(
                $"There is no registered keyed service of type '{serviceType}' with key '{serviceKey}'.");

        /// <summary>
        /// Registration checks take the union, so a type counts as a service if either container
        /// registers it.
        /// </summary>
        public bool IsService(Type serviceType) =>
            this.registered.IsService(serviceType)
            || host.GetService<IServiceProviderIsService>()?.IsService(serviceType) == true;

        public bool IsKeyedService(Type serviceType, object? serviceKey) =>
            (this.registered as IServiceProviderIsKeyedService)?.IsKeyedService(serviceType, serviceKey) == true
            || host.GetService<IServiceProviderIsKeyedService>()?.IsKeyedService(serviceType, serviceKey) == true;

        /// <summary>
        /// IEnumerable&lt;ILogger&gt; maps to ILogger; ILogger or List&lt;ILogger&gt; are returned
        /// unchanged.
        /// </summary>
        private static Type Registered(Type serviceType) =>
            serviceType.IsConstructedGenericType
            && serviceType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? serviceType.GenericTypeArguments[0]
                : serviceType;

        /// <summary>
        /// These types are never resolved from owned by GetService or GetKeyedService.
        /// </summary>
        private static bool IsContainerService(Type serviceType) =>
            serviceType == typeof(IServiceScopeFactory)
            || serviceType == typeof(IServiceProviderIsService)
            || serviceType == typeof(IServiceProviderIsKeyedService);
    }
}
