/*
 * Loads the inference services into a private service provider built from the host's services,
 * then publishes them to the host. The core inference engine is registered under a name, the
 * runtime, catalog, codec and related services are exported under fixed keys, and a lifecycle
 * object is registered for readiness and handoff. It also adds a providers settings surface and
 * holds the data store for the provider file users. Stop releases the data store hold and the
 * lifecycle that OnLoad created.
 */
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Inference.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Inference;

public sealed class InferencePlugin : AgentPlugin
{
    internal const string RuntimeExport = "inference.runtime";
    internal const string CapabilitiesExport = "inference.capabilities";
    internal const string CatalogExport = "inference.catalog";
    internal const string ListingsExport = "inference.listings";
    internal const string EnginesExport = "inference.engines";
    internal const string AccountUsageExport = "inference.account-usage";
    internal const string CodecExport = "inference.codec";
    private InferenceLifecycle? lifecycle;
    private IPluginRegistration? holding;

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before anything is registered.
        cancellationToken.ThrowIfCancellationRequested();
        IServiceProvider services = Context.HostServices;
        CoreServiceRegistration registration = services.GetRequiredService<CoreServiceRegistration>();
        // Plugin id, version and generation id together identify this load; the same identity goes
        // to the composition and to the lifecycle.
        var generationIdentity = new InferenceGenerationIdentity(Context.Plugin.Id,
            Context.Plugin.Version, Context.GenerationId);
        var sub = InferenceComposition.AddInference(new ServiceCollection(),
            services, generationIdentity, Context.DataStore);
        // Services resolved from owned come from this private provider, while services still
        // supplies host-wide ones such as the publisher, generation registry and upgrade ledger.
        IServiceProvider owned = registration.RegisterPrivateServices(sub);

        CoreInference engine = owned.GetRequiredService<CoreInference>();
        registration.Register<ICoreInference>("core.inference", engine);
        registration.Export(RuntimeExport, owned.GetRequiredService<ILlmRuntime>());
        registration.Export(CapabilitiesExport, owned.GetRequiredService<IModelCapabilityResolver>());
        registration.Export(CatalogExport, owned.GetRequiredService<IModelCatalog>());
        registration.Export(ListingsExport, owned.GetRequiredService<IModelListings>());
        registration.Export(EnginesExport, owned.GetRequiredService<IEnginePreparation>());
        registration.Export(AccountUsageExport, owned.GetRequiredService<IAccountUsageRefresh>());
        registration.Export(CodecExport, owned.GetRequiredService<IInferencePayloadCodec>());
        // The lifecycle takes a relay publication built over the owned connection source, usage,
        // engine host, driver store and catalog, and also several of those same services directly.
        lifecycle = new InferenceLifecycle(registration, generationIdentity,
            new InferenceRelayPublication(services.GetRequiredService<IInferencePublisher>(),
                owned.GetRequiredService<FileLlmConnectionSource>(),
                owned.GetRequiredService<AccountUsage>(),
                owned.GetRequiredService<RemoteEngineHost>(),
                owned.GetRequiredService<DriverStore>(),
                owned.GetRequiredService<ModelCatalog>()), owned.GetRequiredService<AccountUsage>(),
            owned.GetRequiredService<RemoteEngineHost>(), owned.GetRequiredService<DriverStore>(),
            services.GetRequiredService<PluginGenerationRegistry>(),
            services.GetRequiredService<CoreUpgradeLedger>(),
            owned.GetRequiredService<ModelRefreshSchedule>());
        registration.RegisterReadiness(lifecycle);
        registration.RegisterHandoff(lifecycle);
        await Context.Ui.RegisterAsync<ProvidersSurface>("providers",
            cancellationToken).ConfigureAwait(false);
        // Its settings page: the settings sheet names the target, this surface fills it.
        await Context.Ui.AttachAsync("providers", new SurfaceAttachmentRequest("providers", new SemanticTargets("settings-providers", []),
            SurfacePresentation.InsideEnd, SurfaceTrigger.Activation), cancellationToken).ConfigureAwait(false);
        // The returned registration is kept so Stop can dispose it; every registered
        // ILlmDataFolderUser is handed to the holder.
        holding = await Context.DataStore.HoldAsync(new ProviderFilesHolder(
            owned.GetServices<ILlmDataFolderUser>()), cancellationToken).ConfigureAwait(false);
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // The data store hold is released before the lifecycle is disposed, and each field is
        // cleared so a second Stop call skips both.
        if (holding is not null) await holding.DisposeAsync().ConfigureAwait(false);
        holding = null;
        if (lifecycle is not null) await lifecycle.DisposeAsync().ConfigureAwait(false);
        lifecycle = null;
    }
}
