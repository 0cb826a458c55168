using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Errors;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Builders for the shared form controls that the apps build in code.
/// </summary>
/// <remarks>
/// Apps build their Settings, Diagnostics, sign-in and framed-view content in code (that content is
/// runtime data), so the shared styling and behaviour contract lives here instead of in each app:
/// a task-click button reports a thrown action through <see cref="UiRegion"/>, a field is the single
/// label shape, a string select is the same <see cref="ComboBox"/> everywhere.
/// Every control carries the canonical class vocabulary, so the apps' stylesheets apply unchanged.
/// </remarks>
public static class Forms
{
    /// <summary>A section heading.</summary>
    public static TextBlock Heading(string text, int level = 2)
    {
        var block = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Any level at or below 2 gets the h2 class and every higher level gets h3.
        block.Classes.Add(level <= 2 ? "h2" : "h3");

        return block;
    }

    /// <summary>Muted helper text under a field, bound line, or status row.</summary>
    public static TextBlock Text(string text, params string[] classes)
    {
        var block = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        block.Classes.AddRange(classes);

        return block;
    }

    /// <summary>
    /// A button that runs an async action on click and reports a thrown action through
    /// <see cref="UiRegion"/> rather than losing it.
    /// </summary>
    public static Button Button(
        string label,
        string variant,
        Func<Task> click,
        ButtonSize size = ButtonSize.Default,
        bool enabled = true,
        bool toolTip = false)
    {
        var button = new Button { Content = label, IsEnabled = enabled };
        button.Classes.Add(variant);
        // A compact button also names its action in a tool tip.
        if (toolTip) ToolTip.SetTip(button, label);

        var sizeClass = size switch
        {
            ButtonSize.Small => "sm",
            ButtonSize.ExtraSmall => "xs",
            ButtonSize.Large => "lg",
            _ => (string?)null,
        };
        if (sizeClass is not null)
        {
            button.Classes.Add(sizeClass);
        }

        button.Click += async (_, _) =>
        {
            try
            {
                // A cancelled action is swallowed without a report; any other exception is
                // reported through UiRegion against this button.
                await click();
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                UiRegion.Report(button, error);
            }
            catch (OperationCanceledException)
            {
            }
        };

        return button;
    }

    /// <summary>A button whose action is synchronous; a pressed one acts on the press, not the release.</summary>
    public static Button Button(string label, string variant, Action click, ButtonSize size = ButtonSize.Default, bool enabled = true, bool pressed = false)
    {
        var button = Button(label, variant, () => { click(); return Task.CompletedTask; }, size, enabled);
        if (pressed) button.ClickMode = ClickMode.Press;
        return button;
    }

    /// <summary>A labelled field: muted label above the control, in the canonical <c>field</c> shape.</summary>
    public static StackPanel Field(string label, Control field)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Classes.Add("field");
        var labelBlock = new TextBlock { Text = label };
        labelBlock.Classes.Add("label");
        stack.Children.Add(labelBlock);
        stack.Children.Add(field);

        return stack;
    }

    /// <summary>A role-based action row.</summary>
    public static WrapPanel Row(params Control[] children)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
        row.Classes.Add("control-row");
        row.Children.AddRange(children);

        return row;
    }

    /// <summary>A bordered scanning row of controls.</summary>
    public static Border ListRow(params Control[] children)
    {
        var border = new Border { Child = Row(children) };
        border.Classes.Add("list-row");

        return border;
    }

    /// <summary>Adds a style class and returns the control, so a view is built in one expression.</summary>
    public static T Class<T>(this T control, string name) where T : Avalonia.StyledElement
    {
        control.Classes.Add(name);

        return control;
    }

    /// <summary>A plain vertical stack with a fixed gap.</summary>
    public static StackPanel Stack(double spacing, params Control[] children)
    {
        var stack = new StackPanel { Spacing = spacing };
        stack.Children.AddRange(children);

        return stack;
    }

    /// <summary>
    /// The shared string select: a combo of value/label options tracked by index, reporting
    /// value changes through <paramref name="changed"/>.
    /// </summary>
    public static ComboBox Select(
        IReadOnlyList<(string Value, string Label)> options,
        string? selected,
        Action<string> changed,
        string? placeholder = null)
    {
        var box = new ComboBox { PlaceholderText = placeholder };
        foreach (var option in options)
        {
            box.Items.Add(new ComboBoxItem { Content = option.Label, Tag = option.Value });
        }

        // A selected value that matches no option gives index -1, which leaves the combo empty and
        // shows the placeholder.
        box.SelectedIndex = options.ToList().FindIndex(option => option.Value == selected);
        box.SelectionChanged += (_, _) =>
        {
            // The closure's copy of selected is updated here, so reselecting the current value
            // does not call changed again.
            if (box.SelectedItem is ComboBoxItem { Tag: string value } && value != selected)
            {
                selected = value;
                changed(value);
            }
        };

        return box;
    }
}
