using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>The shell context's view of the plugin publication (kept apart until the plugin runtime builds).</summary>
public sealed partial class ShellContext
{
    private PluginSurfaceFailures? failures;

    /// <summary>The published plugin generations and their surfaces.</summary>
    public PluginPublicationState Publication => Get<PluginPublicationState>();

    /// <summary>The plugin surfaces that failed, the composition's own record when it keeps one.</summary>
    public PluginSurfaceFailures Failures => failures ??= Services.GetService<PluginSurfaceFailures>() ?? new PluginSurfaceFailures();
}
