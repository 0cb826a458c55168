/*
 * Runs the host's serve check over a composed runtime and a plugin manager fake whose catalog
 * reports one required core role. Before startup the check names the unfinished startup, and after
 * the three startup calls it returns null. Once the role's running generation is cleared, it names
 * the role and the role's state.
 */
using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Plugin;
using Taldenix.Tests.Remote;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class HostServeCheckTests
{
    /// <summary>
    /// The check a freshly installed host runs on itself (HostInstallRecovery.ServeCheck): a host still starting does not
    /// serve, a started one serves while its required core roles run, and a required role without a provider is named.
    /// </summary>
    [Fact]
    public async Task AStartedHostServesOnlyWhileItsRequiredCoreRolesRun()
    {
        string home = Directory.CreateTempSubdirectory("serve-").FullName;
        await using var provider = RuntimeComposition.Build(home, Path.Combine(AppContext.BaseDirectory, "plugins"));
        var sessions = RemoteFake.Of<ICoreSessions>();
        var role = new CandidateKey("com.dortevel.agent.sessions", "1.0.0.0", Path.Combine(home, "sessions"));
        // The catalog lambda reads this variable on every call, so setting it to null later
        // changes what the next check sees.
        PluginActiveGeneration? running = new(role, Guid.NewGuid(), null);
        var plugins = RemoteFake.Of<IPluginManager>(("ReadCatalogAsync", _ => Task.FromResult(
            new PluginCatalogSnapshot(1, true, false, [], [])
            {
                CoreRoles = [new CoreRoleSnapshot("core.sessions", true, CoreRoleSelectionKind.Bundled, role, role, running!, "stopped", [])],
            })));
        await using var lifetime = new ApplicationLifetime(sessions, provider.GetRequiredService<SessionsRelay>(),
            provider.GetRequiredService<PluginShellState>(), null!, provider.GetRequiredService<PluginRuntimeOperations>(), Log.Logger);
        var check = new HostServeCheck(lifetime, plugins, sessions, provider.GetRequiredService<BrokerAccount>());

        Assert.Equal("The host did not finish its startup.", await check.RunAsync(CancellationToken.None));
        // PrepareAsync, LoadPluginsAsync and CompleteStartupAsync, in that order, complete
        // startup.
        await lifetime.PrepareAsync();
        await lifetime.LoadPluginsAsync(null!);
        await lifetime.CompleteStartupAsync();
        // A null answer means the host serves.
        Assert.Null(await check.RunAsync(CancellationToken.None));

        running = null;
        // The message ends with the role's state text, here stopped.
        Assert.Equal("The required core role core.sessions is not running: stopped", await check.RunAsync(CancellationToken.None));
    }
}
