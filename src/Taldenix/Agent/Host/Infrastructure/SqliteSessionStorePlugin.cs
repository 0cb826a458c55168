/*
 * A plugin that builds the session store's private service provider during OnLoad and publishes
 * the store, its readiness and its data store to the core. It then places a hold on the database.
 * The database is opened only in WaitUntilReadyAsync, which throws unless OnLoad has already set
 * the database. Stop releases the hold before it disposes the database.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The default SQLite session-store provider. Its constructor is intentionally empty:
/// composition supplies every service before OnLoad. The plugin registers its private EF
/// services, the store, its readiness and its data store. The held database opens when
/// readiness is awaited, not while plugins load.
/// </summary>
public sealed class SqliteSessionStorePlugin : AgentPlugin, ICoreProviderReadiness
{
    /// <summary>
    /// Export name under which OnLoad publishes the store.
    /// </summary>
    public const string StoreExport = "session-store.store";
    /// <summary>
    /// Set by OnLoad and cleared by Stop; null means the store is not loaded.
    /// </summary>
    private SessionDatabase? database;
    /// <summary>
    /// Hold returned by the data store; Stop disposes it.
    /// </summary>
    private IPluginRegistration? holding;

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var services = Context.HostServices;
        var core = services.GetRequiredService<CoreServiceRegistration>();
        var import = services.GetRequiredService<ExportedServiceImports>();
        // The payload codec is imported from another provider's export rather than taken from the
        // host services.
        var inferenceCodec = import.Import<IInferencePayloadCodec>("core.inference", "inference.codec");
        // A new, empty collection keeps these registrations out of the host's services; only the
        // returned provider resolves them.
        var provider = core.RegisterPrivateServices(
            SqliteSessionStorageComposition.AddSqliteSessionStorage(
                new ServiceCollection(),
                services.GetRequiredService<ISessionStoreLocks>(),
                services.GetRequiredService<IPersist>(),
                services.GetRequiredService<SessionStoreOptions>(),
                services.GetRequiredService<DataStoreLocations>(),
                services.GetRequiredService<TimeProvider>(),
                services.GetRequiredService<Serilog.ILogger>(),
                inferenceCodec));
        // The store and the database come from the same private provider, so readiness opens the
        // instance that the store was built with.
        var store = provider.GetRequiredService<ISessionStore>();
        database = provider.GetRequiredService<SessionDatabase>();
        core.Register("core.session-store", store);
        core.RegisterReadiness(this);
        core.RegisterDataStore(provider.GetRequiredService<SessionDataStore>());
        core.Export(StoreExport, store);
        // The hold is taken only after every registration and export has been made.
        holding = await Context.DataStore.HoldAsync(database, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context, CancellationToken cancellationToken = default)
    {
        // Called before OnLoad or after Stop, this throws instead of opening anything.
        var opened = database ?? throw new InvalidOperationException("The session store has not loaded.");
        await opened.OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // The hold is released before the database is disposed, and both fields are nulled. A
        // second Stop therefore does nothing, and a later readiness wait throws.
        if (holding is not null)
        {
            await holding.DisposeAsync().ConfigureAwait(false);
        }
        holding = null;
        database?.Dispose();
        database = null;
    }
}
