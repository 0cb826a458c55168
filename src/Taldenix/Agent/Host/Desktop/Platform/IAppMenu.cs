namespace Taldenix.Agent.Host.Desktop.Platform;

using Avalonia.Controls;
using Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The commands a host-owned application menu item can carry into its handlers.
/// </summary>
enum AppCommand {
    About,
    Settings,
    Quit,
    Undo,
    Redo,
    Cut,
    Copy,
    Paste,
    Delete,
    SelectAll
}

/// <summary>
/// Installed once per window for the host's items; plugin items are re-rendered separately as they
/// change.
/// </summary>
interface IAppMenu {
    /// <summary>
    /// Install the host-owned application layout, wiring each item to the
    /// given handlers.
    /// </summary>
    void Install(Window window, IReadOnlyList<AppMenuSection> layout, AppMenuHandlers handlers);

    /// <summary>
    /// Re-render the plugin shell items, calling <paramref name="choose"/>
    /// when one of them is picked.
    /// </summary>
    void ShowPluginItems(
        IReadOnlyList<ShellItemEntry> items,
        Action<ShellItemEntry> choose);
}
