using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Platform;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Host.Ui.Shell;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class DesktopStartTests
{
    /// <summary>As Program.Run: the platform of the running system, its process prepared, then the composition on an isolated profile.</summary>
    internal static ServiceProvider Compose(Action<IServiceCollection>? replace = null)
    {
        var home = Directory.CreateTempSubdirectory("desktop-start-").FullName;
        var platform = PlatformComposition.CreateDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        Program.ConfigureServices(services, Path.Combine(home, "sessions"), Path.Combine(home, ".agent-ds"), platform,
            new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home), headless: true, isolatedTestRun: true);
        replace?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The window's content as Program.Start sets it: the startup gate over the shell, from the
    /// program's own composition on an isolated profile; preparation (storage, settings, vault,
    /// permission rules, plugin preparation) completes and the gate builds the shell beneath it.
    /// </summary>
    [Fact]
    public Task Preparation_completes_and_the_startup_gate_builds_the_shell() => UiSession.Run(async () =>
    {
        await using var provider = Compose();
        var shell = provider.GetRequiredService<ShellContext>();
        ShellView? built = null;
        var gate = new StartupGate(shell, () => built = new ShellView(shell));
        var window = new Window { Content = gate, Width = 1440, Height = 900 };
        window.Show();

        var application = provider.GetRequiredService<ApplicationLifetime>();
        await application.PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        for (var i = 0; i < 100 && built is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }

        var state = await application.GetStateAsync(CancellationToken.None);
        Assert.True(state.IsPrepared, state.Failure);
        Assert.NotNull(built);
        window.Close();
    });
}
