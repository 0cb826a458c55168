/*
 * Registers the inference stack as singletons in a dependency injection collection, through two
 * entry points. AddInferenceServices adds LLM connections and their storage, account usage, model
 * listings, capability resolution, payload coding and the Tensor engine services. AddInference
 * first copies selected services from an already built host provider into the collection, adds the
 * remote engine binding and data folder, then calls AddInferenceServices. Several concrete classes
 * are registered once and then exposed under extra interfaces by factory lambdas that resolve the
 * concrete type, so every such interface hands out that one shared instance.
 */
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Registry;
using Microsoft.Extensions.DependencyInjection;
using SecureStore;
using System.Linq;

namespace Taldenix.Agent.Host.Inference;

/// <summary>The inference body's contribution to the core container: the services it borrows from the
/// host and the inference stack, registered as singletons for this generation.</summary>
public static class InferenceComposition
{
    /// <summary>The stack a service-only generation still carries: connections, credentials, account
    /// usage, model listings, and the Tensor engine registry, without the services a core generation
    /// borrows from the host.</summary>
    public static IServiceCollection AddInferenceServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddLlmConnect();
        services.AddTensorEngines(runtime: null);

        // RemoteEngineHost is registered by its concrete type so the three forwarding
        // registrations below resolve to this single instance instead of each building its own.
        services.AddSingleton<RemoteEngineHost>();
        services.AddSingleton<ILlmSelfHost>(provider => provider.GetRequiredService<RemoteEngineHost>());
        services.AddSingleton<ITensorEngines>(provider => provider.GetRequiredService<RemoteEngineHost>());
        services.AddSingleton<IEnginePreparation>(provider => provider.GetRequiredService<RemoteEngineHost>());

        // Built by a factory because the store needs the provider ids, taken as the Id of each
        // entry in the catalog's SupportedProviders, and the ICredentialStore, which AddInference
        // supplies by borrowing it from the host.
        services.AddSingleton(provider => new ConnectionStore(
            provider.GetRequiredService<ICredentialStore>(),
            provider.GetRequiredService<LlmProviderCatalog>().SupportedProviders.Select(static definition => definition.Id)));
        // One file-backed instance serves both as the connection source and as the learned-limit
        // store.
        services.AddSingleton<FileLlmConnectionSource>();
        services.AddSingleton<ILlmConnectionSource>(provider => provider.GetRequiredService<FileLlmConnectionSource>());
        services.AddSingleton<ILlmLearnedLimitStore>(provider => provider.GetRequiredService<FileLlmConnectionSource>());
        services.AddSingleton<ILlmRuntime, ScopedLlmRuntime>();
        services.AddSingleton<ConnectionService>();
        services.AddSingleton<ConnectionDrafts>();
        services.AddSingleton<IConnectionDetailsProvider, ConnectionDetails>();

        // One AccountUsage instance backs both the read interface and the refresh interface, so
        // refreshes update what readers see.
        services.AddSingleton<AccountUsage>();
        services.AddSingleton<IAccountUsage>(provider => provider.GetRequiredService<AccountUsage>());
        services.AddSingleton<IAccountUsageRefresh>(provider => provider.GetRequiredService<AccountUsage>());

        // The catalog is shared between IModelCatalog and IModelListings in the same forwarding
        // pattern.
        services.AddSingleton<ModelCatalog>();
        services.AddSingleton<IModelCatalog>(provider => provider.GetRequiredService<ModelCatalog>());
        services.AddSingleton<IModelListings>(provider => provider.GetRequiredService<ModelCatalog>());
        services.AddSingleton<ConnectionSummaries>();
        services.AddSingleton<ModelRefreshSchedule>();

        services.AddSingleton<ModelCapabilityResolver>();
        services.AddSingleton<IModelCapabilityResolver>(provider => provider.GetRequiredService<ModelCapabilityResolver>());

        services.AddSingleton<IInferencePayloadCodec, InferencePayloadCodec>();
        services.AddSingleton<CoreInference>();
        return services;
    }

    /// <summary>The stack a core provider generation carries: the service-only stack plus the settings,
    /// credentials, drivers, logging, and engine launcher borrowed from the host, the remote engine
    /// binding, and the data folder.</summary>
    public static IServiceCollection AddInference(
        this IServiceCollection services,
        IServiceProvider host,
        InferenceGenerationIdentity owner,
        IDataStore dataStore)
    {
        // All four arguments are required; a null throws before anything is added to the
        // collection.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(dataStore);

        // Each borrowed service is resolved from the host now, at registration time, so the host
        // provider must already be built and hold every one of these, or GetRequiredService
        // throws.
        Borrow<CoreSettings>(services, host);
        Borrow<ICredentialStore>(services, host);
        Borrow<Core.Drivers.DriverStore>(services, host);
        Borrow<TimeProvider>(services, host);
        Borrow<Microsoft.Extensions.Logging.ILoggerFactory>(services, host);
        Borrow<Serilog.ILogger>(services, host);
        Borrow<IEngineLauncher>(services, host);
        // The binding is created eagerly from the generation identity and the host's plugin
        // generation registry; the registry itself is not added to this collection.
        services.AddSingleton(RemoteEngineBinding.ForLibrary(
            owner,
            host.GetRequiredService<Core.Plugins.PluginGenerationRegistry>()));
        // The data folder is registered as a ready instance wrapping the supplied data store.
        services.AddSingleton<ILlmDataFolder>(new InferenceDataFolder(dataStore));
        // The host-borrowed and per-generation registrations are added first, then the full
        // service-only stack, and the same collection is returned for chaining.
        return services.AddInferenceServices();
    }

    /// <summary>
    /// Registers the host's existing object as an instance singleton; the container does not
    /// dispose instances supplied this way, so their lifetime stays with the host.
    /// </summary>
    private static void Borrow<T>(IServiceCollection services, IServiceProvider host) where T : class =>
        services.AddSingleton(host.GetRequiredService<T>());
}

/// <summary>
/// Adapts IDataStore to ILlmDataFolder: the LLM data folder is the data store's user directory.
/// </summary>
internal sealed class InferenceDataFolder(IDataStore dataStore) : ILlmDataFolder
{
    public async ValueTask<string> ReadAsync(CancellationToken cancellationToken = default) =>
        await dataStore.GetUserDirectoryAsync(cancellationToken).ConfigureAwait(false);
}
