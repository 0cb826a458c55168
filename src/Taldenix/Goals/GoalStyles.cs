/*
 * Builds, in code, the Avalonia style set for goal UI elements, matched by class names such as
 * goal-bar, goal-objective and goal-button. Create defines every rule through Add and returns a
 * new Styles collection on each call, which takes effect only once attached to a control or
 * application. Colors come through Resource, so brushes are looked up by key at runtime rather
 * than fixed here. State-specific rules are added after the base rules, so their foreground wins
 * on the same element.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Goals;

internal static class GoalStyles
{
    internal static Styles Create()
    {
        var styles = new Styles();
        // The bar has no bottom border and only its top corners rounded, so its lower edge stays
        // open and square.
        Add(styles, selector => selector.OfType<Border>().Class("goal-bar"),
            (Layoutable.MarginProperty, new Thickness(23, 0, 23, 0)),
            (Decorator.PaddingProperty, new Thickness(12, 6, 10, 6)),
            (Border.BackgroundProperty, Resource("panel.brush")),
            (Border.BorderBrushProperty, Resource("line.brush")),
            (Border.BorderThicknessProperty, new Thickness(1, 1, 1, 0)),
            (Border.CornerRadiusProperty, new CornerRadius(10, 10, 0, 0)));
        Add(styles, selector => selector.OfType<Icon>().Class("goal-icon"),
            (Icon.ForegroundProperty, Resource("accent.brush")));
        Add(styles, selector => selector.OfType<TextBlock>().Class("goal-state"),
            (TextBlock.BackgroundProperty, Brushes.Transparent),
            (TextBlock.FontWeightProperty, FontWeight.Medium),
            (TextBlock.ForegroundProperty, Resource("text.brush")),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        (string State, string Brush)[] states =
        [
            ("paused", "muted.brush"),
            ("needs", "warn.brush"),
            ("stalled", "danger.brush"),
            ("met", "ok.brush"),
        ];
        // Each state name is a class set on the goal-bar. For example, a bar with classes goal-bar
        // and stalled gets danger.brush on its nested goal-icon and goal-state text. That
        // overrides accent.brush and text.brush from the base rules above, because these styles
        // come later.
        foreach (var (state, brush) in states)
        {
            Add(styles,
                selector => selector.OfType<Border>()
                    .Class("goal-bar")
                    .Class(state)
                    .Descendant()
                    .OfType<Icon>()
                    .Class("goal-icon"),
                (Icon.ForegroundProperty, Resource(brush)));
            Add(styles,
                selector => selector.OfType<Border>()
                    .Class("goal-bar")
                    .Class(state)
                    .Descendant()
                    .OfType<TextBlock>()
                    .Class("goal-state"),
                (TextBlock.ForegroundProperty, Resource(brush)));
        }

        Add(styles,
            selector => selector.OfType<Border>().Class("goal-objective"),
            (Decorator.PaddingProperty, new Thickness(2, 0)),
            (Border.CornerRadiusProperty, new CornerRadius(4)),
            (Border.BackgroundProperty, Brushes.Transparent),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        Add(styles,
            selector => selector.OfType<Border>().Class("goal-objective").Class(":pointerover"),
            (Border.BackgroundProperty, Resource("accent.brush.15")));
        // Matches only a TextBlock that is the direct child of the objective border. Wrapping with
        // MaxLines 2 and character ellipsis caps a long objective at two lines and trims the rest.
        Add(styles,
            selector => selector.OfType<Border>().Class("goal-objective").Child().OfType<TextBlock>(),
            (TextBlock.ForegroundProperty, Resource("muted.brush")),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            (TextBlock.MaxLinesProperty, 2));
        // Turns the objective text from muted to normal while the pointer is over its border,
        // alongside the background highlight above.
        Add(styles,
            selector => selector.OfType<Border>().Class("goal-objective").Class(":pointerover").Child().OfType<TextBlock>(),
            (TextBlock.ForegroundProperty, Resource("text.brush")));
        Add(styles,
            selector => selector.OfType<TextBlock>().Class("goal-dim"),
            (TextBlock.ForegroundProperty, Resource("muted.brush")),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // Fixed 24x24 button with zero padding, so centered content is not pushed off center.
        Add(styles,
            selector => selector.OfType<Button>().Class("goal-button"),
            (Layoutable.WidthProperty, 24d),
            (Layoutable.HeightProperty, 24d),
            (Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(0)),
            (Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                new CornerRadius(6)),
            (Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, Resource("muted.brush")),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        Add(styles,
            selector => selector.OfType<TextBlock>().Class("goal-panel-state"),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Resource("accent.brush")),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        return styles;
    }

    /// <summary>
    /// Wraps a key in a dynamic resource reference, so the setter resolves the brush from the
    /// nearest matching resources and follows it if that resource is replaced.
    /// </summary>
    private static Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// Creates one Style from the selector, adds a Setter per tuple in argument order, and appends
    /// it to styles. The order of calls therefore decides precedence among overlapping rules.
    /// </summary>
    private static void Add(
        Styles styles,
        Func<Selector, Selector> selector,
        params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        styles.Add(style);
    }
}
