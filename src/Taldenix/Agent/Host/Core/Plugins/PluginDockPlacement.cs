using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The docks the shell hosts, each a PluginDockHost registered under its placement name. A
/// surface that names no placement shows in the right panel.
/// </summary>
public static class PluginDockPlacement
{
    public const string RightPanel = "right-panel";
    public const string BottomPanel = "bottom-panel";
    public const string LeftPanel = "left-panel";

    public static ImmutableArray<string> All { get; } = [RightPanel, BottomPanel, LeftPanel];

    /// <summary>The dock that shows a surface of the given placement.</summary>
    public static string DockFor(string? placement) => placement ?? RightPanel;

    /// <summary>Registers one dock host for each placement, keyed by the placement name.</summary>
    public static void AddPluginDockHosts(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        foreach (var placement in All)
        {
            services.AddKeyedSingleton(placement, (provider, key) => new PluginDockHost((string)key!,
                provider.GetRequiredService<PluginPublicationState>(), provider.GetRequiredService<PluginSurfaceScopes>(),
                provider.GetRequiredService<ISessionsView>(), provider.GetRequiredService<ILogger>()));
        }
    }
}
