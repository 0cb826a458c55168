using System.Collections.Immutable;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Components.Chat;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Host.Ui.Components.Sidebar;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Persist;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class CoreDocksTests
{
    /// <summary>
    /// The shell's two fixed docks (CoreDockView, as ShellView places them beneath the startup gate) mount the
    /// surfaces that the bundled navigation and conversation packages stage during core readiness, so the
    /// program's core bootstrap of those packages (with git, themes and tools) becomes ready.
    /// </summary>
    [Fact]
    public Task The_shell_docks_mount_the_staged_navigation_and_conversation() => UiSession.Run(async () =>
    {
        var home = Directory.CreateTempSubdirectory("core-docks-").FullName;
        await using var provider = DesktopStartTests.Compose(services => services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state"))));
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var shell = provider.GetRequiredService<ShellContext>();
        var conversation = new CoreDockView(shell, "core.conversation");
        Grid.SetColumn(conversation, 1);
        var window = new Window { Width = 1200, Height = 800, Content = new Grid { ColumnDefinitions = new("300,*"), Children = { new CoreDockView(shell, "core.navigation"), conversation } } };
        window.SetValue(ShellContext.ContextProperty, shell);
        window.Show();

        var policies = provider.GetRequiredService<CoreRolePolicies>();
        var requested = new[] { "core.conversation", "core.git", "core.navigation", "core.themes", "core.tools" }
            .Select(role => new CoreRoleCandidate(role, policies.Get(role).BundledDefault!)).ToImmutableArray();
        var started = provider.GetRequiredService<CoreBootstrapSupervisor>().StartAsync(provider.GetRequiredService<PluginGenerationFactory>(),
            requested, new CoreStartupContext(0) { OptionalRoles = ["core.themes"] });
        for (var waited = 0; !started.IsCompleted && waited < 90_000; waited += 20)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        var result = await started;
        Assert.True(result.Ready, string.Join("; ", result.Failures.Select(failure => failure.Code + ": " + failure.Message)));
        // The surfaces are the packages' own types (their plugin load contexts), so they are found by name.
        var mounted = window.GetVisualDescendants().Select(view => view.GetType().FullName).ToList();
        Assert.Contains(typeof(NavigationSurface).FullName, mounted);
        Assert.Contains(typeof(ConversationSurface).FullName, mounted);
        window.Close();
    });
}
