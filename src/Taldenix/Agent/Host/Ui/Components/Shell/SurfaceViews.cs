using Avalonia;
using Avalonia.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// Builds surface controls and puts a failing one behind a retry.
/// </summary>
internal static class SurfaceViews
{
    /// <summary>
    /// Builds a composition-root-owned surface; dock panels need their controller.
    /// </summary>
    internal static AgentSurface Create(
        ShellContext shell,
        Type type,
        PluginContext context,
        SurfaceContext surface,
        IRightPanelController? controller = null)
    {
        // The activator result is cast to AgentSurface, so a type that is not a surface throws
        // InvalidCastException here.
        var view = (AgentSurface)shell.Get<PluginViewActivator>().Create(type);
        view.PluginContext = context;
        view.SurfaceContext = surface;
        if (view is AgentPanel panel)
        {
            // A dock panel without a controller fails at once instead of later at first use. Other
            // surfaces ignore the controller.
            panel.Controller = controller ?? throw new InvalidOperationException(
                "A dock panel needs its controller.");
        }
        return view;
    }

    /// <summary>
    /// Hosts a surface so that a failure shows a card with a retry.
    /// </summary>
    internal static SurfaceHost Host(ShellContext shell, PluginGenerationLifetime generation,
        string surfaceId, Func<System.Threading.CancellationToken, Control> create, Func<Task> reload,
        bool forReadiness = false)
        => new(generation, surfaceId, create, failure => FailureCard.Surface(failure, shell.Publication,
            shell.Get<IPluginManager>(), shell.Overlays, reload,
            "This panel stopped working.", "surface-failure-card"), shell.Failures,
            forReadiness);
}
