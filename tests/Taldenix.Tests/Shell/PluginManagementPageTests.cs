using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Plugins.Dashboard;
using Taldenix.Agent.Host.Core.Plugins.Views;
using Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Platform;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Persist;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Tests.Remote;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class PluginManagementPageTests
{
    /// <summary>
    /// The plugins page (023 PluginManagementPage) over the manager as the plugin-management package creates it from the
    /// program's composition, with one bundled feature as default: the page lists it running, and "Turn off" from its row's
    /// menu disables it (saved off, no generation running) and the row then shows it off.
    /// </summary>
    [Fact]
    public Task The_plugins_page_lists_a_plugin_and_turns_it_off() => UiSession.Run(async () =>
    {
        const string id = "taldenix.diagnostic.logs";
        var (shown, manager) = await OpenAsync(id);
        await using var __ = shown;
        await using var _ = manager;
        var window = shown.Window;
        Border Row() => window.GetVisualDescendants().OfType<Border>().Single(box => box.Classes.Contains("plugin-row") && AutomationProperties.GetName(box) == "Log diagnostics");
        string Chip() => Row().GetVisualDescendants().OfType<Border>().Single(box => box.Classes.Contains("plugin-chip")).GetVisualDescendants().OfType<TextBlock>().Single().Text!;
        await shown.SettleAsync(() => shown.Shown().Contains("Log diagnostics"));
        Assert.NotEqual("Off", Chip());

        var more = Row().GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Log diagnostics actions");
        ((MenuFlyout)more.Flyout!).Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Turn off")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        for (var waited = 0; waited < 30_000 && Chip() != "Off"; waited += 25) await shown.SettleAsync();
        Assert.Equal("Off", Chip());
        var family = (await manager.ReadCatalogAsync()).Families.Single(item => item.PluginId == id);
        Assert.False(family.RequestedEnabled);
        Assert.Null(family.ActiveGeneration);
    });

    /// <summary>
    /// Settings → Plugins → Profiles, clicked and typed: New profile opens the editor, an untouched entry editor cancels,
    /// an entry added there turns the feature off, Create profile saves it and the list shows it; Edit opens it again and
    /// Escape closes it unchanged.
    /// </summary>
    [Fact]
    public Task A_profile_is_made_in_the_profiles_sheet_and_an_edit_is_cancelled() => UiSession.Run(async () =>
    {
        var (shown, manager) = await OpenAsync("taldenix.diagnostic.logs");
        await using var __ = shown;
        await using var _ = manager;
        var window = shown.Window;
        IEnumerable<Control> In(string target) => window.GetVisualDescendants().OfType<Taldenix.Agent.Common.UI.Composition.CompositionTarget>()
            .Where(sheet => sheet.TargetName == target).SelectMany(sheet => sheet.GetVisualDescendants()).OfType<Control>();
        async Task Click(string target, string label)
        {
            await shown.SettleAsync(() => In(target).OfType<Button>().Any(button => Equals(button.Content, label)));
            In(target).OfType<Button>().Last(button => Equals(button.Content, label)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await shown.SettleAsync();
        }
        await shown.SettleAsync(() => shown.Shown().Contains("Log diagnostics"));
        window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Profiles")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Click("plugin-profiles", "New profile");
        await shown.SettleAsync(() => In("profile-editor").OfType<TextBox>().Any());
        In("profile-editor").OfType<TextBox>().First().Focus();
        window.KeyTextInput("Quiet");
        await Click("profile-editor", "Add entry");
        await Click("profile-entry-editor", "Cancel");
        Assert.Empty(In("profile-entry-editor"));
        await Click("profile-editor", "Add entry");
        await shown.SettleAsync(() => In("profile-entry-editor").OfType<ComboBox>().Any());
        In("profile-entry-editor").OfType<ComboBox>().Single(box => box.PlaceholderText == "Choose by name").SelectedIndex = 0;
        In("profile-entry-editor").OfType<CheckBox>().Single().IsChecked = false;
        await Click("profile-entry-editor", "Add entry");
        await Click("profile-editor", "Create profile");
        await shown.SettleAsync(() => shown.Shown().Contains("Quiet"));
        Assert.Contains("Quiet", shown.Shown());
        var saved = (await manager.ListProfilesAsync()).Single(profile => profile.Name == "Quiet");
        Assert.False(Assert.Single(saved.Entries).RequestedEnabled);

        In("plugin-profiles").OfType<Border>().Single(box => box.Classes.Contains("plugin-profile") && box.GetVisualDescendants().OfType<TextBlock>().Any(name => name.Text == "Quiet"))
            .GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Edit")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await shown.SettleAsync(() => In("profile-editor").Any());
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await shown.SettleAsync(() => !In("profile-editor").Any());
        Assert.Empty(In("profile-editor"));
        var kept = (await manager.ListProfilesAsync()).Single(profile => profile.Name == "Quiet");
        Assert.Equal((saved.Revision, saved.Entries.Single()), (kept.Revision, kept.Entries.Single()));
    });

    /// <summary>
    /// Versions from a row's menu, closed with its ✕ and chosen again: each sheet shows the version rows (the sheets shared
    /// one body, which the closed sheet still held, so the second measured empty).
    /// </summary>
    [Fact]
    public Task A_plugins_versions_sheet_opened_again_shows_its_rows() => UiSession.Run(async () =>
    {
        var (shown, manager) = await OpenAsync("taldenix.diagnostic.logs");
        await using var __ = shown;
        await using var _ = manager;
        await shown.SettleAsync(() => shown.Shown().Contains("Log diagnostics"));
        for (var opened = 0; opened < 2; opened++)
        {
            OpenVersions(shown.Window);
            await shown.SettleAsync(() => VersionRows(shown.Window).Any());
            Assert.NotEmpty(VersionRows(shown.Window));
            Versions(shown.Window).Single().GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Close")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await shown.SettleAsync(() => !Versions(shown.Window).Any());
        }
    });

    /// <summary>
    /// A core switch rebuilds the settings' plugin pages: the page taken out with its Versions sheet open closes it, and the
    /// page put in its place shows the one sheet, with its rows (the old page's sheet stayed open and no longer updated, so
    /// after the switch to the Memory session store it showed the store not Active).
    /// </summary>
    [Fact]
    public Task A_plugins_page_put_in_place_of_one_with_versions_open_shows_one_sheet() => UiSession.Run(async () =>
    {
        var views = new PluginManagementViews();
        var (shown, manager) = await OpenAsync("taldenix.diagnostic.logs", views);
        await using var __ = shown;
        await using var _ = manager;
        await shown.SettleAsync(() => shown.Shown().Contains("Log diagnostics"));
        OpenVersions(shown.Window);
        await shown.SettleAsync(() => VersionRows(shown.Window).Any());

        var pages = ((Panel)shown.Window.Content!).Children;
        pages.RemoveAt(0);
        pages.Insert(0, new PluginManagementPage(manager, shown.Provider.GetRequiredService<PluginHostOptions>(), views,
            shown.Provider.GetRequiredService<OverlayState>(), shown.Provider.GetRequiredService<IFilePicker>(), shown.Shell));
        await shown.SettleAsync(() => Versions(shown.Window).Count() == 1 && VersionRows(shown.Window).Any());
        Assert.Single(Versions(shown.Window));
        Assert.NotEmpty(VersionRows(shown.Window));
    });

    /// <summary>
    /// The dashboard's light for a feature that is on but whose chosen version failed to start, nothing running: Failed,
    /// with the failure's detail (it showed a green Active).
    /// </summary>
    [Fact]
    public void A_feature_whose_chosen_version_failed_to_start_shows_failed_on_the_dashboard()
    {
        var key = new CandidateKey("taldenix.diagnostic.logs", "1.0.0", "logs");
        var family = new PluginFamilySnapshot(key.PluginId, true, PluginEffectiveState.Disabled, PluginDisabledReason.Failed,
            new CandidateSelection(CandidateSelectionMode.BundledDefault), key, null!, new PluginOperationProgress(false, []),
            [new PluginCandidateSnapshot(key, "Log diagnostics", true, null!, true, false, null, null!,
                new PluginActivationResult(key, PluginActivationOutcome.StartupFailed, "Its start threw."), [])])
        { DisabledDetail = "Its start threw." };
        var module = Assert.Single(DashboardModel.From(new PluginCatalogSnapshot(1, true, false, [family], []), PluginPublication.Empty,
            new PluginHostOptions("user", "bundled", "user-extensions", "bundled-extensions")));
        Assert.Equal((ModuleLight.Failed, "Its start threw."), (module.Light, module.Note));
    }

    /// <summary>
    /// A module's detail sheet updated after its module changed (here: it stopped running after a failed swap): the
    /// header's summary and light show the new state, not the one it opened with.
    /// </summary>
    [Fact]
    public Task A_module_detail_sheet_shows_its_modules_new_state_after_an_update() => UiSession.Run(async () =>
    {
        var layer = new ModalLayer();
        var window = new Window { Width = 1000, Height = 800, Content = layer };
        layer.Attach(window);
        window.Show();
        var key = new CandidateKey("taldenix.diagnostic.logs", "1.0.0", "logs");
        var active = new DashboardModule(key.PluginId, DashboardGroup.Feature, "Log diagnostics", key, null, null, ModuleLight.Active,
            null, null, true, null, ShownList<DashboardAlternate>.Empty, null);
        var dialog = ModuleDetailDialog.Open(layer, active, null, _ => Task.CompletedTask, () => Task.CompletedTask);
        TextBlock Summary() => window.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Classes.Contains("dialog-description"));
        StatusLight Light() => window.GetVisualDescendants().OfType<StatusLight>().Single(light => light.PulseKey == key.PluginId + "/detail");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Active · v1.0.0 · Bundled", StatusLightState.Active), (Summary().Text, Light().Light));

        dialog.Update(active with { Running = null, Light = ModuleLight.Failed });
        Dispatcher.UIThread.RunJobs();
        await Task.Yield();
        Assert.Equal(("Failed", StatusLightState.Failed), (Summary().Text, Light().Light));
        dialog.Close();
        window.Close();
    });

    private static void OpenVersions(Window window) =>
        ((MenuFlyout)window.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Log diagnostics actions").Flyout!)
            .Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Versions")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    private static IEnumerable<Taldenix.Agent.Common.UI.Composition.CompositionTarget> Versions(Window window) =>
        window.GetVisualDescendants().OfType<Taldenix.Agent.Common.UI.Composition.CompositionTarget>().Where(sheet => sheet.TargetName == "plugin-versions");

    private static IEnumerable<Grid> VersionRows(Window window) =>
        Versions(window).SelectMany(sheet => sheet.GetVisualDescendants()).OfType<Grid>().Where(row => row.Classes.Contains("plugin-version"));

    /// <summary>The plugins page over the manager as the plugin-management package creates it from the program's composition, with one bundled feature as default.</summary>
    private static async Task<(ShellWindow, PluginManager)> OpenAsync(string id, PluginManagementViews? views = null)
    {
        var home = Directory.CreateTempSubdirectory("plugins-page-").FullName;
        var platform = PlatformComposition.CreateDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        services.AddSingleton(provider => new PluginStartupOptions
        {
            BundledDefaults = [.. Program.ResolveBundledFeatures(provider.GetRequiredService<PluginHostOptions>()).Where(bundle => bundle.Candidate.PluginId == id)],
        });
        Program.ConfigureServices(services, Path.Combine(home, "sessions"), Path.Combine(home, ".agent-ds"), platform,
            new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home), headless: true, isolatedTestRun: true);
        services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state")));
        // The sessions role's package (114) is not built yet: the feature's start asks the sessions service for nothing here.
        services.AddSingleton(RemoteFake.Of<ICoreSessions>());
        var provider = services.BuildServiceProvider();
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var manager = ActivatorUtilities.CreateInstance<PluginManager>(provider);
        IPluginManagement management = manager;
        await management.PrepareStartupAsync().WaitAsync(TimeSpan.FromSeconds(60));
        await management.ActivateStartupAsync(provider.GetRequiredService<PluginGenerationFactory>()).WaitAsync(TimeSpan.FromSeconds(60));

        var shell = provider.GetRequiredService<ShellContext>();
        var layer = provider.GetRequiredService<ModalLayer>();
        var page = new PluginManagementPage(manager, provider.GetRequiredService<PluginHostOptions>(), views ?? new PluginManagementViews(),
            provider.GetRequiredService<OverlayState>(), provider.GetRequiredService<IFilePicker>(), shell);
        var window = new Window { Width = 1000, Height = 800, Content = new Panel { Children = { page, layer } } };
        layer.Attach(window);
        window.SetValue(ShellContext.ContextProperty, shell);
        window.Show();
        var shown = new ShellWindow { Provider = provider, Shell = shell, Window = window };
        return (shown, manager);
    }
}
