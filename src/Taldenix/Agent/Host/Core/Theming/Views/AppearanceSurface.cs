using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Theming.Views;

/// <summary>
///     The appearance settings page: the theme selection, import and delete select the theme rule, and the
///     per place editor selects a document slot's font and size.
/// </summary>
public sealed class AppearanceSurface : AgentSurface
{
    /// <param name="themes">The loaded theme rule.</param>
    /// <param name="changes">Theme changes announced after a persisted selection, keeping the selector current.</param>
    /// <param name="views">Snapshots of the typography editor's own state for registrations that return and handoffs.</param>
    /// <param name="files">The host file picker for importing a theme file.</param>
    public AppearanceSurface(
        IThemeManagement themes,
        ThemeNotifications changes,
        AppearanceViews views,
        IFilePicker files)
    {
        // The page and the editor share the same theme management and notifications, so a theme
        // imported or deleted on the page is announced to the editor too.
        Content = Forms.Stack(
            28,
            new AppearancePage(themes, changes, files),
            new TypographyEditor(themes, changes, views));
    }
}
