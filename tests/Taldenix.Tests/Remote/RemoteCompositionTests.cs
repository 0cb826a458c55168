using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Persist;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Remote;

public sealed class RemoteCompositionTests
{
    /// <summary>
    /// The remote package (plugins/taldenix.remote-1.0.0.0) loads through the desktop program's own composition and real
    /// plugin loader, on a state folder of its own, and publishes the tools, panel and context its manifest declares.
    /// </summary>
    [Fact]
    public Task The_remote_package_loads_through_the_program_and_publishes_its_tools() => UiSession.Run(async () =>
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        var state = Directory.CreateTempSubdirectory("remote-state-").FullName;
        await using var provider = DesktopStartTests.Compose(services => services.AddSingleton<IPersist>(new OsUserPersist(state)));
        // What the program's start prepares before it loads plugins (Program.InitializeHostAsync).
        await provider.GetRequiredService<CoreSettings>().InitializeAsync();
        await provider.GetRequiredService<DriverStore>().InitializeAsync();
        await provider.GetRequiredService<PluginJournal>().InitializeAsync();
        var factory = provider.GetRequiredService<PluginGenerationFactory>();
        async Task<PluginGenerationActivation> Load(string id, string folder, params PluginHostedGeneration[] parents)
        {
            var prepared = await factory.InspectCandidateAsync(new CandidateKey(id, "1.0.0.0", Path.Combine(AppContext.BaseDirectory, "plugins", folder)), [.. parents]);
            return await provider.GetRequiredService<PluginGenerationExecutor>().PrepareAsync(factory, prepared, CancellationToken.None);
        }
        // As the program's start: the core.tools package, whose pdf.engine export the remote plugin requires, is its running parent.
        await using var tools = await Load("com.dortevel.agent.tools", "tools-1.0.0.0");
        Assert.NotNull(await tools.InitializeAsync(retry: true, CancellationToken.None));
        await using var remote = await Load("taldenix.remote", "taldenix.remote-1.0.0.0", tools.Runtime);
        var published = await remote.InitializeAsync(retry: true, CancellationToken.None);
        await remote.CompleteEvidenceAsync();

        Assert.NotNull(published);
        Assert.Equal(55, published.Tools.Count);
        Assert.Contains("remote", published.Surfaces.Keys);
        Assert.Contains("connected-harnesses", published.Instructions.Keys);
    });
}
