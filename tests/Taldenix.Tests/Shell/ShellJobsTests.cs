using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldenix.Agent.Common.UI.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Host.Ui.Shell;
using Xunit;

namespace Taldenix.Tests.Shell;

/// <summary>The shell as Program.Start builds it, on the program's own composition, prepared.</summary>
internal sealed class ShellWindow : IAsyncDisposable
{
    public required ServiceProvider Provider { get; init; }
    public required ShellContext Shell { get; init; }
    public required Window Window { get; init; }

    public static async Task<ShellWindow> OpenAsync()
    {
        var provider = DesktopStartTests.Compose();
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var shell = provider.GetRequiredService<ShellContext>();
        var window = new Window { Width = 1440, Height = 900 };
        provider.GetRequiredService<CompositionTargets>().Install();
        provider.GetRequiredService<ModalLayer>().Attach(window);
        window.Content = new ShellView(shell);
        window.SetValue(ShellContext.ContextProperty, shell);
        window.Show();
        var opened = new ShellWindow { Provider = provider, Shell = shell, Window = window };
        await opened.SettleAsync();
        return opened;
    }

    /// <summary>Runs the dispatcher until the views' reads and renders have landed.</summary>
    public async Task SettleAsync(Func<bool>? until = null)
    {
        for (var i = 0; i < 60 && (i < 4 || until?.Invoke() == false); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    /// <summary>The text the window shows.</summary>
    public string[] Shown() => Window.GetVisualDescendants().OfType<TextBlock>()
        .Where(block => block.IsEffectivelyVisible).Select(block => block.Text ?? "").ToArray();

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        // The presenter is process-wide: later windows of other tests must not register with this closed shell's catalog.
        Taldenix.Agent.Common.UI.Composition.CompositionTarget.Presenter = null;
        await Provider.DisposeAsync();
    }
}

public sealed class ShellJobsTests
{
    private static SessionRowView Row(Project project, string title) =>
        new(Guid.NewGuid(), project.Id, title, true, null, null!);

