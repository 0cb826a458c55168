using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>One provider connection and the models it can currently provide.</summary>
public sealed record ModelSection(
    string ConnectionId,
    string Title,
    string ProviderId,
    IReadOnlyList<ModelChoice> Models,
    string? Note);

/// <summary>One selectable model. Account and model remain independently meaningful.</summary>
public sealed record ModelOption(
    string Key,
    string Label,
    string? Note,
    ModelRoute Route,
    string? Availability,
    string? Details,
    string Header,
    bool Unavailable,
    string Section,
    ShownList<string> SectionModels,
    bool IsHeader)
{
    public Control View()
    {
        // Header entries render the section title and note instead of a model row, and carry no
        // availability badge.
        if (IsHeader)
        {
            StackPanel group = new() { Spacing = 2 };
            group.Classes.Add("model-section");
            TextBlock header = Forms.Text(Label, "model-section-header");
            ToolTip.SetTip(header, Header);
            group.Children.Add(header);
            if (Note is not null)
                group.Children.Add(Forms.Text(Note, "model-section-note"));
            return group;
        }

        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6
        };
        // Long labels are trimmed with an ellipsis, so the tooltip repeats the full label.
        TextBlock model = new() { Text = Label, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        ToolTip.SetTip(model, Label);
        row.Children.Add(model);
        // The badge column appears only when an availability text exists, and the unavailable
        // class switches its styling.
        if (Availability is { } availability)
        {
            TextBlock status = Forms.Text(availability, "model-availability");
            status.Classes.Set("unavailable", Unavailable);
            ToolTip.SetTip(status, Details);
            Grid.SetColumn(status, 1);
            row.Children.Add(status);
        }
        return row;
    }

    /// <summary>A section header matches its own label and identity, so naming
    /// a connection keeps its models listed rather than stranding the header.
    /// <see cref="string.Contains(string, StringComparison)"/> with an empty
    /// needle is true, which leaves an empty box showing everything.</summary>
    public bool Matches(string typed)
    {
        if (string.IsNullOrEmpty(typed)) return true;
        // A match on the section name keeps both the header and every model in that section
        // listed.
        if (Section.Contains(typed, StringComparison.OrdinalIgnoreCase)) return true;
        // A header also stays when any of its models matches, so a matching model is never shown
        // without its heading.
        return !IsHeader
            ? Label.Contains(typed, StringComparison.OrdinalIgnoreCase)
            : SectionModels.Any(model => model.Contains(typed, StringComparison.OrdinalIgnoreCase));
    }
}
