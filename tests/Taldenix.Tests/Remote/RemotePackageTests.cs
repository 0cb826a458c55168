/*
 * Checks that the remote plugin package, as it sits under the test output's plugins folder, can be
 * read, inspected, loaded and started. The manifest read from plugin.json drives every later step.
 * Its entry, exports and dependencies feed the dependency inspector and the assembly loader, and
 * its tools, surfaces, instruction handlers and dependency ids are the expected values. The plugin
 * is bound to a context of RemoteFake objects whose registration calls record ids into local
 * lists. OnLoad then runs and those lists are compared with the manifest. Stop and RequestUnload
 * run last so the plugin's load context can be released.
 */
using System.Runtime.Loader;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Xunit;

namespace Taldenix.Tests.Remote;

public sealed class RemotePackageTests
{
    /// <summary>
    /// The remote package as the desktop finds it under plugins/taldenix.remote-1.0.0.0: its plugin.json reads, its entry is
    /// built in a plugin load context, OnLoad registers exactly the declared tools, panel and context, and each bound
    /// parent's integration assembly loads from the package.
    /// </summary>
    [Fact]
    public async Task ThePackageLoadsWithItsDeclaredToolsPanelContextAndIntegrations()
    {
        // The desktop's platform module installs these at startup.
        PathRules.Use(SdkPlatform.CreatePathRules());
        var package = Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.remote-1.0.0.0");
        PluginManifest manifest;
        await using (var stream = File.OpenRead(Path.Combine(package, "plugin.json")))
            manifest = await PluginManifestReader.ReadAsync(stream);
        // The inspector must report nothing for the manifest's entry, contract version and
        // dependencies before the assembly is prepared.
        Assert.Empty(PluginDependencyInspector.Inspect(new UnsupportedNativeImageInspector(), package, manifest.Entry,
            manifest.ContractVersion, [], dependencies: manifest.Dependencies));
        var assembly = new PluginAssemblyLoader(new UnsupportedNativeImageInspector())
            .Prepare(package, manifest.Entry, manifest.Exports, dependencies: manifest.Dependencies);
        var plugin = assembly.Construct();
        // Construct must put the plugin type in a collectible AssemblyLoadContext, which is what
        // the RequestUnload call at the end relies on.
        Assert.True(AssemblyLoadContext.GetLoadContext(plugin.GetType().Assembly)!.IsCollectible);

        List<string> tools = [], handlers = [], loaded = [];
        string? panel = null;
        // Only dependencies that have an id become parent bindings, each at version 1.0.0 with a
        // fresh Guid. get_Dependencies hands the plugin this list, so it loads one integration per
        // bound parent.
        var parents = manifest.Dependencies.Where(dependency => dependency.Id is not null)
            .Select(dependency => new PluginDependencyBinding(dependency.Id!, "1.0.0", Guid.NewGuid())).ToList();
        // LoadAsync records the name it is asked for and answers with assembly.LoadIntegration of
        // that name, so the integrations really load from the package.
        var context = RemoteJobsTests.PluginContextOf(
            RemoteFake.Of<IPluginServices>(("get_Logging", _ => NullLoggerFactory.Instance)),
            RemoteFake.Of<IPluginAssemblies>(("get_Dependencies", _ => parents),
                ("LoadAsync", args => { loaded.Add((string)args[0]!); return Task.FromResult(assembly.LoadIntegration((string)args[0]!)); })),
            RemoteFake.Of<IHostDiagnostics>(("ReadApplicationAsync", _ => Task.FromResult(new ApplicationInfo("1.0", "1", "Linux")))),
            RemoteFake.Of<IPluginUi>(("RegisterAsync", args => { panel = (string)args[0]!; return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); })),
            RemoteFake.Of<IAgentContextRegistry>(("RegisterAsync", args => { handlers.Add((string)args[0]!); return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); })),
            RemoteFake.Of<IPluginToolRegistry>(("RegisterAsync", args => { tools.Add((string)args[0]!); return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); })));
        // Bind has to come before OnLoad, because OnLoad makes the registrations through the bound
        // context.
        plugin.Bind(context);
        await plugin.OnLoad(CancellationToken.None);

        // Compared as sequences, so the tools must be registered in the manifest's order, with
        // none missing and none extra.
        Assert.Equal(manifest.Tools.Select(tool => tool.Id), tools);
        // A parameter the manifest does not describe keeps the tool from agent runs (ToolDeclarationRules).
        Assert.All(manifest.Tools, tool => Assert.All(ToolDeclarationRules.ParameterNames(tool.InputSchema), name => Assert.Contains(name, manifest.Parameters.Keys)));
        Assert.Equal(Assert.Single(manifest.Surfaces).Id, panel);
        Assert.Equal(manifest.InstructionHandlers, handlers);
        // Each recorded name is cut to the part between the "Taldenix.Agent.Plugins.Remote."
        // prefix and ".dll", so "Taldenix.Agent.Plugins.Remote.Git.dll" becomes "Git". The check
        // covers both order and membership.
        Assert.Equal(["FileViewer", "Git", "BuildTool", "Mcp", "Memory"], loaded.Select(path => path["Taldenix.Agent.Plugins.Remote.".Length..^".dll".Length]));
        // The plugin stops before its load context is asked to unload.
        await plugin.Stop(CancellationToken.None);
        assembly.RequestUnload();
    }
}
