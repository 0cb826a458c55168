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
    /// <summary>
    /// The appearance page (ThemesPlugin's "appearance" surface, over the store, manager and presentation the
    /// plugin composes): choosing another theme's card saves it, applies its style to the shell's appearance,
    /// and moves the "In use" mark to that card.
    /// </summary>
    [Fact]
    public Task Choosing_a_theme_applies_it_and_marks_it_in_use() => UiSession.Run(async () =>
    {
        ThemeManager? manager = null;
        await using var window = await PluginSurfaces.OpenAsync<AppearanceSurface>(RemoteFake.Of<ICoreSessions>(), (provider, _) =>
        {
            manager = new ThemeManager(provider.GetRequiredService<CoreSettings>(), new ThemeStore(provider.GetRequiredService<CoreSettings>(),
                provider.GetRequiredService<SettingsLocations>(), provider.GetRequiredService<ThemeLocations>()));
            return [manager, new AppearanceViews()];
        });
        var appearance = window.Provider.GetRequiredService<AppearanceState>();
        await using var presentation = new ThemePresentation(manager!, appearance, window.Provider.GetRequiredService<ThemeNotifications>());
        await presentation.StartAsync();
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
        var used = (await manager!.GetThemeAsync()).Key;
        Assert.Equal(AutomationProperties.GetName(other), (await manager.ListThemesAsync()).Single(entry => entry.Key == used).DisplayName);
        Assert.NotEqual(before, await appearance.GetAsync());
    });
}
