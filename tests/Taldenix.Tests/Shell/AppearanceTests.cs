using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Core.Theming.Views;
using Taldenix.Tests.Remote;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class AppearanceTests
{
    private static async Task<(ShellWindow, ThemeManager, AppearanceState, ThemePresentation)> OpenAsync()
    {
        ThemeManager? manager = null;
        var window = await PluginSurfaces.OpenAsync<AppearanceSurface>(RemoteFake.Of<ICoreSessions>(), (provider, _) =>
        {
            manager = new ThemeManager(provider.GetRequiredService<CoreSettings>(), new ThemeStore(provider.GetRequiredService<CoreSettings>(),
                provider.GetRequiredService<SettingsLocations>(), provider.GetRequiredService<ThemeLocations>()));
            return [manager, new AppearanceViews()];
        });
        var appearance = window.Provider.GetRequiredService<AppearanceState>();
        var presentation = new ThemePresentation(manager!, appearance, window.Provider.GetRequiredService<ThemeNotifications>());
        await presentation.StartAsync();
        return (window, manager!, appearance, presentation);
    }

    /// <summary>
    /// The appearance page (ThemesPlugin's "appearance" surface, over the store, manager and presentation the
    /// plugin composes): choosing another theme's card saves it, applies its style to the shell's appearance,
    /// and moves the "In use" mark to that card.
    /// </summary>
    [Fact]
    public Task Choosing_a_theme_applies_it_and_marks_it_in_use() => UiSession.Run(async () =>
    {
        var (window, manager, appearance, presentation) = await OpenAsync();
        await using var _ = window;
        await using var __ = presentation;
        var before = await appearance.GetAsync();
        IEnumerable<Button> Cards() => window.Window.GetVisualDescendants().OfType<Button>().Where(button => button.Classes.Contains("theme-card-choose"));
        string? InUse() => Cards().Where(button => button.FindAncestorOfType<Border>()!.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "In use"))
            .Select(AutomationProperties.GetName).FirstOrDefault();
        await window.SettleAsync(() => window.Shown().Contains("In use"));
        var first = InUse();
        var other = Cards().First(button => AutomationProperties.GetName(button) != first);

        other.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await window.SettleAsync(() => InUse() is { } now && now != first);
        Assert.Equal(AutomationProperties.GetName(other), InUse());
        var used = (await manager.GetThemeAsync()).Key;
        Assert.Equal(AutomationProperties.GetName(other), (await manager.ListThemesAsync()).Single(entry => entry.Key == used).DisplayName);
        Assert.NotEqual(before, await appearance.GetAsync());
    });

    /// <summary>
    /// The page's text settings (TypographyEditor): "Larger text" saves the text scale one step up, applies it to
    /// the shell's appearance and shows it; "Reset to theme defaults" clears the saved scale again.
    /// </summary>
    [Fact]
    public Task Larger_text_saves_and_applies_the_scale_and_reset_clears_it() => UiSession.Run(async () =>
    {
        var (window, manager, appearance, presentation) = await OpenAsync();
        await using var _ = window;
        await using var __ = presentation;
        Button Find(Func<Button, bool> which) => window.Window.GetVisualDescendants().OfType<Button>().Single(which);
        await window.SettleAsync(() => window.Shown().Contains("Text size"));
        var before = await appearance.GetAsync();

        Find(button => AutomationProperties.GetName(button) == "Larger text").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await window.SettleAsync(() => window.Shown().Contains("105%"));
        Assert.Equal(105, (await manager.GetTypographyAsync()).ScalePercent);
        Assert.NotEqual(before, await appearance.GetAsync());

        Find(button => Equals(button.Content, "Reset to theme defaults")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await window.SettleAsync(() => !window.Shown().Contains("105%"));
        Assert.Null((await manager.GetTypographyAsync()).ScalePercent);
    });

    /// <summary>
    /// The appearance the program applies at its start (AppearanceResources, before any theme package runs: the
    /// bundled default theme) paints the startup screen: its background and its status line take the theme's colours
    /// and text size, not the controls' defaults (black on black).
    /// </summary>
    [Fact]
    public Task The_startup_screen_paints_in_the_applied_theme() => UiSession.Run(async () =>
    {
        await using var provider = DesktopStartTests.Compose();
        var resources = provider.GetRequiredService<Taldenix.Agent.Host.Ui.Shell.AppearanceResources>();
        await resources.StartAsync(Avalonia.Application.Current!);
        var window = new Avalonia.Controls.Window { Width = 800, Height = 600,
            Content = new Taldenix.Agent.Host.Ui.Components.Shell.StartupGate(provider.GetRequiredService<Taldenix.Agent.Host.Ui.Shell.ShellContext>(), () => new Panel()) };
        window.Show();
        TextBlock? Status() => window.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(text => text.Classes.Contains("status") && text.IsEffectivelyVisible);
        for (var i = 0; i < 60 && Status() is null; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        var colours = BundledThemeCatalog.Default.ResolvedColours();
        var screen = window.GetVisualDescendants().OfType<Border>().Single(border => border.Classes.Contains("application-startup-screen"));
        Assert.Equal(Avalonia.Media.Color.Parse(colours["bg"]), ((Avalonia.Media.ISolidColorBrush)screen.Background!).Color);
        Assert.Equal(Avalonia.Media.Color.Parse(colours["muted"]), ((Avalonia.Media.ISolidColorBrush)Status()!.Foreground!).Color);
        Assert.Equal(BundledThemeCatalog.Default.Fonts.Entries!["title"].Size, Status()!.FontSize);
        window.Close();
        await resources.DisposeAsync();
    });
}