    /// <summary>
    /// Ctrl+K over the shell opens the command palette, listing the sessions the sessions role
    /// published (under their project) and the application's commands; Ctrl+K again closes it.
    /// </summary>
    [Fact]
    public Task Ctrl_K_opens_the_palette_listing_sessions_and_commands() => UiSession.Run(async () =>
    {
        await using var shell = await ShellWindow.OpenAsync();
        var project = new Project(Guid.NewGuid(), "Orchard", Path.GetTempPath());
        shell.Provider.GetRequiredService<SessionsRelay>().PublishNavigation(new SessionsNavigation(
            [new ProjectRoster(project, [Row(project, "Prune the pear trees")], [], Attention.None, false)], project.Id, null, null, null));

        // Ctrl+K from whatever holds the focus inside the shell (here a pane divider).
        shell.Window.GetVisualDescendants().OfType<PaneDivider>().First().Focus();
        shell.Window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, null);
        await shell.SettleAsync(() => shell.Shown().Contains("Prune the pear trees"));
        Assert.True(shell.Shell.Overlays.PaletteOpen);
        Assert.Contains("Prune the pear trees", shell.Shown());
        Assert.Contains("Model providers…", shell.Shown());

        shell.Window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, null);
        await shell.SettleAsync(() => !shell.Shown().Contains("Prune the pear trees"));
        Assert.DoesNotContain("Prune the pear trees", shell.Shown());
    });
    /// <summary>
    /// A tap on a section heading of the palette runs no command.
    /// </summary>
    [Fact]
    public Task A_tap_on_a_palette_heading_runs_nothing() => UiSession.Run(() =>
    {
        var layer = new ModalLayer();
        var window = new Window { Content = layer, Width = 800, Height = 600 };
        window.Show();
        var ran = 0;
        PaletteSheet.Open(layer, [new("Commands", "Show Tasks", "", () => { ran++; return Task.CompletedTask; })], () => Task.CompletedTask);
        Dispatcher.UIThread.RunJobs();

        var heading = window.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Classes.Contains("palette-heading"));
        var at = Avalonia.VisualExtensions.TranslatePoint(heading, new Avalonia.Point(2, 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, ran);
        window.Close();
    });

    /// <summary>
    /// A plugin's confirmation queued once the shell is up opens the Prompts panel (the right dock reads the waiting
    /// prompts again when they change), and its button answers the waiting caller.
    /// </summary>
    [Fact]
    public Task A_prompt_queued_after_the_shell_is_up_opens_the_Prompts_panel_and_is_answered_there() => UiSession.Run(async () =>
    {
        await using var shell = await ShellWindow.OpenAsync();
        var asked = shell.Provider.GetRequiredService<Taldenix.Agent.Host.Core.Prompts.PendingPrompts>().ShowAsync("taldenix.worktree", "Worktree",
            new Taldenix.Agent.Sdk.ConfirmPrompt("Create a worktree?", "Create the branch pears.") { ConfirmLabel = "Create" }, CancellationToken.None);
        await shell.SettleAsync(() => shell.Shown().Contains("Create a worktree?"));
        Assert.Contains("Create the branch pears.", shell.Shown());

        shell.Window.GetVisualDescendants().OfType<Button>().Single(button => button.Content is "Create" && button.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await shell.SettleAsync(() => asked.IsCompleted);
        Assert.Equal(new Taldenix.Agent.Plugin.ConfirmReply(true), await asked);
    });

    /// <summary>
    /// The settings sheet (OverlayState.Show(Settings) → DialogHost → SettingsView) lists its sections; a section
    /// chosen in its sidebar shows its page (Security and privacy: its account signed out, with no broker set), and
    /// one selected from outside while the sheet is open (as the palette's "Model providers…" entry does) replaces it.
    /// The sheet is painted over a painted backdrop.
    /// </summary>
    [Fact]
    public Task The_settings_sheet_shows_the_section_chosen_in_it_or_from_outside() => UiSession.Run(async () =>
    {
        await using var shell = await ShellWindow.OpenAsync();
        shell.Shell.Overlays.Show(OverlaySheet.Settings);
        await shell.SettleAsync(() => shell.Shown().Contains("Security and privacy"));
        Assert.Contains("Storage", shell.Shown());
        await shell.Provider.GetRequiredService<AppearanceResources>().StartAsync(Avalonia.Application.Current!);
        Border Styled(string style) => shell.Window.GetVisualDescendants().OfType<Border>().Single(border => border.Classes.Contains(style));
        Assert.NotNull(Styled("modal-backdrop").Background);
        Assert.NotNull(Styled("settings-view").Background);

        var security = shell.Window.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>()
            .Single(row => row.Content is TextBlock { Text: "Security and privacy" });
        security.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await shell.SettleAsync(() => shell.Shown().Contains("Blocked actions"));
        Assert.Contains("Blocked actions", shell.Shown());
        const string signedOut = "Not signed in. Plugin sign-ins need a signed-in Taldenix account.";
        await shell.SettleAsync(() => shell.Shown().Contains(signedOut));
        Assert.Contains(signedOut, shell.Shown());

        shell.Shell.Overlays.SelectSettingsTab("storage");
        await shell.SettleAsync(() => !shell.Shown().Contains("Blocked actions"));
        Assert.DoesNotContain("Blocked actions", shell.Shown());
    });

    /// <summary>
    /// Settings → Model usage by plugin counts the model calls the host recorded for a plugin (a call whose
    /// usage went unreported counts as unknown and adds no tokens); Settings → About opens the about dialog.
    /// </summary>
    [Fact]
    public Task The_usage_page_counts_plugin_model_calls_and_About_opens_its_dialog() => UiSession.Run(async () =>
    {
        await using var shell = await ShellWindow.OpenAsync();
        var usage = shell.Provider.GetRequiredService<Taldenix.Agent.Host.Core.Plugins.InferenceUsage>();
        var key = new Taldenix.Agent.Host.Core.Plugins.InferenceUsageKey("taldenix.memory", "stand-in", "small-model");
        usage.Record(key, new Taldenix.Agent.Sdk.Inference.LlmUsage(1200, 34, 1234));
        usage.Record(key, null);
        shell.Shell.Overlays.Show(OverlaySheet.Settings);
        shell.Shell.Overlays.SelectSettingsTab("advanced/usage");
        await shell.SettleAsync(() => shell.Shown().Contains("small-model"));
        var row = shell.Window.GetVisualDescendants().OfType<Grid>().Single(grid => grid.Classes.Contains("usage-row") && grid.IsEffectivelyVisible
            && !grid.Classes.Contains("usage-head"));
        Assert.Equal(["taldenix.memory", "stand-in", "small-model", "2", "1", (1200).ToString("N0"), "34", (1234).ToString("N0")],
            row.Children.OfType<TextBlock>().Select(cell => cell.Text));

        shell.Window.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>()
            .Single(entry => entry.Content is TextBlock { Text: "About" }).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await shell.SettleAsync(() => shell.Shown().Contains("About Taldenix"));
        Assert.Contains(shell.Shown(), text => text.StartsWith("OS: ", StringComparison.Ordinal));
    });
}

