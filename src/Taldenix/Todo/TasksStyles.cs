/*
 * Builds an Avalonia style set for the task list. It matches controls by CSS-like class names and
 * by the named parts inside control templates. Create registers one Style per rule through Add,
 * which turns each property and value pair into a Setter. Several rules rely on their order in the
 * collection: a later rule for the same control and property replaces an earlier one, for example
 * when a box is both blocked and checked. Colours and font sizes are looked up by resource key
 * rather than fixed here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Taldenix.Todo;

// Compact styling for the task list: tighter rows, a slimmer disclosure header and a
// small filled check square. Distinct CSS-like class names keep these rules apart from
// other stylesheets.
internal static class TasksStyles
{
    /// <summary>
    /// Each call builds new Style and Setter objects, so the result can be attached without sharing
    /// instances with another caller.
    /// </summary>
    internal static Styles Create()
    {
        // The collection expression starts an empty Styles. Add appends to it, so the rules below
        // keep their written order.
        Styles styles = [];

        // Muted number beside the summary.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-count"),
            (TextBlock.ForegroundProperty, Resource("muted.brush")),
            (TextBlock.FontSizeProperty, Resource("font-size-secondary")),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // Slim one-line add entry.
        Add(styles, selector => selector.OfType<Border>().Class("tasks-add"),
            (Decorator.PaddingProperty, new Thickness(8)));
        // The wide 16, 24 margin and centred wrapping give a short message that spans the list
        // width.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-message"),
            (TextBlock.ForegroundProperty, Resource("muted.brush")),
            (TextBlock.TextAlignmentProperty, TextAlignment.Center),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            (Layoutable.MarginProperty, new Thickness(16, 24)));

        // Compact section headers.
        Add(styles, selector => selector.OfType<Border>().Class("tasks-section"),
            (Decorator.PaddingProperty, new Thickness(10, 8, 10, 3)));
        // The 0.5 is a double because LetterSpacing is a double property. A boxed int could not be
        // assigned to it.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-section-text"),
            (TextBlock.ForegroundProperty, Resource("muted.brush")),
            (TextBlock.FontSizeProperty, Resource("font-size-small")),
            (TextBlock.LetterSpacingProperty, 0.5),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // Compact Done disclosure header (no corners; it sits flush between sections).
        Add(styles, selector => selector.OfType<Expander>().Class("tasks-done").Template().OfType<ToggleButton>().Name("ExpanderHeader"),
            (TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 3)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));

        // The quiet link button.
        Add(styles, selector => selector.OfType<Button>().Class("tasks-link"),
            (TemplatedControl.ForegroundProperty, Resource("muted.brush")),
            (TemplatedControl.FontSizeProperty, Resource("font-size-secondary")),
            (TemplatedControl.PaddingProperty, new Thickness(0)));

        // Rows: tight vertical padding; a whisper-soft wash on hover / open menu / drop target only.
        Add(styles, selector => selector.OfType<Border>().Class("tasks-row"),
            (Decorator.PaddingProperty, new Thickness(10, 4)),
            (Border.BackgroundProperty, Brushes.Transparent));
        // Selectors.Or applies one background when any of the three holds: the pointer is over the
        // row, or the row carries the menu-open or drop-target class. A row with none of these
        // keeps the transparent background set by the rule above.
        Add(styles, selector => Selectors.Or(
                selector.OfType<Border>().Class("tasks-row").Class(":pointerover"),
                selector.OfType<Border>().Class("tasks-row").Class("menu-open"),
                selector.OfType<Border>().Class("tasks-row").Class("drop-target")),
            (Border.BackgroundProperty, Resource("accent.brush.15")));

        // The left padding of 28, against 10 on an ordinary row, indents a worker row under its
        // task.
        Add(styles, selector => selector.OfType<Border>().Class("tasks-worker-row"),
            (Decorator.PaddingProperty, new Thickness(28, 4, 10, 4)));

        // Gutter drag handle: faint, with a move cursor unless inert.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-handle"),
            (TextBlock.ForegroundProperty, Resource("faint.brush")),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.SizeAll)));
        // Coming after the base handle rule, this only resets the cursor. An inert handle stays
        // faint but shows no move cursor.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-handle").Class("inert"),
            (InputElement.CursorProperty, Cursor.Default));

        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-text"),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            (TextBlock.ForegroundProperty, Resource("text.brush")));
        // Both classes must be present. A done task's text gets a strikethrough and the muted
        // colour in place of the normal text colour.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-text").Class("done"),
            (TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough),
            (TextBlock.ForegroundProperty, Resource("muted.brush")));
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-blocked"),
            (TextBlock.ForegroundProperty, Resource("warn.brush")),
            (TextBlock.FontSizeProperty, Resource("font-size-secondary")),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap));

        // Top alignment keeps the button level with the first line when the task text wraps onto
        // several lines.
        Add(styles, selector => selector.OfType<Button>().Class("tasks-remove"),
            (TemplatedControl.ForegroundProperty, Resource("faint.brush")),
            (TemplatedControl.PaddingProperty, new Thickness(2, 0)),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top));

        // Small check square: an unfilled rounded outline at rest, solid ok-filled when done.
        Add(styles, selector => selector.OfType<CheckBox>().Class("tasks-check"),
            (TemplatedControl.TemplateProperty, new FuncControlTemplate<CheckBox>((_, scope) => new Border
            {
                Name = "TasksBox",
                Width = 13,
                Height = 13,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
            }.RegisterInNameScope(scope))),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
            (Layoutable.MarginProperty, new Thickness(0, 3, 0, 0)));
        // The Template and Name steps reach the border created by the template above. It is found
        // by the name RegisterInNameScope gave it. The template has no content presenter, so a
        // CheckBox Content is never drawn.
        Add(styles, selector => selector.OfType<CheckBox>().Class("tasks-check").Template().OfType<Border>().Name("TasksBox"),
            (Border.BorderBrushProperty, Resource("faint.brush")),
            (Border.BackgroundProperty, Brushes.Transparent));
        // Only the outline changes for a blocked box, and the background stays transparent.
        Add(styles, selector => selector.OfType<CheckBox>().Class("tasks-check").Class("blocked").Template().OfType<Border>().Name("TasksBox"),
            (Border.BorderBrushProperty, Resource("warn.brush")));
        // This rule follows the blocked rule. A box that is both blocked and checked therefore
        // shows the ok outline and fill, not the warn outline.
        Add(styles, selector => selector.OfType<CheckBox>().Class("tasks-check").Class(":checked").Template().OfType<Border>().Name("TasksBox"),
            (Border.BorderBrushProperty, Resource("ok.brush")),
            (Border.BackgroundProperty, Resource("ok.brush")));

        // Small running dot, shown by a row with a worker attached.
        Add(styles, selector => selector.OfType<Ellipse>().Class("tasks-running"),
            (Shape.FillProperty, Resource("ok.brush")),
            (Layoutable.WidthProperty, 7.0),
            (Layoutable.HeightProperty, 7.0),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // Below-row worker detail: name + muted progress.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-worker-name"),
            (TextBlock.ForegroundProperty, Resource("text.brush")));
        // The secondary size and centring keep progress text level with the worker name on the
        // same row.
        Add(styles, selector => selector.OfType<TextBlock>().Class("tasks-progress"),
            (TextBlock.ForegroundProperty, Resource("muted.brush")),
            (TextBlock.FontSizeProperty, Resource("font-size-secondary")),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // A zero left padding lets the worker header line up with the indent of its row.
        Add(styles, selector => selector.OfType<Expander>().Class("tasks-worker").Template().OfType<ToggleButton>().Name("ExpanderHeader"),
            (TemplatedControl.PaddingProperty, new Thickness(0, 6, 10, 6)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));

        return styles;
    }

    /// <summary>
    /// The extension resolves the key when the style is applied and follows later changes to that
    /// resource.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// The selector function receives null as its starting selector. The setters are tuples, so
    /// each rule stays a single call.
    /// </summary>
    private static void Add(
        Styles styles,
        System.Func<Selector?, Selector> selector,
        params (AvaloniaProperty Property, object? Value)[] setters)
    {
        // The Style constructor runs the selector function to build the match condition.
        Style style = new(selector);
        foreach ((AvaloniaProperty property, object? value) in setters)
        {
            // Setters are added in argument order, one Setter per tuple.
            style.Setters.Add(new Setter(property, value));
        }

        // Appending at the end is what makes the later rules win over the earlier ones.
        styles.Add(style);
    }
}
