namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Where a shell item is shown.
/// </summary>
public enum ShellItemKind
{
    /// <summary>
    /// Shown in the menu.
    /// </summary>
    Menu,
    /// <summary>
    /// Shown in the tray.
    /// </summary>
    Tray,
}
