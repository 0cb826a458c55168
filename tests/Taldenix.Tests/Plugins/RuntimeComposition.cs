/*
 * Builds a dependency-injection container holding the plugin runtime's services for tests, rooting
 * every writable path (data, persist, settings, plugins, extensions, Python environments) under
 * the caller's home folder. Concrete types are registered once, and the interfaces they implement
 * are forwarded to those same singletons. Core clients resolve their inner service from
 * CoreServiceRouter by a string key. Nothing is created until first resolution, so registration
 * order only matters where two entries share a service type. The caller owns the returned
 * provider, and disposing it disposes the singletons the container itself constructed.
 */
using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Host.Core.Extensions;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;

namespace Taldenix.Tests.Plugins;

/// <summary>
/// The plugin runtime's share of the desktop's service composition (020 Program.ConfigureServices), on the Linux
/// platform, under a home of its own. Credentials live in memory, host upgrades are absent, and a headless run shows
/// no UI targets.
/// </summary>
internal static class RuntimeComposition
{
    /// <summary>The plugin runtime's part of the desktop's service composition, on the Linux platform, under a home of its own;
    /// <paramref name="more"/> adds what Program.Main registers before ConfigureServices.</summary>
    internal static ServiceProvider Build(string home, string bundledRoot, Action<ServiceCollection>? more = null)
    {
        // Only the binaries come from the application base directory; the platform gets data, base
        // and home paths through PlatformPaths, and its Layout is shared as a singleton.
        var platform = new LinuxDesktopPlatform(AppContext.BaseDirectory);
        var services = new ServiceCollection();
        services.AddSingleton(platform.Layout);
        platform.AddServices(services, new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home));
        // The factory defers creating the persist store, and its folder path, until IPersist is
        // first resolved.
        services.AddSingleton<IPersist>(_ => new OsUserPersist(Path.Combine(home, "persist")));
        // Instances handed in directly, like this store, are not disposed when the provider is
        // disposed; only container-constructed singletons are.
        services.AddSingleton<SecureStore.ICredentialStore>(new SecureStore.InMemoryCredentialStore());
        // Log.Logger is read now, at Build time, so a logger configured later is not what
        // consumers receive.
        services.AddSingleton<ILogger>(Log.Logger);
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<PluginPublicationState>();
        services.AddSingleton<CoreServiceContracts>();
        services.AddSingleton<CoreServiceRouter>();
        services.AddSingleton<PluginPrivateServices>();
        services.AddSingleton<EmbeddingModelChanges>();
        services.AddSingleton<PluginManagerRunState>();
        services.AddSingleton(new PluginStartupOptions());
        services.AddSingleton<PluginShellState>();
        services.AddSingleton<PluginSurfaceScopes>();
        PluginDockPlacement.AddPluginDockHosts(services);
        services.AddSingleton<PluginShellItems>();
        services.AddSingleton<IPluginAssemblyLoader, PluginAssemblyLoader>();
        services.AddSingleton<IUICleanup, AvaloniaUICleanup>();
        services.AddSingleton<GenerationUnloadMonitor>();
        services.AddSingleton<IUiTargetResolver, NoUiTargets>();
        services.AddSingleton(new SettingsLocations(home));
        services.AddSingleton<JsonSettingsProvider>();
        // Forwarding to the concrete registration makes ISettingsProvider and JsonSettingsProvider
        // the same object; registering the interface with its own implementation type would create
        // a second, independent settings provider.
        services.AddSingleton<ISettingsProvider>(provider => provider.GetRequiredService<JsonSettingsProvider>());
        services.AddSingleton<CoreSettings>();
        services.AddSingleton<DataStoreLocations>();
        services.AddSingleton<IWebAccess, HttpWebAccess>();
        // The delegate always completes with an empty collection of ids, so ToolSourceSwitches
        // sees no ids from that source.
        services.AddSingleton(provider => new ToolSourceSwitches(provider.GetRequiredService<CoreSettings>(),
            _ => Task.FromResult<IReadOnlyCollection<Guid>>([]), provider.GetRequiredService<ILogger>()));
        services.AddSingleton<ToolSourceLogs>();
        services.AddSingleton<MessageBus>();
        services.AddSingleton<PendingPrompts>();
        services.AddSingleton(new ConsentRecords(Path.Combine(home, "extensions.json")));
        services.AddSingleton<InferenceUsage>();
        services.AddSingleton(new SecurityRecordFile(home));
        services.AddSingleton<VaultSecurityManager>();
        services.AddSingleton<BrokerAccount>();
        services.AddSingleton<OAuthAccounts>();
        services.AddSingleton<PluginServiceBindingsFactory>();
        services.AddSingleton<FileOpenerRegistry>();
        services.AddSingleton<ComposerCommandSources>();
        services.AddSingleton<IPluginToolSchemaValidator, PluginToolSchemaValidator>();
        services.AddSingleton<PluginJournal>();
        // Plugins and extensions get separate folders under home, while both bundled slots point
        // at the same bundledRoot.
        services.AddSingleton(new PluginHostOptions(Path.Combine(home, "plugins"), bundledRoot, Path.Combine(home, "extensions"), bundledRoot));
        services.AddSingleton(new PluginStartupLayoutPlanner(PluginDockPlacement.All));
        // ExtensionHostLibraries is registered further down; this still resolves because the
        // factory runs at first resolution, after every registration is in place.
        services.AddSingleton<IPluginPackageRuntime>(provider => new PluginPackageRuntime(provider.GetRequiredService<PluginStartupLayoutPlanner>(),
            provider.GetRequiredService<IFileMetadata>(), provider.GetRequiredService<INativeImageInspector>(), provider.GetRequiredService<ExtensionHostLibraries>()));
        services.AddSingleton<PluginGenerationRegistry>();
        services.AddSingleton<PluginRuntimeOperations>();
        services.AddSingleton<PluginGenerationExecutor>();
        services.AddSingleton<PluginLifecycleCallbacks>();
        // INotifier is taken with GetService, so WorkStops tolerates its absence; here it resolves
        // to the NotificationRouter forwarded below.
        services.AddSingleton(provider => new WorkStops(provider.GetRequiredService<ICoreSessions>(), provider.GetRequiredService<CoreSettings>(),
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger>(), provider.GetService<INotifier>()));
        // The factory yields null, so no upgrade service object exists in this container.
        services.AddSingleton<IHostUpgrades>(provider => null!);
        services.AddSingleton<PluginGenerationFactory>();
        // The extension host is looked for in a subfolder of the base directory, with an empty
        // second argument.
        services.AddSingleton(new ExtensionHostOptions(Path.Combine(AppContext.BaseDirectory, "Taldenix.Agent.Host.ExtensionHost"), []));
        services.AddSingleton<ExtensionHostLibraries>();
        // The Python SDK location comes from the platform layout, while environments and bytecode
        // caches stay under home.
        services.AddSingleton(new PythonEnvironmentOptions(Path.Combine(home, "extension-envs"), platform.Layout.PythonSdk, Path.Combine(home, "python-bytecode")));
        services.AddSingleton<PythonEnvironments>();
        services.AddSingleton<ExtensionLaunchers>();
        services.AddSingleton<NotificationRouter>();
        services.AddSingleton<Taldenix.Agent.Plugin.IClipboardService, Taldenix.Agent.Host.Ui.Shell.ClipboardService>();
        services.AddSingleton<INotifier>(static provider => provider.GetRequiredService<NotificationRouter>());
        // The key "core.inference" selects which routed service the client wraps; the git and
        // sessions clients below follow the same pattern with their own keys.
        services.AddSingleton<ICoreInference>(provider => new CoreInferenceClient(provider.GetRequiredService<CoreServiceRouter>().Get<ICoreInference>("core.inference"), provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<InferenceRelay>();
        // IInferenceView is the InferenceRelay singleton itself, so both types observe one state.
        services.AddSingleton<IInferenceView>(provider => provider.GetRequiredService<InferenceRelay>());
        services.AddSingleton<InferenceModelCatalog>();
        services.AddSingleton<IModelCatalog>(static provider => provider.GetRequiredService<InferenceModelCatalog>());
        services.AddSingleton<ICoreGit>(static provider => new CoreGitClient(provider.GetRequiredService<CoreServiceRouter>().Get<ICoreGit>("core.git"), provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<ICoreSessions>(static provider => new CoreSessionsClient(provider.GetRequiredService<CoreServiceRouter>().Get<ICoreSessions>("core.sessions"), provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<SessionsRelay>();
        services.AddSingleton<ISessionsView>(provider => provider.GetRequiredService<SessionsRelay>());
        // SessionsRelay serves as both ISessionsView and ISessionEvents; a consumer of either sees
        // one object.
        services.AddSingleton<ISessionEvents>(provider => provider.GetRequiredService<SessionsRelay>());
        // HostScopes is registered further down, and resolution is lazy, so this forward still
        // works.
        services.AddSingleton<IFileAccess>(provider => provider.GetRequiredService<HostScopes>());
        services.AddSingleton<PluginProcessAccessFactory>();
        services.AddSingleton<ProcessPathEnvironment>();
        services.AddSingleton<IFileScopeFactory, PhysicalFileScopeFactory>();
        services.AddSingleton<HostScopeAuthority>();
        services.AddSingleton<AgentReadScope>();
        services.AddSingleton<HostScopes>();
        // new[] infers one element type for all nine contracts, so every one is registered under
        // that type; GetServices returns all nine in this order, while a single GetService returns
        // the last, GitRole.Contract.
        foreach (var contract in new[] { PluginManagementRole.Contract, ThemeManagementRole.Contract, ToolsRole.Contract, SessionsRole.Contract,
            SessionStoreRole.Contract, NavigationRole.Contract, ConversationRole.Contract, InferenceRole.Contract, GitRole.Contract })
            services.AddSingleton(contract);
        // These registrations come after all defaults, and a single resolution takes the last
        // registration of a type, so the callback can replace any entry above.
        more?.Invoke(services);
        // Built with default options, so scope validation is off.
        return services.BuildServiceProvider();
    }
}

/// <summary>A headless run shows no UI targets (the desktop's resolver walks its visual tree).</summary>
internal sealed class NoUiTargets : IUiTargetResolver
{
    /// <summary>
    /// Every control resolves to no target.
    /// </summary>
    public Task<Taldenix.Agent.Plugin.UiTargetSnapshot?> ResolveAsync(Avalonia.Controls.Control control, CancellationToken cancellationToken = default)
        => Task.FromResult<Taldenix.Agent.Plugin.UiTargetSnapshot?>(null);
    /// <summary>
    /// Any query returns an empty list, regardless of the excluded attachment.
    /// </summary>
    public Task<IReadOnlyList<Taldenix.Agent.Plugin.UiTargetSnapshot>> QueryAsync(Taldenix.Agent.Plugin.UiTargetQuery query, Guid? excludedAttachmentId = null,
        CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<Taldenix.Agent.Plugin.UiTargetSnapshot>>([]);
    /// <summary>
    /// The callback is never stored or invoked; the returned handle only exists so callers can
    /// dispose it.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IAsyncDisposable>(new Nothing());
    /// <summary>
    /// Disposal completes immediately and has nothing to release.
    /// </summary>
    private sealed class Nothing : IAsyncDisposable { public ValueTask DisposeAsync() => ValueTask.CompletedTask; }
}
