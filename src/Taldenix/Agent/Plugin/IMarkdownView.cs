using Avalonia.Controls;

namespace Taldenix.Agent.Plugin;

/// <summary>The parameters of a surface, per provider kind, are for a map of its own to spell.</summary>
public interface IMarkdownViewSurface
{
    /// <summary>The markdown to show; each set replaces the whole of it, and settles whatever had streamed in.</summary>
    string Text { get; set; }

    /// <summary>
    /// True while the rest of it is expected to follow, so a trailing partial table is held back and
    /// nothing settles; false once a set is the settling one.
    /// </summary>
    bool Streaming { get; set; }

    /// <summary>
    /// Supplies the spans that follow links in a message, each annotated with the surface it belongs to,
    /// first point of contact deciding which those are.
    /// Set once; setting it again has nothing to compare against and is ignored, so a per-conversation
    /// one is made by disposing the view and making a fresh one.
    /// </summary>
    IMarkdownLinkFinder Links { get; set; }
}

/// <summary>
/// The chat's highlighted spans, handed over in <see cref="IMarkdownViewSurface.Links"/> rather
/// than re-run per markdown on each document. Owned by its provider; events fire on any thread.
/// </summary>
public interface IMarkdownLinkFinder
{
    /// <summary>The links found in <paramref name="text"/>.</summary>
    IReadOnlyList<MarkdownTextLink> Find( string text );

    /// <summary>Whether this would highlight <paramref name="target"/> at all, without scanning anything to ask it.</summary>
    bool Accepts( string target );

    /// <summary>
    /// May fire on any thread; marshal to the UI thread before touching controls.
    /// </summary>
    event EventHandler Changed;
}

/// <summary>
/// A markdown view the host supplies, whichever plugin is loaded: one it places before
/// markdown-view loads stands alone, long lived like a control another plugin created before its
/// provider existed, and but once the owning plugin attaches a fresh one the host removes the
/// stand-in's and the plugin's take its place. A plugin's own outside <see cref="IPluginUi.CreateMarkdownView"/>
/// is removed too, so no plugin's place ends up with two; the caller observing itself replaced via
/// the same attachment's change event and re-placing the replacement, the attachment keeping its
/// target throughout.
/// </summary>
public interface IMarkdownView
{
    /// <summary>The control to place where the view stands in; a stand-in makes its own that it keeps.</summary>
    Control Control { get; }

    /// <inheritdoc cref="IMarkdownViewSurface.Text"/>
    string Text { get; set; }

    /// <inheritdoc cref="IMarkdownViewSurface.Streaming"/>
    bool Streaming { get; set; }

    /// <inheritdoc cref="IMarkdownViewSurface.Links"/>
    IMarkdownLinkFinder Links { get; set; }
}
