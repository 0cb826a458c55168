/*
 * Base user control for plugin surfaces, holding two contexts whose setters are internal and which
 * start unset.
 */
#pragma warning disable EASM000

using Avalonia.Controls;

namespace Taldenix.Agent.Plugin;

public abstract class AgentSurface : UserControl
{
    public PluginContext PluginContext { get; internal set; } = default!;
    public SurfaceContext SurfaceContext { get; internal set; } = default!;
}
