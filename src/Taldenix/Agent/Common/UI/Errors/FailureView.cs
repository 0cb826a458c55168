/*
 * Builds an error card with an optional title row, a message sentence, a row of caller-supplied
 * actions plus a details toggle, an optional status control, and a details panel that starts
 * hidden. Details lays out key/value pairs as a two-column grid and adds the stack trace after it.
 * The toggle flips that panel's visibility and its own label. The kind argument picks the card's
 * style class.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Errors;

/// Technical facts behind an error, behind a disclosure.
public sealed class FailureView : UserControl
{
    public FailureView(string title, string message, IReadOnlyList<(string Key, string Value)> details,
        string? stackTrace, IReadOnlyList<Control> actions,
        Control? detailsAction = null, string? subtitle = null,
        Control? status = null, string kind = "surface-failure-card")
    {
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(actions);
        var root = new StackPanel { Spacing = 8 };
        // An empty title leaves out the whole header, so the subtitle is dropped with it.
        if (title.Length > 0)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            header.Children.Add(Forms.Text(title, "surface-failure-title"));
            if (subtitle is not null) header.Children.Add(Forms.Text(subtitle, "surface-failure-version"));
            root.Children.Add(header);
        }
        root.Children.Add(Forms.Text(message, "surface-failure-sentence"));

        var table = Details(details, stackTrace);
        table.IsVisible = false;
        // The extra action goes inside the hidden panel, so it appears only once details are
        // shown.
        if (detailsAction is not null) table.Children.Add(detailsAction);
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        footer.Classes.Add("surface-failure-actions");
        // Each action control becomes a child of the footer, so it must not already have a parent.
        foreach (var action in actions) footer.Children.Add(action);
        var toggle = new Button { Content = "Show details" };
        toggle.Classes.Add("ghost");
        toggle.Click += (_, _) =>
        {
            table.IsVisible = !table.IsVisible;
            toggle.Content = table.IsVisible ? "Hide details" : "Show details";
        };
        footer.Children.Add(toggle);
        root.Children.Add(footer);
        if (status is not null) root.Children.Add(status);
        // The panel is added after the status, so it opens below it.
        root.Children.Add(table);
        var card = new Border { Child = root };
        card.Classes.Add(kind);
        Content = card;
    }

    private static StackPanel Details(IReadOnlyList<(string Key, string Value)> rows, string? stack)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Classes.Add("surface-failure-details");
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        // Each pair gets its own Auto row. For example, three pairs fill rows 0, 1 and 2, with
        // keys in the default column 0 and values in column 1.
        for (var i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var key = Forms.Text(rows[i].Key, "surface-failure-label");
            Grid.SetRow(key, i);
            var v = new TextBlock { Text = rows[i].Value, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            Grid.SetRow(v, i); Grid.SetColumn(v, 1);
            grid.Children.Add(key); grid.Children.Add(v);
        }
        panel.Children.Add(grid);
        // A null or empty stack trace adds no text block.
        if (stack is { Length: > 0 })
        {
            var text = new TextBlock { Text = stack, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            text.Classes.Add("surface-failure-stack");
            panel.Children.Add(text);
        }
        return panel;
    }
}
