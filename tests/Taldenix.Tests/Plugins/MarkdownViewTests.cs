using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class MarkdownViewTests
{
    /// <summary>
    /// The program's startup pass loads the bundled markdown-view package; the host's markdown presenter (as the prompts
    /// panel uses it) then finds its surface, mounts it when its view joins a window, and hands it the text set before and
    /// after mounting.
    /// </summary>
    [Fact]
    public Task The_host_presenter_mounts_the_loaded_markdown_view_package_with_its_text() => UiSession.Run(async () =>
    {
        const string id = "com.dortevel.agent.markdown-view";
        await using var provider = PluginManagementTests.Compose(Directory.CreateTempSubdirectory("markdown-view-").FullName, id);
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        await using var manager = ActivatorUtilities.CreateInstance<PluginManager>(provider);
        IPluginManagement management = manager;
        await management.PrepareStartupAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var started = await management.ActivateStartupAsync(provider.GetRequiredService<PluginGenerationFactory>()).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains(started, result => result.Candidate.PluginId == id && result.Outcome == PluginActivationOutcome.Loaded);

        var presenter = provider.GetRequiredService<IMarkdownSurfacePresenter>();
        Assert.True(presenter.IsAvailable);
        var view = presenter.Create()!;
        view.Text = "# Orchard";
        var shell = provider.GetRequiredService<ShellContext>();
        var window = new Window { Content = view.Control };
        window.SetValue(ShellContext.ContextProperty, shell);
        // Shown from the dispatcher, as the shell's layout attaches a view: the mount's plugin invocation stays out of this flow.
        Dispatcher.UIThread.Post(window.Show);
        IMarkdownViewSurface? Mounted() => window.GetVisualDescendants().OfType<IMarkdownViewSurface>().FirstOrDefault();
        for (var i = 0; i < 200 && Mounted() is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        var mounted = Mounted();
        Assert.Equal("Taldenix.Agent.Plugins.MarkdownView.MarkdownViewSurface", mounted?.GetType().FullName);
        Assert.Equal("# Orchard", mounted!.Text);
        view.Text = "Prune the **pear** trees.";
        Assert.Equal("Prune the **pear** trees.", mounted.Text);
        window.Close();
    });
}
