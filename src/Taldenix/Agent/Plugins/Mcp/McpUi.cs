/*
 * Builds the small Avalonia controls used by the MCP plugin screens and the style sheet that
 * colours them. Each factory creates one control, sets fixed layout values and tags it with style
 * classes. The mcp-* classes are matched by selectors in Styles(), so that sheet must be in a
 * styles collection on the control or an ancestor for those looks to apply. Labels and sections
 * also set accessible names. Colours come from fixed hex values or from theme resources looked up
 * by key at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Automation;

namespace Taldenix.Agent.Plugins.Mcp;

internal static class McpUi
{
    /// <summary>
    /// The kind string becomes a style class. Null adds no class, leaving default text styling plus
    /// wrapping.
    /// </summary>
    public static TextBlock Text(string text, string? kind = null)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (kind is not null) t.Classes.Add(kind);
        return t;
    }
    public static TextBlock Heading(string text, int level = 3)
    {
        // Level 3 gets a top margin of 10 and any other level gets 2. The class is "h" plus the
        // number, so level 2 gives "h2".
        var t = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, level == 3 ? 10 : 2, 0, 0) };
        t.Classes.Add("h" + level);
        return t;
    }
    /// <summary>
    /// The variant and size strings are both added as classes. The handler discards sender and
    /// event args and just invokes click.
    /// </summary>
    public static Button Button(string text, string variant, Action click, string size = "sm", bool enabled = true)
    {
        var b = new Button { Content = text, IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center };
        b.Classes.Add(variant); b.Classes.Add(size);
        b.Click += (_, _) => click();
        return b;
    }
    // Every input is preceded by its own label.
    public static StackPanel Field(string label, Control input)
    {
        var c = new StackPanel { Spacing = 3, MaxWidth = 576, HorizontalAlignment = HorizontalAlignment.Stretch };
        c.Children.Add(Text(label, "muted"));
        c.Children.Add(input);
        // The label TextBlock is not linked to the input, so screen readers get the label text
        // through the input's accessible name instead.
        AutomationProperties.SetName(input, label);
        return c;
    }
    public static TextBox Input(string text, Action<string> changed, bool multiline = false)
    {
        // Single-line boxes use NaN so layout picks the height. Multiline boxes are fixed at 72
        // and accept Enter as a newline.
        var box = new TextBox { Text = text, AcceptsReturn = multiline, Height = multiline ? 72 : double.NaN };
        if (multiline) box.Classes.Add("code");
        // The handler is attached after Text is set, so the initial text does not trigger changed.
        // A null Text is passed on as an empty string.
        box.TextChanged += (_, _) => changed(box.Text ?? string.Empty);
        return box;
    }
    public static Border Notice(string text, bool failed)
    {
        var b = new Border { Child = Text(text), Padding = new Thickness(10, 5) };
        // A failed notice gets mcp-alert, which Styles() gives a fixed red left edge. Otherwise
        // mcp-notice uses the theme's line.brush.
        b.Classes.Add(failed ? "mcp-alert" : "mcp-notice");
        return b;
    }
    public static WrapPanel Row(params Control[] children)
    {
        var p = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }
    public static Border Section(string name, params Control[] children)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach (var c in children) stack.Children.Add(c);
        // Padding spaces the content away from the one-pixel top rule that the mcp-section style
        // draws.
        var shell = new Border { Child = stack, Padding = new Thickness(0, 10, 0, 10) };
        shell.Classes.Add("mcp-section");
        // The name is only the accessible name and is never shown on screen.
        AutomationProperties.SetName(shell, name);
        return shell;
    }
    public static Border Dot(string tone)
    {
        // A radius of 5 on a 9 by 9 box renders a circle. Its colour comes from the tone class:
        // for example, mcp-tone-active fills it green, while mcp-tone-off draws only an outline.
        var b = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center };
        b.Classes.Add("mcp-dot"); b.Classes.Add(tone);
        return b;
    }
    public static Border Code(string text, string kind)
    {
        // The kind class selects an edge colour: mcp-error gives a red 2-pixel left edge, and
        // mcp-warning gives an amber one.
        var b = new Border { Child = Text(text, "code"), Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(4) };
        b.Classes.Add("mcp-code"); b.Classes.Add(kind);
        return b;
    }
    public static Border Chip(string text, bool destructive = false)
    {
        var label = new TextBlock { Text = text };
        // Font family and size are bound to theme resources rather than set once. They resolve
        // from the label's place in the visual tree and follow later resource changes.
        label.Bind(TextBlock.FontFamilyProperty, label.GetResourceObservable("font-secondary"));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("font-size-secondary"));
        var b = new Border { Child = label, Padding = new Thickness(6, 1), CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
        b.Classes.Add(destructive ? "mcp-chip-destructive" : "mcp-chip");
        return b;
    }

    /// <summary>
    /// Each call returns a new Styles instance. DynamicResourceExtension values resolve against
    /// theme resources of the styled control, while the three parsed brushes are fixed.
    /// </summary>
    public static Avalonia.Styling.Styles Styles()
    {
        var danger = Brush.Parse("#d26464");
        var caution = Brush.Parse("#d6a54f");
        var healthy = Brush.Parse("#4ba266");
        // Draws a 2-pixel border on the left side only.
        Style Edge(string kind, object brush) => new(x => x.OfType<Border>().Class(kind))
            {
                Setters = { new Setter(Border.BorderBrushProperty, brush), new Setter(Border.BorderThicknessProperty, new Thickness(2, 0, 0, 0)) }
            };
        // The selector needs both mcp-dot and the tone class, so a tone class on any other Border
        // gets no fill.
        Style Fill(string tone, object brush) => new(x => x.OfType<Border>().Class("mcp-dot").Class(tone))
            { Setters = { new Setter(Border.BackgroundProperty, brush) } };
        // The mcp-confirm, mcp-list, mcp-selected and mcp-editor styles are not applied by any
        // factory in this class. Callers must add those classes themselves.
        return new Styles
        {
            Edge("mcp-notice", new DynamicResourceExtension("line.brush")),
            Edge("mcp-alert", danger),
            Edge("mcp-error", danger),
            Edge("mcp-warning", caution),
            new Style(x => x.OfType<Border>().Class("mcp-section")) { Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("line.brush")), new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)) } },
            new Style(x => x.OfType<Border>().Class("mcp-code")) { Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("raised.brush")) } },
            new Style(x => x.OfType<Border>().Class("mcp-chip")) { Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("raised.brush")) } },
            new Style(x => x.OfType<Border>().Class("mcp-chip-destructive")) { Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("danger.brush.20")) } },
            new Style(x => x.OfType<Border>().Class("mcp-confirm")) { Setters = { new Setter(Border.BorderBrushProperty, danger), new Setter(Border.BorderThicknessProperty, new Thickness(1)), new Setter(Border.CornerRadiusProperty, new CornerRadius(5)), new Setter(Border.PaddingProperty, new Thickness(10, 8)) } },
            new Style(x => x.OfType<Border>().Class("mcp-list")) { Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("line.brush")), new Setter(Border.BorderThicknessProperty, new Thickness(1)), new Setter(Border.CornerRadiusProperty, new CornerRadius(6)) } },
            new Style(x => x.OfType<Border>().Class("mcp-selected")) { Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("raised.brush")) } },
            Fill("mcp-tone-active", healthy),
            Fill("mcp-tone-error", danger),
            Fill("mcp-tone-attention", caution),
            Fill("mcp-tone-neutral", new DynamicResourceExtension("muted.brush")),
            new Style(x => x.OfType<Border>().Class("mcp-dot").Class("mcp-tone-off")) { Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("muted.brush")), new Setter(Border.BorderThicknessProperty, new Thickness(1)) } },
            new Style(x => x.OfType<TextBlock>().Class("mcp-level-warning")) { Setters = { new Setter(TextBlock.ForegroundProperty, caution) } },
            new Style(x => x.OfType<TextBlock>().Class("mcp-level-error")) { Setters = { new Setter(TextBlock.ForegroundProperty, danger) } },
            new Style(x => x.OfType<Border>().Class("mcp-editor")) { Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("panel.brush")), new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("line.brush")), new Setter(Border.BorderThicknessProperty, new Thickness(1)), new Setter(Border.CornerRadiusProperty, new CornerRadius(8)), new Setter(Border.PaddingProperty, new Thickness(16)) } },
        };
    }
}
