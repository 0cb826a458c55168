/*
 * Shows the plugin surface that currently serves a fixed core role (navigation or conversation),
 * together with an optional staged surface kept invisible behind it. CoreDockView rereads whenever
 * the plugin publication or the dock mounts report a change, and builds an ordered list of placed
 * surfaces. Render keeps one CoreDockSurface per generation id, reuses it across renders and drops
 * views whose generation is no longer listed. Each CoreDockSurface mounts its plugin view when
 * attached to the visual tree, closes it when detached, and can reload it on request.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Controls;
using Avalonia.Data;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class CoreDockView : Watching<CoreDockView.Shown>
{
    public sealed record Shown(ShownList<Placed> Surfaces);
    public sealed record Placed(PublishedPluginSurface Surface, bool Staged);

    private readonly ShellContext shell;
    private readonly string roleId;
    private readonly Panel panel = new();
    private readonly Dictionary<Guid, CoreDockSurface> shown = [];
    private ShownList<Placed> surfaces = ShownList<Placed>.Empty;

    public CoreDockView(ShellContext shell, string roleId)
    {
        // Any other role id throws before any field is set.
        if (roleId is not ("core.navigation" or "core.conversation"))
            throw new ArgumentException("Only core.navigation and core.conversation have a fixed dock.", nameof(roleId));
        this.shell = shell;
        this.roleId = roleId;
        Content = panel;
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(shell.Publication.SubscribeChangesAsync), new(shell.Get<CoreDockMounts>().SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var published = await shell.Publication.GetSnapshotAsync(cancellationToken);
        var next = new List<Placed>();
        // The current surface is added first, so when present it sits at index 0 and a staged
        // surface follows it.
        var current = await CurrentAsync(published, cancellationToken);
        if (current is not null) next.Add(new(current, false));
        var staging = shell.Get<CoreDockMounts>().Staged(roleId);
        // A staged surface is added only when its generation differs from the current one, is
        // still published, contains the surface id and allows staging; staging generation A while
        // A is current adds nothing.
        if (staging is not null && staging.GenerationId != current?.GenerationId &&
            published.Generations.Values.FirstOrDefault(candidate => candidate.GenerationId == staging.GenerationId) is { } generation &&
            generation.Surfaces.TryGetValue(staging.SurfaceId, out var staged) && staged.CanStage)
            next.Add(new(staged, true));
        return new(new(next));
    }

    protected override void Render(Shown previous, Shown current)
    {
        surfaces = current.Surfaces;
        var live = new HashSet<Guid>();
        List<Control> children = [];
        foreach (var (surface, staged) in current.Surfaces)
        {
            live.Add(surface.GenerationId);
            // Reusing the existing view keeps its mounted host alive across re-renders instead of
            // mounting again.
            if (!shown.TryGetValue(surface.GenerationId, out var view))
                shown[surface.GenerationId] = view = new(shell, surface, staged);
            view.Staged = staged;
            // A staged view stays in the panel but is transparent and takes no input or focus, so
            // it can mount while the current view stays usable.
            view.IsHitTestVisible = !staged;
            view.Focusable = !staged;
            view.Opacity = staged ? 0 : 1;
            children.Add(view);
        }
        // ToArray copies the keys first, because removing entries while enumerating the dictionary
        // would throw.
        foreach (var generation in shown.Keys.Except(live).ToArray()) shown.Remove(generation);
        KeyedChildren.Apply(panel.Children, children);
    }

    private async Task<PublishedPluginSurface?> CurrentAsync(PluginPublication published, CancellationToken cancellationToken)
    {
        if (!published.CoreServiceProviders.TryGetValue(roleId, out var provider) ||
            !published.Generations.TryGetValue(provider.Candidate.PluginId, out var generation) ||
            generation.GenerationId != provider.GenerationId) return null;
        // Reusing the surface already shown for this generation means the router is queried for a
        // surface id only when the provider's generation changes.
        if (surfaces.FirstOrDefault(item => item.Surface.GenerationId == provider.GenerationId)?.Surface is { } retained) return retained;
        string surfaceId;
        // An unavailable core service yields no current surface instead of failing the read.
        try { surfaceId = await SurfaceIdAsync(cancellationToken); } catch (CoreServiceUnavailableException) { return null; }
        return generation.Surfaces.TryGetValue(surfaceId, out var surface) && surface.CanMount ? surface : null;
    }

    /// <summary>
    /// Both branches read the surface id by casting the routed service to ICoreDockView; the
    /// default branch serves the conversation role, the only other value the constructor admits.
    /// </summary>
    private async Task<string> SurfaceIdAsync(CancellationToken cancellationToken) => roleId switch
    {
        "core.navigation" => await shell.Get<CoreServiceRouter>().Get<ILeftNavigationControl>("core.navigation")
            .InvokeAsync(static (dock, _) => ValueTask.FromResult(((ICoreDockView)dock).SurfaceId), cancellationToken),
        _ => await shell.Get<CoreServiceRouter>().Get<ICentralTranscriptView>("core.conversation")
            .InvokeAsync(static (dock, _) => ValueTask.FromResult(((ICoreDockView)dock).SurfaceId), cancellationToken),
    };
}

internal sealed class CoreDockSurface : ContentControl
{
    private readonly ShellContext shell;
    private readonly PublishedPluginSurface surface;
    private bool staged;
    private SurfaceContext? surfaceContext;
    private SurfaceHost? host;

    internal CoreDockSurface(ShellContext shell, PublishedPluginSurface surface, bool staged)
    {
        this.shell = shell;
        this.surface = surface;
        this.staged = staged;
        Classes.Add("core-dock-surface");
    }

    /// <summary>
    /// This only changes what the next Show passes to Acquire; a host that is already mounted keeps
    /// its original staging.
    /// </summary>
    internal bool Staged { set => staged = value; }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The null check prevents a second mount when the control is attached again while a host
        // exists.
        if (host is null) Show();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        var previous = host;
        // Clearing host before closing lets a ReloadAsync that is in progress see the change and
        // skip showing again; the close is not awaited.
        host = null;
        Content = null;
        _ = previous?.CloseAsync(default);
    }

    private void Show()
    {
        var component = surface.Acquire(staged);
        var context = surface.AcquireContext(staged);
        // If either lease is missing, the other is released and host stays null, so the next
        // attach tries again.
        if (component is null || context is null)
        {
            component?.Dispose();
            context?.Dispose();
            return;
        }
        var type = component.Handler;
        var plugin = context.Handler;
        var mounted = SurfaceViews.Host(
            shell,
            surface.Generation,
            surface.Declaration.Id,
            token =>
            {
                // The context is created once per control and reused on every factory call with
                // only its lifetime replaced, so its Guid stays the same across remounts.
                surfaceContext ??= new(Guid.NewGuid(), new(null, null), null, null, token);
                return SurfaceViews.Create(shell, type, plugin, surfaceContext with { Lifetime = token }, null);
            },
            ReloadAsync,
            staged);
        host = mounted;
        Content = mounted;
        mounted.Mount();
        _ = Settle(mounted, component, context);
    }

    private static async Task Settle(SurfaceHost mounted, PluginBinding<Type>.Lease component, PluginBinding<PluginContext>.Lease context)
    {
        // The leases are held until mounting finishes, whether it succeeds or faults.
        try { await mounted.Mounted; }
        finally
        {
            context.Dispose();
            component.Dispose();
        }
    }

    private async Task ReloadAsync()
    {
        var previous = host;
        if (previous is null) return;
        // The recorded failure for this surface is cleared before the old host is closed.
        shell.Failures.Remove(surface.Generation.GenerationId, surface.Declaration.Id);
        await previous.CloseAsync(default);
        // Show runs only if no detach or other reload replaced host while the close was awaited.
        if (host == previous) Show();
    }
}
