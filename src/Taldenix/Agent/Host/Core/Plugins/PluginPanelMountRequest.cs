using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Everything a dock renderer needs to mount one plugin panel: the panel, its generation, the
/// surface's component type and plugin context, and the controller the panel talks back through.
/// </summary>
public sealed record PluginPanelMountRequest(
    Guid Id,
    PluginGenerationLifetime Generation,
    Type ComponentType,
    PluginContext Context,
    SurfaceContext SurfaceContext,
    IRightPanelController Controller,
    string SurfaceId);
