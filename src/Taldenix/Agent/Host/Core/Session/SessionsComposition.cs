/*
 * Builds the service collection for the sessions part of the agent host. AddSessions fills it with
 * three kinds of entries: services imported from other roles' exports through
 * ExportedServiceImports, instances borrowed from the already-built host provider, and two
 * attachment helpers built around the host's preview encoder. It then calls AddSessionServices,
 * which registers the session types themselves so that they are constructed later, when the
 * provider first resolves them. Every registration is a singleton, so each resolved instance is
 * shared across the resulting provider.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

public static class SessionsComposition
{
    /// <summary>
    /// All imports and borrows resolve eagerly, so a missing export or host service throws here,
    /// during composition, rather than when a session is first used.
    /// </summary>
    public static IServiceCollection AddSessions(this IServiceCollection services, IServiceProvider host,
        ExportedServiceImports imports)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(imports);
        Import<ILlmRuntime>(services, imports, "core.inference", "inference.runtime");
        Import<IModelCapabilityResolver>(services, imports, "core.inference",
            "inference.capabilities");
        Import<IModelCatalog>(services, imports, "core.inference",
            "inference.catalog");
        Import<IModelListings>(services, imports, "core.inference",
            "inference.listings");
        Import<IEnginePreparation>(services, imports, "core.inference",
            "inference.engines");
        Import<IAccountUsageRefresh>(services, imports, "core.inference",
            "inference.account-usage");
        Import<IInferencePayloadCodec>(services, imports, "core.inference",
            "inference.codec");
        Import<ISessionStore>(services, imports, "core.session-store", "session-store.store");
        // The store is cast with "as", so if the imported store does not implement
        // ISessionHistoryClearing, SessionHistory receives null instead of this call throwing.
        services.AddSingleton(provider => new SessionHistory(
            provider.GetRequiredService<ISessionStore>() as ISessionHistoryClearing));
        // Records the identity of the same codec export imported above, taken from the same role
        // and export ids.
        services.AddSingleton(new SessionsInferenceSource(imports.IdentityOf(
            "core.inference", "inference.codec")));
        Borrow<IInferenceView>(services, host);
        Borrow<CoreSettings>(services, host);
        Borrow<PersonalPermissionRules>(services, host);
        Borrow<HostScopeAuthority>(services, host);
        Borrow<IFileScopeFactory>(services, host);
        Borrow<ICommandSandboxProvider>(services, host);
        Borrow<AgentRunForeground>(services, host);
        Borrow<INotifier>(services, host);
        Borrow<IWindowState>(services, host);
        Borrow<ApplicationFocus>(services, host);
        Borrow<ICoreGit>(services, host);
        Borrow<TimeProvider>(services, host);
        Borrow<CoreNavigationFence>(services, host);
        Borrow<ICoreTools>(services, host);
        Borrow<PluginResponseDispatcher>(services, host);
        Borrow<PluginPublicationState>(services, host);
        Borrow<ICoreUpgradeStatus>(services, host);
        Borrow<ToolSourceSwitches>(services, host);
        Borrow<AgentReadScope>(services, host);
        Borrow<SettingsLocations>(services, host);
        Borrow<DataStoreLocations>(services, host);
        Borrow<StorageLocations>(services, host);
        Borrow<IOperatingSystemDescription>(services, host);
        Borrow<PluginManagerRunState>(services, host);
        // One encoder is resolved from the host and handed to both the preparer and the converter,
        // which are built right away.
        var attachmentPreviews = host.GetRequiredService<IAttachmentPreviewEncoder>();
        services.AddSingleton(new AttachmentPreviewPreparer(attachmentPreviews));
        services.AddSingleton(new AttachmentImageConverter(attachmentPreviews));
        Borrow<ISessionsPublisher>(services, host);
        Borrow<ILogger>(services, host);
        return services.AddSessionServices();
    }
    /// <summary>
    /// Can be called alone, but PluginToolRunFactory needs HostScopeAuthority,
    /// PluginPublicationState, the sandbox provider, ToolSourceSwitches, CoreSettings and
    /// AgentRunForeground already registered; a missing one throws on its first resolution.
    /// </summary>
    public static IServiceCollection AddSessionServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<AgentInstructionFiles>();
        services.AddSingleton<BaseInstructionComposer>();
        services.AddSingleton<NativeSessionFactory>();
        // Gives consumers a delegate that turns a StoredSession into a NativeSession by calling
        // Create on the shared NativeSessionFactory each time it is invoked.
        services.AddSingleton<Func<StoredSession, NativeSession>>(provider => identity => provider
            .GetRequiredService<NativeSessionFactory>().Create(identity));
        services.AddSingleton<WorkerCreationPlanner>();
        services.AddSingleton<SessionManager>();
        // HostScopes is not registered; it is built here around the same SessionManager singleton
        // that the factory receives.
        services.AddSingleton(provider =>
        {
            SessionManager sessions = provider.GetRequiredService<SessionManager>();
            return new PluginToolRunFactory(sessions, new HostScopes(sessions,
                provider.GetRequiredService<HostScopeAuthority>()),
                provider.GetRequiredService<PluginPublicationState>(),
                provider.GetRequiredService<ICommandSandboxProvider>(),
                provider.GetRequiredService<ToolSourceSwitches>(),
                provider.GetRequiredService<CoreSettings>(),
                provider.GetRequiredService<AgentRunForeground>());
        });
        services.AddSingleton<SessionsPublication>();
        return services;
    }
    /// <summary>
    /// Resolves T from the host once and registers that instance, so both providers hand out the
    /// same object.
    /// </summary>
    private static void Borrow<T>(IServiceCollection services, IServiceProvider host) where T : class =>
        services.AddSingleton(host.GetRequiredService<T>());
    /// <summary>
    /// Resolves the export named by roleId and exportId immediately and registers the returned
    /// instance as T.
    /// </summary>
    private static void Import<T>(IServiceCollection services, ExportedServiceImports imports, string roleId,
        string exportId) where T : class => services.AddSingleton(imports.Import<T>(roleId, exportId));
}
