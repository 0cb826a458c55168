using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Mounts one panel as a core-owned read-only Markdown document.
/// </summary>
/// <remarks>
/// The consumer of the renderer is to subscribe to the invocation service, route callbacks for
/// its mount, and dispose the mount when it no longer owns the control.
/// </remarks>
internal interface IPluginPanelRenderer
{
    /// <summary>
    /// Creates one read-only Markdown document mount.
    /// </summary>
    Task<IPluginPanelMount> MountAsync(
        PluginPanelMountRequest request);
}

/// <summary>
/// One mounted panel document.
/// </summary>
internal interface IPluginPanelMount : IAsyncDisposable
{
    /// <summary>
    /// Delivers a panel invocation to this mount; returns whether it was taken.
    /// </summary>
    Task<bool> DeliverInvocationAsync(
        PanelInvocation request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Invokes the panel's icon.
    /// </summary>
    Task InvokeIconAsync(CancellationToken cancellationToken);
}