/// <summary>The shell with the bundled plugins loaded, as the window shows it once startup is ready.</summary>
public sealed class LoadedShellTests
{
    private static async Task<ShellWindow> OpenReadyAsync()
    {
        var shell = await ShellWindow.OpenAsync();
        var application = shell.Provider.GetRequiredService<ApplicationLifetime>();
        for (var i = 0; i < 400 && !(await application.GetStateAsync(CancellationToken.None)).IsReady; i++) await shell.SettleAsync();
        return shell;
    }

    /// <summary>Waits (up to some 60 s) until the window shows the text: plugin surfaces mount as their attachments resolve.</summary>
    private static async Task ShowsAsync(ShellWindow shell, string text)
    {
        for (var i = 0; i < 40 && !shell.Shown().Contains(text); i++) await shell.SettleAsync(() => shell.Shown().Contains(text));
        Assert.Contains(text, shell.Shown());
    }

    private static void Click(ShellWindow shell, string label, Avalonia.Visual? within = null) => (within ?? shell.Window).GetVisualDescendants().OfType<Button>()
        .First(button => (button.Content as string ?? (button.Content as TextBlock)?.Text) == label)
        .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Settings → Advanced → Tool sources shows the tool sources the loaded plugins publish (the tools plugin's page
    /// in the sheet's target), and Advanced → Message bus topics the topics they declare (none here).
    /// </summary>
    [Fact]
    public Task Tool_sources_and_topics_open_from_Advanced_with_what_the_plugins_publish() => UiSession.Run(async () =>
    {
        await using var shell = await OpenReadyAsync();
        shell.Shell.Overlays.Show(OverlaySheet.Settings);
        await ShowsAsync(shell, "Advanced");
        Click(shell, "Advanced");
        await ShowsAsync(shell, "Tool sources  ›");

        Click(shell, "Tool sources  ›");
        await ShowsAsync(shell, "Build targets");
        Assert.Contains("Choose a project to turn sources on or off.", shell.Shown());

        Click(shell, "Advanced");
        await ShowsAsync(shell, "Message bus topics  ›");
        Click(shell, "Message bus topics  ›");
        await ShowsAsync(shell, "No plugin or extension declares a message bus topic.");
    });

    /// <summary>
    /// Settings → File Viewer shows its list setting (string-list) with its item count; an item added in its Manage
    /// sheet and saved is counted.
    /// </summary>
    [Fact]
    public Task The_File_Viewer_page_shows_its_list_setting_and_keeps_an_added_item() => UiSession.Run(async () =>
    {
        await using var shell = await OpenReadyAsync();
        shell.Shell.Overlays.Show(OverlaySheet.Settings);
        await ShowsAsync(shell, "File Viewer");
        Click(shell, "File Viewer");
        await ShowsAsync(shell, "Viewer for each file type");
        Assert.Contains("0 items", shell.Shown());

        Click(shell, "Manage");
        await ShowsAsync(shell, "New item");
        var editor = shell.Window.GetVisualDescendants().OfType<Border>().Single(sheet => sheet.Classes.Contains("plugin-setting-editor"));
        editor.GetVisualDescendants().OfType<TextBox>().Single().Text = ".md=preview";
        await shell.SettleAsync();
        Click(shell, "Add item", editor);
        await ShowsAsync(shell, ".md=preview");
        Click(shell, "Save", editor);
        await ShowsAsync(shell, "1 item");
    });

    /// <summary>Settings → MCP servers shows its two structured settings, each with its item count.</summary>
    [Fact]
    public Task The_MCP_servers_page_shows_its_structured_settings() => UiSession.Run(async () =>
    {
        await using var shell = await OpenReadyAsync();
        shell.Shell.Overlays.Show(OverlaySheet.Settings);
        await ShowsAsync(shell, "MCP servers");
        Click(shell, "MCP servers");
        await ShowsAsync(shell, "MCP server account choices");
        Assert.Contains("MCP server accounts", shell.Shown());
        Assert.Equal(2, shell.Shown().Count(text => text == "0 items"));
    });

    /// <summary>
    /// The palette lists the loaded plugins' panels beside the sessions; choosing "Show Remote" (search, then Enter)
    /// opens the remote plugin's panel (application-wide, so no session needed) in the right dock.
    /// </summary>
    [Fact]
    public Task A_palette_panel_entry_opens_its_panel() => UiSession.Run(async () =>
    {
        await using var shell = await OpenReadyAsync();
        var dock = shell.Shell.Get<Taldenix.Agent.Host.Core.Plugins.PluginDockHost>("right-panel");
        shell.Window.GetVisualDescendants().OfType<PaneDivider>().First().Focus();
        shell.Window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, null);
        await shell.SettleAsync(() => shell.Shown().Contains("Show Remote"));
        Assert.Contains("Show Tasks", shell.Shown());
        Assert.DoesNotContain(await dock.GetSnapshotAsync(CancellationToken.None), panel => panel.Target.PluginId == "taldenix.remote");

        shell.Window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Classes.Contains("palette-input")).Text = "Show Remote";
        shell.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        for (var i = 0; i < 40 && !(await dock.GetSnapshotAsync(CancellationToken.None)).Any(panel => panel.Target.PluginId == "taldenix.remote"); i++)
            await shell.SettleAsync();
        Assert.False(shell.Shell.Overlays.PaletteOpen);
        Assert.Contains(await dock.GetSnapshotAsync(CancellationToken.None), panel => panel.Target.PluginId == "taldenix.remote");
    });

    /// <summary>
    /// Settings → Plugins → Tasks "…" → Turn off: the row shows it off (no problem: its generation retires and its
    /// context unloads), and the palette no longer offers its panel; Turn on brings "Show Tasks" back.
    /// </summary>
    [Fact]
    public Task Turning_Tasks_off_and_on_takes_its_panel_from_the_palette_and_brings_it_back() => UiSession.Run(async () =>
    {
        await using var shell = await OpenReadyAsync();
        async Task<string[]> PaletteAsync()
        {
            shell.Window.GetVisualDescendants().OfType<PaneDivider>().First().Focus();
            shell.Window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, null);
            await shell.SettleAsync(() => shell.Shown().Contains("Model providers…"));
            var shown = shell.Shown();
            shell.Window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, null);
            await shell.SettleAsync(() => !shell.Shell.Overlays.PaletteOpen);
            return shown;
        }
        Border Row() => shell.Window.GetVisualDescendants().OfType<Border>().Single(box => box.Classes.Contains("plugin-row") && Avalonia.Automation.AutomationProperties.GetName(box) == "Tasks");
        string Chip() => Row().GetVisualDescendants().OfType<Border>().Single(box => box.Classes.Contains("plugin-chip")).GetVisualDescendants().OfType<TextBlock>().Single().Text!;
        async Task<string> TurnAsync(string action, Func<bool> done)
        {
            shell.Shell.Overlays.Show(OverlaySheet.Settings);
            await ShowsAsync(shell, "Plugins");
            Click(shell, "Plugins");
            await ShowsAsync(shell, "Tasks");
            var more = Row().GetVisualDescendants().OfType<Button>().Single(button => Avalonia.Automation.AutomationProperties.GetName(button) == "Tasks actions");
            ((MenuFlyout)more.Flyout!).Items.OfType<MenuItem>().Single(item => Equals(item.Header, action)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            for (var waited = 0; waited < 30_000 && !done(); waited += 25) await shell.SettleAsync();
            var chip = Chip();
            shell.Shell.Overlays.Show(OverlaySheet.None);
            await shell.SettleAsync();
            return chip;
        }
        Assert.Contains("Show Tasks", await PaletteAsync());

        Assert.Equal("Off", await TurnAsync("Turn off", () => Chip() is "Off" or "Problem"));
        var unloads = shell.Provider.GetRequiredService<Taldenix.Agent.Host.Core.Plugins.GenerationUnloadMonitor>();
        await unloads.WaitForObservationsAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.DoesNotContain(unloads.Retained, retained => retained.PluginId == "taldenix.todo");
        Assert.DoesNotContain("Show Tasks", await PaletteAsync());

        Assert.Equal("Built in", await TurnAsync("Turn on", () => Chip() != "Off"));
        Assert.Contains("Show Tasks", await PaletteAsync());
    });

    /// <summary>
    /// Quitting with the settings sheet open, in the window as Program.Start builds it: as closing takes the shell out
    /// of the window, the sheet left in the application's modal layer goes with it, and the themes plugin whose
    /// Appearance page it showed unloads.
    /// </summary>
    [Fact]
    public Task Quitting_with_the_settings_sheet_open_unloads_the_plugin_pages_it_showed() => UiSession.Run(async () =>
    {
        var provider = DesktopStartTests.Compose();
        var application = provider.GetRequiredService<ApplicationLifetime>();
        await application.PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var context = provider.GetRequiredService<ShellContext>();
        var window = new Window { Width = 1440, Height = 900 };
        provider.GetRequiredService<CompositionTargets>().Install();
        provider.GetRequiredService<ModalLayer>().Attach(window);
        window.Content = new StartupGate(context, () => new ShellView(context));
        window.SetValue(ShellContext.ContextProperty, context);
        window.Show();
        await using var shell = new ShellWindow { Provider = provider, Shell = context, Window = window };
        for (var i = 0; i < 400 && !(await application.GetStateAsync(CancellationToken.None)).IsReady; i++) await shell.SettleAsync();
        context.Overlays.Show(OverlaySheet.Settings);
        await ShowsAsync(shell, "Interface font");

        var quit = application.DisposeAsync().AsTask();
        for (var i = 0; i < 40 && !quit.IsCompleted; i++) await shell.SettleAsync(() => quit.IsCompleted);
        await quit;
        var unloads = provider.GetRequiredService<Taldenix.Agent.Host.Core.Plugins.GenerationUnloadMonitor>();
        await unloads.WaitForObservationsAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.DoesNotContain(unloads.Retained, retained => retained.PluginId == "com.dortevel.agent.themes");
    });
}

