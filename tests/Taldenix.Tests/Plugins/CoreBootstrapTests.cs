using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Platform;
using Taldenix.Persist;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class CoreBootstrapTests
{
    /// <summary>
    /// The desktop program's own composition (its persisted state under the test's home) prepares, then its core bootstrap starts
    /// the bundled git, themes and tools packages from plugins/ as one cohort: each loads, initializes and becomes ready.
    /// (Navigation and conversation wait for the shell to mount their views; management, sessions and inference are not built.)
    /// </summary>
    [Fact]
    public Task The_core_bootstrap_starts_the_bundled_core_packages() => UiSession.Run(async () =>
    {
        var home = Directory.CreateTempSubdirectory("core-bootstrap-").FullName;
        var platform = PlatformComposition.CreateDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        Program.ConfigureServices(services, Path.Combine(home, "sessions"), Path.Combine(home, ".agent-ds"), platform,
            new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home), headless: true, isolatedTestRun: true);
        services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state")));
        await using var provider = services.BuildServiceProvider();
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));

        var policies = provider.GetRequiredService<CoreRolePolicies>();
        var requested = new[] { "core.git", "core.themes", "core.tools" }
            .Select(role => new CoreRoleCandidate(role, policies.Get(role).BundledDefault!)).ToImmutableArray();
        var result = await provider.GetRequiredService<CoreBootstrapSupervisor>().StartAsync(provider.GetRequiredService<PluginGenerationFactory>(),
            requested, new CoreStartupContext(0) { OptionalRoles = ["core.themes"] }).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(result.Ready, string.Join("; ", result.Failures.Select(failure => failure.Code + ": " + failure.Message)));
    });
}
