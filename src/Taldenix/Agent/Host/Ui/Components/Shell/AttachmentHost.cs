using Avalonia.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// Mounts one attachment match's surface while it is in the visual tree: the mount is begun with
/// the plugin's attachments (which refuse a stale generation or a match not ready), the surface is
/// built behind a failure card, and the mount is completed, or released again on detaching.
/// </summary>
public sealed class AttachmentHost : ContentControl
{
    private readonly ShellContext shell;
    private readonly PluginAttachments owner;
    private PluginAttachmentMount? mount;
    private SurfaceHost? host;

    public AttachmentHost(ShellContext shell, PluginAttachments owner, Guid attachmentId, Guid matchId)
    {
        this.shell = shell;
        this.owner = owner;
        AttachmentId = attachmentId;
        MatchId = matchId;
    }

    /// <summary>The attachment (rule) whose match this hosts.</summary>
    public Guid AttachmentId { get; }

    /// <summary>The identity of the hosted match.</summary>
    public Guid MatchId { get; }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (mount is not null || owner.BeginMount(AttachmentId, MatchId) is not { } begun) return;
        var declaredView = begun.Surface.Acquire();
        var declaredContext = begun.Surface.AcquireContext();
        if (declaredView is null || declaredContext is null)
        {
            declaredView?.Dispose();
            declaredContext?.Dispose();
            owner.CompleteMount(begun, false);
            return;
        }
        mount = begun;
        var type = declaredView.Handler;
        var plugin = declaredContext.Handler;
        var mounted = SurfaceViews.Host(shell, begun.Surface.Generation, begun.Surface.Declaration.Id,
            token => SurfaceViews.Create(shell, type, plugin,
                new SurfaceContext(begun.InstanceId, begun.Scope, begun.Target, begun.Arguments, token)),
            null!, false);
        host = mounted;
        Content = mounted;
        mounted.Mount();
        _ = SettleAsync(begun, mounted, declaredView, declaredContext);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        var mounted = host;
        var released = mount;
        host = null;
        mount = null;
        Content = null;
        _ = mounted?.CloseAsync();
        if (released is not null) owner.ReleaseMount(released);
    }

    /// <summary>The mount completes with the surface's outcome; the leases are held until then.</summary>
    private async Task SettleAsync(PluginAttachmentMount begun, SurfaceHost mounted,
        PluginBinding<Type>.Lease component, PluginBinding<PluginContext>.Lease context)
    {
        try
        {
            var succeeded = await mounted.Mounted;
            if (ReferenceEquals(mount, begun)) owner.CompleteMount(begun, succeeded);
        }
        finally
        {
            context.Dispose();
            component.Dispose();
        }
    }
}
