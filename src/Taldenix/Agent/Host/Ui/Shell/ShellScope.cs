using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>The selected project and its selected chat as a surface scope.</summary>
public static class ShellScope
{
    /// <summary>The selected project and chat, or an empty scope when either is not selected.</summary>
    public static SurfaceScopeContext Selected(ISessionsView sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        // Both ids must be set; a project with no selected chat yields the empty scope.
        if (sessions.Navigation is { SelectedProjectId: Guid project, SelectedSessionId: Guid session })
        {
            return new SurfaceScopeContext(project, session);
        }
        return new SurfaceScopeContext(null, null);
    }
}
