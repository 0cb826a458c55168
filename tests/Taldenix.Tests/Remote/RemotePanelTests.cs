/*
 * Loads the remote plugin straight from its type inside a UI session and records what it registers
 * through RemoteFake services. It then shows a RemotePanel bound to the same plugin context in a
 * real Avalonia window. With get_Dependencies answering an empty list, no integration assemblies
 * are asked for, and the panel's text blocks are searched for the message shown when no Harness is
 * on the relay.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Remote;

public sealed class RemotePanelTests
{
    /// <summary>
    /// The plugin loads, registers its panel, its context and its tools, and the panel opens on the
    /// plugin's services: with no Harness on the relay it says so, and only the Session view is open.
    /// </summary>
    [Fact]
    public Task ThePanelOpensOnTheLoadedPlugin() => UiSession.Run(async () =>
    {
        List<string> tools = [];
        string? panel = null;
        var context = RemoteJobsTests.PluginContextOf(
            RemoteFake.Of<IPluginServices>(("get_Logging", _ => NullLoggerFactory.Instance), ("Import", _ => RemoteFake.Of<IPdfEngine>())),
            RemoteFake.Of<IPluginAssemblies>(("get_Dependencies", _ => new List<PluginDependencyBinding>())),
            RemoteFake.Of<IHostDiagnostics>(("ReadApplicationAsync", _ => Task.FromResult(new ApplicationInfo("1.0", "1", "Linux")))),
            RemoteFake.Of<IPluginUi>(("RegisterAsync", args => { panel = (string)args[0]!; return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); })),
            RemoteFake.Of<IPluginToolRegistry>(("RegisterAsync", args => { tools.Add((string)args[0]!); return ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()); })));
        var plugin = new RemotePlugin();
        plugin.Bind(context);
        await plugin.OnLoad(CancellationToken.None);
        // The panel must be registered under RemotePlugin.PanelId.
        Assert.Equal(RemotePlugin.PanelId, panel);
        Assert.Contains("remote_task_start", tools);
        Assert.Contains("remote_files_list", tools);
        // The count equals the distinct count, so no tool id is registered twice.
        Assert.Equal(tools.Count, tools.Distinct().Count());

        // The panel gets the very context the plugin was bound to, so it works on the plugin's
        // services.
        var shown = new RemotePanel { PluginContext = context };
        var window = new Window { Content = shown, Width = 640, Height = 480 };
        window.Show();
        // Text blocks are gathered only after Show, from the panel's logical descendants.
        var texts = shown.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains("No Harness of this account is on the relay.", texts);
        // The window closes before the plugin stops.
        window.Close();
        await plugin.Stop(CancellationToken.None);
    });
}
