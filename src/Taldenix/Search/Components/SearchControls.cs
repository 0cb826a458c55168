/*
 * Factory helpers that build Avalonia controls tagged with style classes for the search UI, plus a
 * parser that turns multi-line text into distinct trimmed entries.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Taldenix.Search.Components;

internal static class SearchControls
{
    public static TextBlock Text(string text, string kind) => new() { Text = text, Classes = { kind } };

    public static Button Button(string text, string kind, Func<Task> click)
    {
        var button = new Button { Content = text, Classes = { kind } };
        // The task returned by the click handler is discarded, so its errors are not observed
        // here.
        button.Click += (_, _) => click();
        return button;
    }

    public static StackPanel Field(string label, Control input)
    {
        // The label also becomes the input's accessible name.
        AutomationProperties.SetName(input, label);
        return new StackPanel
        {
            Children = { new TextBlock { Text = label }, input },
            Classes = { "search-field" }
        };
    }

    public static DockPanel Toolbar(string heading, Control action)
    {
        var panel = new DockPanel { Classes = { "search-toolbar" } };
        // The action is docked right before the heading is added, so the heading fills the
        // remaining width.
        DockPanel.SetDock(action, Dock.Right);
        action.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        panel.Children.Add(action);
        panel.Children.Add(Text(heading, "search-heading"));
        return panel;
    }

    public static StackPanel Actions(params Control[] buttons)
    {
        var actions = new StackPanel { Classes = { "search-actions" } };
        foreach (var button in buttons) actions.Children.Add(button);
        return actions;
    }

    /// <summary>
    /// Null gives an empty array; for example "a\n b \r\n\na" gives ["a", "b"], since trimming also
    /// removes '\r'.
    /// </summary>
    public static string[] Lines(string? text) => (text ?? string.Empty)
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
}
