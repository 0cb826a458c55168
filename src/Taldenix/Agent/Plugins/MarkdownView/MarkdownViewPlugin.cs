/*
 * Registers a Markdown surface with the UI when the plugin loads and disposes that registration
 * when it stops. The surface wraps a viewer and passes Text and Streaming straight through. It
 * re-raises the viewer's link clicks as routed LinkActivated events carrying the target. A nested
 * adapter turns the SDK link finder into the renderer's link source and relays the finder's
 * Changed events only while someone is listening.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Markdown;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Plugins.MarkdownView;
public sealed class MarkdownViewPlugin : AgentPlugin
{
    IPluginRegistration? registration;
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        registration = await Context.Ui.RegisterAsync<MarkdownViewSurface>(
            "markdown-view", cancellationToken);
    }
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        if (registration is not null) await registration.DisposeAsync();
        // Clearing the field means a second Stop skips disposal.
        registration = null;
    }
}
/// <summary>
/// The Markdown view as a standard surface.
/// Provides <see cref="IMarkdownViewSurface"/> (Text / Streaming / Links /
/// LinkActivated). Links are recognized in the rendered text through
/// <see cref="IMarkdownLinkFinder"/>.
/// </summary>
public sealed class MarkdownViewSurface : AgentSurface, IMarkdownViewSurface
{
    readonly MarkdownViewer viewer = new();
    IMarkdownLinkFinder? links;
    public MarkdownViewSurface()
    {
        viewer.Classes.Add("markdown-view");
        // The viewer's event is re-raised as a routed event, so handlers on surrounding elements
        // receive it.
        viewer.LinkActivated += (_, args)
            => viewer.RaiseEvent(new LinkActivatedEventArgs(LinkActivation.ActivatedEvent, args.Target));
        Content = viewer;
    }
    public string Text
    {
        // A null viewer text reads as an empty string.
        get => viewer.Text ?? string.Empty;
        set => viewer.Text = value;
    }
    public bool Streaming
    {
        get => viewer.Streaming;
        set => viewer.Streaming = value;
    }
    public IMarkdownLinkFinder? Links
    {
        get => links;
        set
        {
            links = value;
            // Setting null detaches the renderer's link source; each non-null assignment wraps the
            // finder in a fresh adapter.
            viewer.LinkSource = value is null ? null : new LinkSource(value);
        }
    }
    /// <summary>
    /// The SDK finder bridged onto the renderer's link seam, forwarding
    /// Changed.
    /// </summary>
    sealed class LinkSource(IMarkdownLinkFinder finder) : Taldenix.Common.Markdown.IMarkdownLinkSource
    {
        public System.Collections.Generic.IReadOnlyList<Taldenix.Common.Markdown.MarkdownLinkSpan> Find(
            string text)
        {
            var found = new System.Collections.Generic.List<Taldenix.Common.Markdown.MarkdownLinkSpan>();
            // Each finder span is copied into the renderer's type, keeping Start, Length and
            // Target.
            found.AddRange(finder.Find(text).Select(
                link => new Taldenix.Common.Markdown.MarkdownLinkSpan(link.Start, link.Length, link.Target)));
            return found.AsReadOnly();
        }
        public bool Accepts(string target) => finder.Accepts(target);
        public event System.EventHandler? Changed
        {
            // The adapter hooks the finder only when its first handler arrives; Forward re-raises
            // with the adapter as sender.
            add { if (changed is null) finder.Changed += Forward; changed += value; }
            // Removing the last handler unhooks the finder, so the finder no longer references the
            // adapter.
            remove { changed -= value; if (changed is null) finder.Changed -= Forward; }
        }
        void Forward(object? sender, System.EventArgs e) => changed?.Invoke(this, e);
        System.EventHandler? changed;
    }
}
