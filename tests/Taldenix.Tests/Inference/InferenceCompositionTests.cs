/*
 * Builds the host's inference services the way the plugin does, over a throwaway settings home,
 * and checks what resolves. The host services are registered by hand first, because
 * AddInferenceServices builds on them; the engine launcher among them refuses to start anything.
 * The checks are that the provider catalog lists claude-subscription and self-host, that one
 * RemoteEngineHost instance serves three service types, and that a fresh home has no file
 * connections.
 */
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Tensor.Common;
using Xunit;

namespace Taldenix.Tests.Inference;

/// <summary>The host's inference stack as the inference plugin composes it over the host's services.</summary>
public sealed class InferenceCompositionTests
{
    /// <summary>No engine process is started by this test.</summary>
    private sealed class NoEngineProcesses : IEngineLauncher
    {
        /// <summary>
        /// Throws so that any attempt to launch an engine fails the test instead of starting a
        /// process. Snapshot reports no running processes.
        /// </summary>
        public Task<IEngineProcess> StartAsync(EngineLaunchRequest request, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No engine process is started here.");

        public IReadOnlyList<EngineProcessSnapshot> Snapshot() => [];
    }

    [Fact]
    public async Task TheStackServesEveryDiscoveredProviderAndTheEngineHostIsTheSelfHost()
    {
        var home = Directory.CreateTempSubdirectory("taldenix-inference-").FullName;
        try
        {
            // The services the inference plugin borrows from the host, then its own stack.
            var services = new ServiceCollection();
            services.AddSingleton(new SettingsLocations(home));
            services.AddSingleton<ISettingsProvider, JsonSettingsProvider>();
            services.AddSingleton<CoreSettings>();
            services.AddSingleton<SecureStore.ICredentialStore>(new SecureStore.InMemoryCredentialStore());
            services.AddSingleton(new DriverStore(Path.Combine(home, "data"), "linux-x64", DriverStore.DefaultReleaseBase, DriverPrerequisites.Unsupported, new HttpClient(), TimeProvider.System));
            services.AddSingleton<IEngineLauncher, NoEngineProcesses>();
            services.AddSingleton(RemoteEngineBinding.ForLibrary(new InferenceGenerationIdentity("com.dortevel.agent.inference", "1.0.0", Guid.NewGuid()), new PluginGenerationRegistry()));
            // Declared before provider, so it is disposed after it. The provider is released
            // first, then the data folder, and then the finally block deletes the home directory.
            using var data = new CliProviderTests.TemporaryDataFolder();
            services.AddSingleton<ILlmDataFolder>(data);
            services.AddInferenceServices();
            await using var provider = services.BuildServiceProvider();

            var catalog = provider.GetRequiredService<LlmProviderCatalog>().SupportedProviders.Select(definition => definition.Id).ToArray();
            Assert.Contains("claude-subscription", catalog);
            Assert.Contains("self-host", catalog);
            var engines = provider.GetRequiredService<RemoteEngineHost>();
            // Assert.Same shows that these service types resolve to the one instance, so
            // self-hosting and engine preparation share its state.
            Assert.Same(engines, provider.GetRequiredService<ILlmSelfHost>());
            Assert.Same(engines, provider.GetRequiredService<IEnginePreparation>());
            // A newly created home holds no saved connections, so listing returns an empty result
            // rather than failing.
            Assert.Empty(await provider.GetRequiredService<FileLlmConnectionSource>().ListAsync());
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }
}
