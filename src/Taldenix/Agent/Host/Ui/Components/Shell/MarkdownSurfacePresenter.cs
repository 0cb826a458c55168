/*
 * Gives each caller its own markdown control backed by the published markdown-view plugin surface,
 * and tells subscribers when that surface's generation changes. Resolve looks up the surface in
 * the current publication and returns it only when it can mount, and availability, creation and
 * change detection all go through it. A created mount buffers text, streaming state and link
 * finder. It mounts the plugin view on attach, copies that state in, and closes the view on
 * detach.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// Owns one independent markdown child per caller. The core owns lookup,
/// lifetime, and generation routing for the convention surface.
/// </summary>
public sealed class MarkdownSurfacePresenter : IMarkdownSurfacePresenter
{
    private const string PluginId = "com.dortevel.agent.markdown-view";
    private const string SurfaceId = "markdown-view";

    private ShellContext shell;

    public MarkdownSurfacePresenter(ShellContext shell) => this.shell = shell;

    public bool IsAvailable => Resolve() != null;

    /// <summary>
    /// Returns null when the surface is missing or cannot mount; each call builds a new,
    /// independent mount bound to the surface resolved at that moment.
    /// </summary>
    public IMarkdownView? Create() => Resolve() is { } surface
        ? new MarkdownMount(shell, surface)
        : null;

    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var gate = new object();
        // seen starts at the generation present at subscription, so a notification that leaves it
        // unchanged, including still absent (null equals null), does not run the callback.
        var seen = Resolve()?.GenerationId;
        return await shell.Publication.SubscribeChangesAsync(
            token =>
            {
                var current = Resolve()?.GenerationId;
                // The lock keeps the compare-and-update of seen atomic when notifications overlap.
                lock (gate)
                {
                    // Example: seen is g1; a publication change that keeps g1 is skipped; a switch
                    // to g2 stores g2 and runs the callback once; the surface disappearing gives
                    // null, which differs, so the callback runs again.
                    if (current == seen) return ValueTask.CompletedTask;
                    seen = current;
                }
                // The callback runs outside the lock, so a slow callback does not hold gate.
                return callback(token);
            },
            cancellationToken).ConfigureAwait(false);
    }

    private PublishedPluginSurface? Resolve() =>
        shell.Publication.Current.Generations.TryGetValue(PluginId, out var generation)
        && generation.Surfaces.TryGetValue(SurfaceId, out var surface)
        && surface.CanMount
            ? surface
            : null;

    private sealed class MarkdownMount : ContentControl, IMarkdownView
    {
        private ShellContext shell;
        private PublishedPluginSurface surface;
        private SurfaceHost? host;
        private IMarkdownViewSurface? view;
        /// <summary>
        /// These fields keep state set before the plugin view exists, so it can be copied in when
        /// the view is created.
        /// </summary>
        private string text;
        private bool streaming;
        private IMarkdownLinkFinder? links;

        public MarkdownMount(ShellContext shell, PublishedPluginSurface surface)
        {
            this.shell = shell;
            this.surface = surface;
            text = string.Empty;
        }

        public Control Control => this;

        public string Text
        {
            get => text;
            set
            {
                // Null becomes an empty string, so Text never returns null.
                text = value ?? string.Empty;
                if (view != null) view.Text = text;
            }
        }

        public bool Streaming
        {
            get => streaming;
            set
            {
                streaming = value;
                if (view != null) view.Streaming = value;
            }
        }

        public IMarkdownLinkFinder? Links
        {
            get => links;
            set
            {
                links = value;
                if (view != null) view.Links = value;
            }
        }

        protected override Type StyleKeyOverride => typeof(ContentControl);

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Re-attaching while a host exists does nothing; detach clears host, so the next
            // attach mounts a fresh view.
            if (host != null) return;

            var declaredView = surface.Acquire();
            var declaredContext = surface.AcquireContext();
            // Both leases are required; if either is missing, the one that was acquired is
            // released and nothing mounts.
            if (declaredView == null || declaredContext == null)
            {
                declaredView?.Dispose();
                declaredContext?.Dispose();
                return;
            }

            var component = declaredView.Handler;
            var plugin = declaredContext.Handler;
            var mounted = SurfaceViews.Host(shell, surface.Generation,
                surface.Declaration.Id, token =>
                {
                    // Only a result implementing IMarkdownViewSurface receives the buffered state
                    // and becomes view, so later setters forward to it; any other result is shown
                    // but not updated.
                    var created = SurfaceViews.Create(shell, component, plugin,
                        new SurfaceContext(Guid.NewGuid(), new SurfaceScopeContext(null, null),
                            null, null, token), null);
                    if (created is IMarkdownViewSurface markdown)
                    {
                        markdown.Text = text;
                        markdown.Streaming = streaming;
                        markdown.Links = links;
                        view = markdown;
                    }
                    return created;
                }, null, false);
            host = mounted;
            Content = mounted;
            mounted.Mount();
            // Settle is not awaited; it holds both leases until mounting finishes.
            _ = Settle(mounted, declaredView, declaredContext);
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Clearing host and view before closing means later setters only update the buffered
            // fields.
            var mounted = host;
            host = null;
            view = null;
            Content = null;
            _ = mounted?.CloseAsync();
        }

        private static async Task Settle(SurfaceHost mounted,
            PluginBinding<Type>.Lease component, PluginBinding<PluginContext>.Lease context)
        {
            // The finally releases both leases whether Mounted completes or faults, context before
            // component.
            try { await mounted.Mounted; }
            finally
            {
                context.Dispose();
                component.Dispose();
            }
        }
    }
}
