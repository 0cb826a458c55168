using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace Taldenix.Agent.Common.UI.Icons;

/// <summary>A row of toggle buttons, one per catalog mark; clicking the chosen one clears it.</summary>
public sealed class IconPicker : WrapPanel
{
    private readonly Dictionary<string, ToggleButton> buttons = [];
    private string? value;

    public IconPicker(IReadOnlyDictionary<string, IconSource> catalog, string? initial, Action<string?> chosen)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(chosen);
        Orientation = Orientation.Horizontal;
        foreach (var (name, icon) in catalog)
        {
            var button = new ToggleButton { Content = new Icon { Source = icon, Width = 16, Height = 16 }, Margin = new(0, 0, 4, 4) };
            AutomationProperties.SetName(button, name);
            ToolTip.SetTip(button, name);
            button.Click += (_, _) =>
            {
                Value = value == name ? null : name;
                chosen(value);
            };
            buttons[name] = button;
            Children.Add(button);
        }
        Value = initial;
    }

    public string? Value
    {
        get => value;
        set
        {
            this.value = value;
            foreach (var (name, button) in buttons)
                button.IsChecked = name == value;
        }
    }
}

/// <summary>
/// A colour entry: a text box taking any colour Avalonia parses, plus a swatch per preset. Every
/// change is handed on, valid or not; the caller decides what to do with text it cannot parse.
/// </summary>
public sealed class ColorPicker : StackPanel
{
    private readonly TextBox text = new() { Width = 96, PlaceholderText = "#RRGGBB" };
    private bool syncing;

    public ColorPicker(string? initial, IReadOnlyList<string> presets, Action<string?> chosen)
    {
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(chosen);
        Orientation = Orientation.Horizontal;
        Spacing = 4;
        Children.Add(text);
        foreach (var preset in presets)
        {
            var swatch = new Button
            {
                Width = 18,
                Height = 18,
                Padding = new(0),
                Background = Color.TryParse(preset, out var color) ? new SolidColorBrush(color) : null,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(swatch, preset);
            swatch.Click += (_, _) => text.Text = preset;
            Children.Add(swatch);
        }
        text.TextChanged += (_, _) =>
        {
            if (!syncing)
                chosen(string.IsNullOrWhiteSpace(text.Text) ? null : text.Text.Trim());
        };
        Value = initial;
    }

    public string? Value
    {
        get => string.IsNullOrWhiteSpace(text.Text) ? null : text.Text.Trim();
        set
        {
            syncing = true;
            text.Text = value ?? string.Empty;
            syncing = false;
        }
    }
}
