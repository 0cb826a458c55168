using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Infrastructure.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Tests.LocalServices;
using Taldenix.Tests.Remote;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Chromium;

public sealed class ChromiumPluginTests
{
    /// <summary>
    /// The browser plugin's package as the desktop finds it under plugins/taldenix.chromium-1.0.0.0: OnLoad exports
    /// browser.engine, and a browser made by that export opens a page on the Chromium service its client starts
    /// (the address comes back). No tool of the first commit imports browser.engine, so the test is its user.
    /// </summary>
    [Fact]
    public Task ThePackageExportsTheBrowserEngineAndAPageOpensThroughIt() => UiSession.Run(async () =>
    {
        // The desktop's platform module installs these at startup.
        PathRules.Use(SdkPlatform.CreatePathRules());
        using var scope = new ServiceScope();
        var package = Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.chromium-1.0.0.0");
        PluginManifest manifest;
        await using (var stream = File.OpenRead(Path.Combine(package, "plugin.json")))
            manifest = await PluginManifestReader.ReadAsync(stream);
        var assembly = new PluginAssemblyLoader(new UnsupportedNativeImageInspector())
            .Prepare(package, manifest.Entry, manifest.Exports, dependencies: manifest.Dependencies);
        var plugin = assembly.Construct();

        (string Id, object? Service) export = default;
        var context = RemoteJobsTests.PluginContextOf(
            RemoteFake.Of<IPluginServices>(("Export", args => { export = ((string)args[0]!, args[1]); return null; })),
            RemoteFake.Of<IDataStore>(("GetUserDirectoryAsync", _ => Task.FromResult(Path.Combine(scope.Root, "plugin"))),
                ("HoldAsync", _ => ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>()))));
        plugin.Bind(context);
        await plugin.OnLoad(CancellationToken.None);
        Assert.Equal("browser.engine", export.Id);

        var page = new Uri("http://127.0.0.1:9/page");
        await using (var browser = Assert.IsAssignableFrom<IEmbeddedBrowserFactory>(export.Service).Create("owner"))
        {
            var arrived = new TaskCompletionSource();
            browser.Changed += (_, _) => { if (browser.Address == page) arrived.TrySetResult(); };
            await browser.NavigateAsync(page);
            await arrived.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(EmbeddedBrowserState.Running, browser.State);
        }
        await plugin.Stop(CancellationToken.None);
        assembly.RequestUnload();
    });

    /// <summary>
    /// A data store release waits for a navigation in flight; a dispose that starts behind it must not leave the
    /// release waiting forever once the navigation ends.
    /// </summary>
    [Fact]
    public Task AReleaseWaitingForACallEndsWhenADisposeStartsBehindIt() => UiSession.Run(async () =>
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        using var scope = new ServiceScope();
        var package = Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.chromium-1.0.0.0");
        PluginManifest manifest;
        await using (var stream = File.OpenRead(Path.Combine(package, "plugin.json")))
            manifest = await PluginManifestReader.ReadAsync(stream);
        var assembly = new PluginAssemblyLoader(new UnsupportedNativeImageInspector())
            .Prepare(package, manifest.Entry, manifest.Exports, dependencies: manifest.Dependencies);
        var plugin = assembly.Construct();
        object? engine = null;
        plugin.Bind(RemoteJobsTests.PluginContextOf(
            RemoteFake.Of<IPluginServices>(("Export", args => { engine = args[1]; return null; })),
            RemoteFake.Of<IDataStore>(("GetUserDirectoryAsync", _ => Task.FromResult(Path.Combine(scope.Root, "plugin"))),
                ("HoldAsync", _ => ValueTask.FromResult(RemoteFake.Of<IPluginRegistration>())))));
        await plugin.OnLoad(CancellationToken.None);

        var browser = ((IEmbeddedBrowserFactory)engine!).Create("owner");
        var navigating = browser.NavigateAsync(new Uri("http://127.0.0.1:9/page"));
        var released = ((IDataStoreHolder)engine).ReleaseAsync(CancellationToken.None).AsTask();
        var disposed = ((IAsyncDisposable)engine).DisposeAsync().AsTask();
        await navigating;
        await Task.WhenAll(released, disposed).WaitAsync(TimeSpan.FromSeconds(30));
        await plugin.Stop(CancellationToken.None);
        assembly.RequestUnload();
    });
}