public sealed class HeadlessControlTests
{
    /// <summary>
    /// A headless instance (Program.Start with --headless) serves the control socket under its settings home
    /// once prepared; `status`, `login` and `logout` as the only argument relay through it and exit with its
    /// answer (`login` ends signed in once its code is approved at the broker); with no instance serving, a command exits 1.
    /// </summary>
    [Fact]
    public async Task Status_login_and_logout_relay_through_the_served_control_socket()
    {
        await using var broker = Taldenix.OAuthBroker.StandIn.BrokerStandIn.Start();
        await using var provider = DesktopStartTests.Compose();
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var home = provider.GetRequiredService<Taldenix.Agent.Host.Core.Settings.SettingsLocations>().HomeDirectory;
        using var stop = new CancellationTokenSource();
        var serving = HeadlessControl.ServeAsync(provider.GetRequiredService<BrokerAccount>(), home, stop.Token);
        for (var i = 0; i < 100 && !File.Exists(HeadlessControl.SocketPath(home)); i++) await Task.Delay(20);

        async Task<(int Code, string Text)> Run(string command)
        {
            var output = new StringWriter();
            var code = await HeadlessControl.RunCommandAsync(command, home, output);
            return (code, output.ToString());
        }

        // A fresh instance has no broker set yet.
        var status = await Run("status");
        Assert.Equal(0, status.Code);
        Assert.Contains("Account: not signed in", status.Text);
        await provider.GetRequiredService<Taldenix.Agent.Host.Core.Settings.CoreSettings>().SetBrokerUrlAsync(broker.Url);
        var said = new StringWriter();
        var output = TextWriter.Synchronized(said);
        var login = HeadlessControl.RunCommandAsync("login", home, output);
        string? code = null;
        for (var i = 0; i < 200 && code is null; i++)
        {
            await Task.Delay(50);
            lock (output) code = System.Text.RegularExpressions.Regex.Match(said.ToString(), @"approve code (\S+)") is { Success: true } m ? m.Groups[1].Value : null;
        }
        Assert.NotNull(broker.Approve(code!));
        Assert.Equal(0, await login.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("Signed in as ", said.ToString());
        Assert.Contains(", signed in", (await Run("status")).Text);
        var logout = await Run("logout");
        Assert.Equal((0, "Signed out." + Environment.NewLine), logout);

        await stop.CancelAsync();
        await serving;
        var none = await Run("status");
        Assert.Equal(1, none.Code);
        Assert.Contains("No headless Taldenix is running", none.Text);
    }
}
