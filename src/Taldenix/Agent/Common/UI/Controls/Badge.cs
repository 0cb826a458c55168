using Avalonia;
using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>A small bounded label: the defined way to show patterned or numeric text -- a status such as "No changes", a shortcut such as "⌘K" -- without it reading as a second button and without a hand-built 'Border' around a 'TextBlock' in every view. It styles through 'ContentControl'.</summary>
public sealed class Badge : ContentControl
{
    public Badge(string text, BadgeVariant variant = BadgeVariant.Default)
    {
        Content = text;
        Classes.Add("badge");
        // The variant name, lower-cased, becomes a style class, e.g. BadgeVariant.Default adds
        // "default". A synonym (Error, Danger) would make the name ambiguous, so Destructive is named.
        Classes.Add(variant is BadgeVariant.Destructive ? "destructive" : variant.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Styles are looked up as ContentControl, so a Badge takes ContentControl's template plus its
    /// own classes.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(ContentControl);
}
