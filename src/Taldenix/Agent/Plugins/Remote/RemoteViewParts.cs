/*
 * Builds the small Avalonia pieces the remote plugin's panels are made of: labelled fields,
 * sections, detail lines, button rows, copyable list rows and a folder access selector, plus
 * display text for a destination and a plugin state. Each RemoteLayout helper returns a new
 * control for callers to compose. RemoteFolderStyles supplies styles keyed to the class names
 * FolderLevel sets, so those styles must be added for the read-only warning colour and the dashed
 * inherited outline to appear.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

static class RemoteLayout
{
    public static Control Field(string label, Control editor)
    {
        var caption = PanelParts.Name();
        caption.Text = label;
        // A ComboBox editor sits beside the caption in one row at a fixed width of 150. Any other
        // editor is stacked under the caption, whose margin is cleared because the stack supplies
        // its own.
        if (editor is ComboBox box) { box.Width = 150; box.Classes.Add("panel-selector"); return PanelParts.FlatRow(caption, box); }
        caption.Margin = default;
        return new StackPanel { Margin = new(10, 3), Spacing = 2, Children = { caption, editor } };
    }

    public static string DestinationLabel(RelayClientInfo destination)
    {
        var name = $"{destination.Name} · {destination.Version} · {destination.OperatingSystem}";
        var headless = destination.Headless ? " · headless" : string.Empty;
        // Refusal yields null when nothing is refused; otherwise its text is appended as a last
        // part, giving "Name · Version · OS · headless · refusal" for a headless destination.
        var refusal = RemoteContract.Refusal(destination.Contract, destination.ContractFrom);
        return name + headless + (refusal != null ? " · " + refusal : string.Empty);
    }

    public static string? PluginSecondLine(RemotePluginState state)
    {
        var lines = new string[]
            {
                state.Installed.Count > 0 ? "installed " + string.Join(", ", state.Installed) : string.Empty,
                string.IsNullOrEmpty(state.Reason) ? string.Empty : state.Reason!
            };
        // Empty parts are dropped before joining, so the result is null, not an empty string, when
        // nothing is installed and there is no reason; with both present it reads "installed a, b
        // · reason".
        return lines.Where(line => line.Length > 0).ToList() is { Count: > 0 } present ? string.Join(" · ", present) : null;
    }

    public static StackPanel BoxField(string label, Control box, params Control[] actions)
    {
        var caption = PanelParts.Name();
        caption.Text = label;
        caption.Margin = new(10, 3, 10, 0);
        return new StackPanel { Children = { caption, PanelParts.FlatRow(box, actions) } };
    }

    public static DockPanel Section(string text, int? count = null)
    {
        var panel = PanelParts.Section(out var name, out var trail);
        PanelParts.ShowSection(panel, name, trail, text, count);
        return panel;
    }

    public static TextBlock Detail(string text)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add("panel-detail");
        block.Classes.Add("wrap");
        return block;
    }

    public static StackPanel Lines(string name, params string[] details)
    {
        var caption = PanelParts.Name();
        caption.Text = name;
        caption.Margin = default;
        var stack = new StackPanel { Spacing = 1, Children = { caption } };
        foreach (var line in details)
            if (!string.IsNullOrEmpty(line)) stack.Children.Add(Detail(line));
        return stack;
    }

    public static T ListItem<T>(T row, Control text) where T : Control
    {
        // Each row gets a context menu that copies from the given text control, and its text
        // becomes selectable.
        row.ContextMenu = RowCopy.Menu(text);
        TextSelection.SetMode(row, TextSelectionMode.Interactive);
        return row;
    }

    public static Control FolderLevel(string path, TextBlock shown, bool read, Action<bool>? changed)
    {
        // The warning class is set here to match the initial level, then set again whenever the
        // user picks a new level.
        shown.Classes.Set("remote-read-folder", read);
        var level = Forms.Select(
            new[] { ("Read", "Read"), ("ReadWrite", "Read/Write") },
            read ? "Read" : "ReadWrite",
            value =>
            {
                var selected = value == "Read";
                shown.Classes.Set("remote-read-folder", selected);
                changed?.Invoke(selected);
            });
        AutomationProperties.SetName(level, "Access for " + path);
        level.Classes.Add("remote-folder-level");
        // With a change callback the selector stays editable. Without one it is disabled and
        // covered by a dashed rectangle that ignores clicks, marking the level as inherited.
        if (changed != null) return level;
        level.IsEnabled = false;
        var inherited = new Avalonia.Controls.Shapes.Rectangle { IsHitTestVisible = false };
        inherited.Classes.Add("remote-inherited-level");
        return new Grid { Children = { level, inherited } };
    }

    public static T Nested<T>(T part) where T : Control
    { part.Margin = new(0, 2); return part; }

    public static WrapPanel Buttons(params Control[] buttons)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        row.Classes.Add("panel-buttons");
        row.Children.AddRange(buttons);
        return row;
    }
}

static class RemoteFolderStyles
{
    /// <summary>
    /// The class names must match those set in FolderLevel. Brushes are dynamic resources, so they
    /// are looked up at runtime and follow the active theme.
    /// </summary>
    internal static Styles Create() => new()
    {
        new Style(selector => selector.OfType<TextBlock>().Class("remote-read-folder")) { Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("color-warning.brush")) } },
        new Style(selector => selector.OfType<ComboBox>().Class("remote-folder-level")) { Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2)), new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)) } },
        new Style(selector => selector.OfType<Avalonia.Controls.Shapes.Rectangle>().Class("remote-inherited-level")) { Setters = { new Setter(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("border.brush")), new Setter(Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty, 1.0), new Setter(Avalonia.Controls.Shapes.Shape.StrokeDashArrayProperty, new Avalonia.Collections.AvaloniaList<double> { 3, 2 }), new Setter(Avalonia.Controls.Shapes.Rectangle.RadiusXProperty, 12.0), new Setter(Avalonia.Controls.Shapes.Rectangle.RadiusYProperty, 12.0) } }
    };
}
