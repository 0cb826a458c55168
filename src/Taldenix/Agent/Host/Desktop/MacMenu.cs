/*
 * Builds the macOS menus for one window. The first layout section fills the application's native
 * menu, each later section becomes a titled submenu of the window's own menu, and plugin menus are
 * added to that window menu later. Install must run first, since ShowPluginItems does nothing
 * until the window menu exists. Install also hooks window closing, application shutdown and Dock
 * reopen: unless handlers.CanCloseWindow allows the close, closing only hides the window and a
 * Dock click brings it back.
 */
namespace Taldenix.Agent.Host.Desktop;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Desktop.Platform;
using System.Runtime.Versioning;

/// <summary>macOS keeps commands in the native menu bar, with the window's own menu beside it for the standard document commands.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacMenu : IAppMenu
{
    /// <summary>
    /// Menus added by the last ShowPluginItems call, kept so the next call can remove exactly those
    /// and leave the document sections alone.
    /// </summary>
    private readonly List<NativeMenuItem> pluginMenus = [];
    /// <summary>
    /// The window's menu, set by Install and null until then.
    /// </summary>
    private NativeMenu? bar;

    public void Install(Window window, IReadOnlyList<AppMenuSection> layout, AppMenuHandlers handlers)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(handlers);

        var application = Avalonia.Application.Current
            ?? throw new InvalidOperationException("The application has not started.");
        // Reuses the application's existing menu if one is set and clears it, so a repeated
        // Install replaces its items instead of appending duplicates. Layout must hold at least
        // one section, because section 0 is read without a check.
        var primary = NativeMenu.GetMenu(application) ?? [];
        primary.Items.Clear();
        Fill(primary, window, layout[0], handlers);
        NativeMenu.SetMenu(application, primary);

        var document = new NativeMenu();
        // Sections after the first keep their order, and each becomes one submenu titled with the
        // section's Title.
        foreach (var section in layout.Skip(1))
        {
            var submenu = new NativeMenu();
            Fill(submenu, window, section, handlers);
            document.Add(new NativeMenuItem(section.Title) { Menu = submenu });
        }
        NativeMenu.SetMenu(window, document);
        bar = document;

        // Closing is the native close gesture, and quitting is Command+Q.
        window.Closing += (_, args) =>
        {
            // When the handler allows it, the close goes ahead; otherwise the close is cancelled
            // and the window is only hidden, so the process keeps running.
            if (handlers.CanCloseWindow())
            {
                return;
            }

            args.Cancel = true;
            window.Hide();
        };
        if (application.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.ShutdownRequested += (_, args) =>
            {
                // If closing is not allowed, PreventClose decides whether Command+Q is cancelled.
                // If it throws, the error is logged and the quit is cancelled anyway, so a failing
                // handler leaves the app running.
                if (handlers.CanCloseWindow())
                {
                    return;
                }

                try
                {
                    args.Cancel = handlers.PreventClose();
                }
                catch (Exception error)
                {
                    Serilog.Log.Error(error, "The native quit request failed");
                    args.Cancel = true;
                }
            };
        }

        // The Dock icon is the way back to a window that was closed rather than quit.
        if (application.TryGetFeature<IActivatableLifetime>() is { } activatable)
        {
            activatable.Activated += (_, args) =>
            {
                // Only a reopen activation restores the window; other activation kinds are
                // ignored.
                if (args.Kind == ActivationKind.Reopen)
                {
                    Restore(window, handlers);
                }
            };
        }
    }

    /// <summary>Rebuilds the plugin entries at the end of the native menu bar.</summary>
    public void ShowPluginItems(IReadOnlyList<ShellItemEntry> items, Action<ShellItemEntry> choose)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(choose);
        // Before Install there is no window menu to add to, so the call is ignored.
        if (bar is null)
        {
            return;
        }

        foreach (var menu in pluginMenus)
        {
            bar.Items.Remove(menu);
        }
        pluginMenus.Clear();

        // Only menu-kind items are used, grouped by MenuTitle in order of first appearance. Items
        // titled A, B, A give menu A with two entries, then menu B.
        foreach (var group in items.Where(item => item.Kind == ShellItemKind.Menu).GroupBy(item => item.MenuTitle))
        {
            var submenu = new NativeMenu();
            foreach (var item in group)
            {
                var entry = new NativeMenuItem(item.Item.Label);
                entry.Click += (_, _) => choose(item);
                submenu.Add(entry);
            }

            var menu = new NativeMenuItem(group.Key) { Menu = submenu };
            pluginMenus.Add(menu);
            bar.Add(menu);
        }
    }

    /// <summary>
    /// Adds one entry per item of a section, and a null item becomes a separator. Each entry's
    /// shortcut uses the Command key. About and Settings first bring the window back, Quit does
    /// not, and any other command goes to AppMenuDefinition.RunEdit for this window. A command that
    /// throws is logged and swallowed, so the failure stays inside the click.
    /// </summary>
    private static void Fill(NativeMenu menu, Window window, AppMenuSection section, AppMenuHandlers handlers)
    {
        foreach (var item in section.Items)
        {
            if (item is null)
            {
                menu.Add(new NativeMenuItemSeparator());
                continue;
            }

            var entry = new NativeMenuItem(item.Title)
            {
                Gesture = AppMenuDefinition.Gesture(item.Shortcut, KeyModifiers.Meta)
            };
            var command = item.Command;
            entry.Click += (_, _) =>
            {
                try
                {
                    switch (command)
                    {
                        case AppCommand.About:
                            Restore(window, handlers);
                            handlers.About();
                            break;

                        case AppCommand.Settings:
                            Restore(window, handlers);
                            handlers.Settings();
                            break;

                        case AppCommand.Quit:
                            handlers.Quit();
                            break;

                        default:
                            AppMenuDefinition.RunEdit(window, command);
                            break;
                    }
                }
                catch (Exception error)
                {
                    Serilog.Log.Error(error, "The {Command} menu command failed", command);
                }
            };
            menu.Add(entry);
        }
    }

    /// <summary>
    /// Unminimizes, shows and activates the window, but does nothing when handlers.CanCloseWindow
    /// returns true.
    /// </summary>
    private static void Restore(Window window, AppMenuHandlers handlers)
    {
        if (handlers.CanCloseWindow())
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }
}
