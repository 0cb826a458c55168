/*
 * Dashboard surface that adds the plugin management styles and shows a SystemDashboardView built
 * from the injected services.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

/// <summary>The Dashboard surface: the plugin management styles around the system
/// dashboard view.</summary>
public sealed class SystemDashboardSurface : AgentSurface
{
    public SystemDashboardSurface(ShellContext shell, IPluginManager manager,
        PluginPublicationState publication, PluginHostOptions paths,
        NotificationRouter notifications, OverlayState overlays, ISessionsView sessions,
        ApplicationLifetime application, ToolSourceSwitches switches, TimeProvider clock)
    {
        Styles.Add(new PluginManagementStyles());
        // The view receives some services directly, and a HostBox built from another subset,
        // including sessions, the application lifetime, tool switches and the clock.
        Content = new SystemDashboardView(shell, manager, publication, paths,
            notifications, overlays,
            new HostBox(shell, sessions, publication, application, manager, switches, clock));
    }
}
