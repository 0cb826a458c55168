/*
 * Stacks the project sidebar and its dialog layer in one grid cell, then, once loaded, reports to
 * the same SurfaceMount instance whose Mounted the plugin's readiness check awaits.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>
/// The navigation surface: the project sidebar with its dialogs layered over it, reporting the mount once it has
/// loaded.
/// </summary>
public sealed class NavigationSurface
    : AgentSurface
{
    public NavigationSurface(SurfaceMount mount, ShellContext shell, ISessionsView sessions, ISessionCommands sessionCommands, ProjectSidebarState state, SidebarLayout layout, SessionCommands commands, IFilePicker picker, NotificationRouter notifications)
    {
        this.Styles.Add(new NavigationStyles());
        AppearanceSection.SetName(this, "navigation");

        var content = new Grid();
        content.Children.Add(new ProjectSidebar(shell, sessions, sessionCommands, state, layout, commands, picker, notifications));
        // Added after the sidebar so it draws above it in the shared grid cell.
        content.Children.Add(new NavigationDialogs(shell, sessions, sessionCommands, state, picker));
        this.Content = content;

        // Reported on Loaded rather than in the constructor, so readiness waits until the surface
        // is actually in the visual tree.
        this.Loaded += (_, _) => mount.Rendered();
    }
}
