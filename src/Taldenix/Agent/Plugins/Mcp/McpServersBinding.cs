using System.Runtime.CompilerServices;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>What the MCP settings pages are built over: the host that answers their reads and requests.</summary>
internal sealed record McpServersBinding(IMcpServersHost Host)
{
    private static readonly ConditionalWeakTable<PluginContext, McpServersBinding> Running = [];

    internal static void Add(PluginContext context, McpServersBinding binding) => Running.AddOrUpdate(context, binding);

    internal static void Remove(PluginContext context) => Running.Remove(context);

    internal static McpServersBinding For(PluginContext context) =>
        Running.TryGetValue(context, out McpServersBinding? binding) ? binding : throw new InvalidOperationException("MCP is not running.");
}

/// <summary>The plugin's settings page, MCP servers: the servers page over the running plugin's binding.</summary>
public sealed class McpServersSurface : AgentSurface
{
    private McpServersView? view;

    public McpServersSurface() => Styles.Add(McpUi.Styles());

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (view is not null) return;
        Content = view = new McpServersView(McpServersBinding.For(PluginContext), SurfaceContext.Lifetime);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        view?.Dispose();
        view = null;
        Content = null;
    }
}
