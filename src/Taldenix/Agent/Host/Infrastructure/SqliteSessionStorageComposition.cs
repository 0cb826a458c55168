/*
 * Fills a caller-supplied collection with the session store's service set. The host's shared
 * instances go in as singletons, then the SQLite store built from three copied option values, then
 * the database and data-store types that resolve from them. The same collection is returned, so
 * calls can be chained.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Persist;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Installs the engine-owned services and the SQLite session store into a private collection.
/// These registrations are the child provider's service universe; nothing global is added.
/// </summary>
public static class SqliteSessionStorageComposition
{
    public static IServiceCollection AddSqliteSessionStorage(
        this IServiceCollection services,
        ISessionStoreLocks locks,
        IPersist persistence,
        SessionStoreOptions shared,
        DataStoreLocations dataStore,
        TimeProvider time,
        Serilog.ILogger logger,
        IInferencePayloadCodec codec)
    {
        // Only the collection and the shared options are checked; the other arguments are
        // registered exactly as passed.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(shared);
        services.AddSingleton(locks);
        services.AddSingleton(persistence);
        services.AddSingleton(dataStore);
        services.AddSingleton(time);
        services.AddSingleton(logger);
        services.AddSingleton(codec);
        // Copies Location, Durability and BusyTimeout into a fresh options object instead of
        // registering shared, so later changes to shared do not reach this store.
        services.AddSqliteSessionStore(options =>
        {
            options.Location = shared.Location;
            options.Durability = shared.Durability;
            options.BusyTimeout = shared.BusyTimeout;
        });
        services.AddSingleton<SessionDatabase>();
        services.AddSingleton<SessionDataStore>();
        return services;
    }
}
