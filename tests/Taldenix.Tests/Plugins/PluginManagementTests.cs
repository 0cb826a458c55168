using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Platform;
using Taldenix.Agent.Plugin;
using Taldenix.Persist;
using Taldenix.Tests.Remote;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class PluginManagementTests
{
    /// <summary>
    /// The desktop program's composition on a home of its own, with only the given bundled features as defaults (all of
    /// bundled-features.json when none are given).
    /// </summary>
    internal static ServiceProvider Compose(string home, params string[] features)
    {
        var platform = PlatformComposition.CreateDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        if (features.Length > 0)
            services.AddSingleton(provider => new PluginStartupOptions
            {
                BundledDefaults = [.. Program.ResolveBundledFeatures(provider.GetRequiredService<PluginHostOptions>())
                    .Where(bundle => features.Contains(bundle.Candidate.PluginId))],
            });
        Program.ConfigureServices(services, Path.Combine(home, "sessions"), Path.Combine(home, ".agent-ds"), platform,
            new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home), headless: true, isolatedTestRun: true);
        services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state")));
        // A plugin's start registers with core.sessions, which a test of a single feature does not start.
        if (features.Length > 0)
            services.AddSingleton(RemoteFake.Of<ICoreSessions>());
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The manager as the plugin-management package creates it over the host's services: its startup pass loads the
    /// enabled bundled feature; disabling the family saves it off and retires its generation; enabling it on its bundled
    /// default saves it on and loads it again.
    /// </summary>
    [Fact]
    public Task Disabling_and_enabling_a_plugin_changes_the_saved_catalog_and_what_runs() => UiSession.Run(async () =>
    {
        const string id = "taldenix.diagnostic.logs";
        var home = Directory.CreateTempSubdirectory("plugin-management-").FullName;
        await using var provider = Compose(home, id);
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        await using var manager = ActivatorUtilities.CreateInstance<PluginManager>(provider);
        IPluginManagement management = manager;
        await management.PrepareStartupAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var started = await management.ActivateStartupAsync(provider.GetRequiredService<PluginGenerationFactory>()).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains(started, result => result.Candidate.PluginId == id && result.Outcome == PluginActivationOutcome.Loaded);
        var catalog = provider.GetRequiredService<PluginCatalog>();

        await management.DisableAsync(id).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.DoesNotContain(catalog.Current.Families.Single(family => family.PluginId == id).Candidates, saved => saved.Enabled);
        var off = (await management.ReadCatalogAsync()).Families.Single(family => family.PluginId == id);
        Assert.False(off.RequestedEnabled);
        Assert.Null(off.ActiveGeneration);
        Assert.Equal(PluginDisabledReason.UserDisabled, off.DisabledReason);

        var enabled = await management.EnableAsync(id, new CandidateSelection(CandidateSelectionMode.BundledDefault)).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains(enabled, result => result.Outcome == PluginActivationOutcome.Loaded);
        Assert.Contains(catalog.Current.Families.Single(family => family.PluginId == id).Candidates, saved => saved.Enabled);
        var on = (await management.ReadCatalogAsync()).Families.Single(family => family.PluginId == id);
        Assert.True(on.RequestedEnabled);
        Assert.Equal(PluginEffectiveState.Enabled, on.EffectiveState);
    });

    /// <summary>
    /// A committed core switch's role choice as the switch remembers it: it is saved to the settings store, whose
    /// subscribers hear the write before it returns, and the manager's catalog shows it as the role's selection at once.
    /// </summary>
    [Fact]
    public Task A_committed_core_role_choice_is_the_selection_in_the_same_run() => UiSession.Run(async () =>
    {
        var home = Directory.CreateTempSubdirectory("plugin-management-").FullName;
        await using var provider = Compose(home, "taldenix.diagnostic.logs");
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        await using var manager = ActivatorUtilities.CreateInstance<PluginManager>(provider);
        IPluginManagement management = manager;
        await management.PrepareStartupAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var memory = (await management.ReadCatalogAsync()).CoreRoles.Single(role => role.RoleId == "core.session-store")
            .Candidates.Single(candidate => candidate.Candidate.PluginId == "taldenix.memory.sessions").Candidate;

        await provider.GetRequiredService<CoreRolePreferences>().RememberAsync([new CoreRoleCandidate("core.session-store", memory)])
            .WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(memory, (await management.ReadCatalogAsync()).CoreRoles.Single(role => role.RoleId == "core.session-store").Selected);
    });

    /// <summary>
    /// The desktop program's core bootstrap starts the bundled plugin-management package from plugins/: the package's
    /// plugin creates the manager over the host's services, registers it as core.plugin-management and becomes ready, and
    /// the program's IPluginManager reaches it and reports the role running.
    /// </summary>
    [Fact]
    public Task The_core_bootstrap_starts_the_bundled_plugin_management_package() => UiSession.Run(async () =>
    {
        var home = Directory.CreateTempSubdirectory("plugin-management-").FullName;
        await using var provider = Compose(home);
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var role = PluginManagementRole.Id;
        var requested = ImmutableArray.Create(new CoreRoleCandidate(role, provider.GetRequiredService<CoreRolePolicies>().Get(role).BundledDefault!));
        var result = await provider.GetRequiredService<CoreBootstrapSupervisor>().StartAsync(provider.GetRequiredService<PluginGenerationFactory>(),
            requested, new CoreStartupContext(0)).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(result.Ready, string.Join("; ", result.Failures.Select(failure => failure.Code + ": " + failure.Message)));
        var catalog = await provider.GetRequiredService<IPluginManager>().ReadCatalogAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains(catalog.CoreRoles, snapshot => snapshot.RoleId == role && snapshot.Running is not null);
    });

    /// <summary>
    /// The desktop program's start on its own bundled-features.json: the core bootstrap starts the core roles that run
    /// without the shell (navigation and conversation become ready when the shell mounts their docks), then the
    /// core.plugin-management role's manager runs the startup pass as the lifecycle hands it over. Every enabled bundled feature loads and the host's catalog shows it running (goals, todo and questions with
    /// core.sessions), and the remote package loads the integration of each parent it is bound to from its package folder.
    /// </summary>
    [Fact]
    public Task The_program_start_loads_every_enabled_bundled_package() => UiSession.Run(async () =>
    {
        var home = Directory.CreateTempSubdirectory("plugin-management-").FullName;
        await using var provider = Compose(home);
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var policies = provider.GetRequiredService<CoreRolePolicies>();
        string[] roles = ["core.git", "core.inference", "core.plugin-management", "core.session-store", "core.sessions", "core.themes", "core.tools"];
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        var core = await provider.GetRequiredService<CoreBootstrapSupervisor>().StartAsync(factory,
            [.. roles.Select(role => new CoreRoleCandidate(role, policies.Get(role).BundledDefault!))], new CoreStartupContext(0)).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.True(core.Ready, string.Join("; ", core.Failures.Select(failure => failure.Code + ": " + failure.Message)));
        var results = await provider.GetRequiredService<CoreServiceRouter>().Get<IPluginManagement>(PluginManagementRole.Id).InvokeAsync(
            async (manager, _) => await ((IPluginManagementLifecycle)manager).ActivateStartupAsync(factory), CancellationToken.None).AsTask().WaitAsync(TimeSpan.FromSeconds(180));

        var catalog = await provider.GetRequiredService<IPluginManager>().ReadCatalogAsync();
        var defaults = Program.ResolveBundledFeatures(provider.GetRequiredService<PluginHostOptions>());
        Assert.Contains(defaults, feature => feature.Candidate.PluginId == "taldenix.remote" && feature.Enabled);
        foreach (var feature in defaults.Where(feature => feature.Enabled))
        {
            var result = Assert.Single(results, result => result.Candidate == feature.Candidate);
            var family = catalog.Families.Single(family => family.PluginId == feature.Candidate.PluginId);
            Assert.True(result.Outcome == PluginActivationOutcome.Loaded, feature.Candidate.PluginId + ": " + result.Message);
            Assert.Equal(PluginEffectiveState.Enabled, family.EffectiveState);
            Assert.Equal(feature.Candidate, family.ActiveGeneration?.Candidate);
        }
        var remote = provider.GetRequiredService<PluginGenerationRegistry>().Capture().Single(generation => generation.Candidate.PluginId == "taldenix.remote");
        Assert.Equal(["BuildTool", "FileViewer", "Git", "Mcp"], remote.LoadContext!.Assemblies.Select(assembly => assembly.GetName().Name!)
            .Where(name => name.StartsWith("Taldenix.Agent.Plugins.Remote.", StringComparison.Ordinal)).Select(name => name["Taldenix.Agent.Plugins.Remote.".Length..]).Order(StringComparer.Ordinal));
    });
}
