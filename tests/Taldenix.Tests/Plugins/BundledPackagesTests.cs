using System.Runtime.Loader;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Tests.Remote;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class BundledPackagesTests
{
    /// <summary>
    /// Each plugin part's package as the desktop finds it under plugins/&lt;id&gt;-&lt;version&gt;/ (the folder bundled-features.json names): its plugin.json reads, its entry is built in a
    /// plugin load context, and OnLoad publishes exactly the tools, help, guidance, surfaces and service exports its manifest declares.
    /// </summary>
    [Fact]
    public async Task EachBundledPackageLoadsAndRegistersWhatItsManifestDeclares()
    {
        // The desktop's platform module installs these at startup.
        PathRules.Use(SdkPlatform.CreatePathRules());
        string[] ids = ["taldenix.diagnostic.logs", "taldenix.build-targets", "taldenix.agentic.search", "taldenix.agentic.worktree",
            "taldenix.agentic.file-operations", "taldenix.agentic.files", "taldenix.agentic.edit", "taldenix.agentic.diagnostics",
            "taldenix.agentic.shell", "taldenix.diagnostic.resources", "taldenix.build-tool", "taldenix.terminal"];
        foreach (string id in ids)
        {
            string package = Path.Combine(AppContext.BaseDirectory, "plugins", id + "-1.0.0.0");
            PluginManifest manifest;
            await using (var stream = File.OpenRead(Path.Combine(package, "plugin.json")))
                manifest = await PluginManifestReader.ReadAsync(stream);
            Assert.Equal(id, manifest.Id);
            Assert.Empty(PluginDependencyInspector.Inspect(new UnsupportedNativeImageInspector(), package, manifest.Entry,
                manifest.ContractVersion, [], dependencies: manifest.Dependencies));
            var assembly = new PluginAssemblyLoader(new UnsupportedNativeImageInspector())
                .Prepare(package, manifest.Entry, manifest.Exports, dependencies: manifest.Dependencies);
            AgentPlugin plugin = assembly.Construct();
            Assert.True(AssemblyLoadContext.GetLoadContext(plugin.GetType().Assembly)!.IsCollectible);

            List<string> sources = [], helped = [], published = [], handlers = [], surfaces = [], exports = [];
            var source = RemoteFake.Of<IPluginToolSourceRegistration>(("PublishAsync", args =>
            {
                published.AddRange(((ToolSourceSnapshot)args[0]!).Tools.Select(tool => tool.Definition.Id));
                // A parameter the manifest does not describe keeps the tool from agent runs (ToolDeclarationRules).
                foreach (var tool in ((ToolSourceSnapshot)args[0]!).Tools)
                    Assert.All(ToolDeclarationRules.ParameterNames(tool.Definition.InputSchema), name => Assert.Contains(name, manifest.Parameters.Keys));
                return ValueTask.CompletedTask;
            }));
            plugin.Bind(RemoteJobsTests.PluginContextOf(
                RemoteFake.Of<IPluginServices>(("get_Logging", _ => NullLoggerFactory.Instance), ("Export", args => { exports.Add((string)args[0]!); return null; })),
                RemoteFake.Of<IPluginUi>(("RegisterAsync", args => { surfaces.Add((string)args[0]!); return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); })),
                RemoteFake.Of<IPluginToolRegistry>(
                    ("RegisterSourceAsync", args => { sources.Add((string)args[0]!); return ValueTask.FromResult(source); }),
                    ("RegisterHelpAsync", args => { helped.Add((string)args[0]!); return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); })),
                RemoteFake.Of<IAgentContextRegistry>(("RegisterAsync", args => { handlers.Add((string)args[0]!); return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); }))));
            await plugin.OnLoad(CancellationToken.None);

            Assert.Equal(manifest.ToolSources.Select(declared => declared.Id), sources);
            Assert.Equal(sources, helped);
            // A runtime-tools source lists no tools; its tools are whatever the code publishes.
            if (!manifest.ToolSources.Any(declared => declared.RuntimeTools))
                Assert.Equal(manifest.ToolSources.SelectMany(declared => declared.Tools), published);
            Assert.Equal(manifest.InstructionHandlers, handlers);
            Assert.Equal(manifest.Surfaces.Select(surface => surface.Id), surfaces);
            Assert.Equal(manifest.ServiceExports.Select(export => export.Id), exports);
            await plugin.Stop(CancellationToken.None);
            assembly.RequestUnload();
        }
    }
}
