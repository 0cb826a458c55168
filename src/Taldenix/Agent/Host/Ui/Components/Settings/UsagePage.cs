/*
 * Shows a table of model-call totals per feature, connection and model for the current process.
 * The Watching base re-reads whenever either subscribed source reports a change. ReadAsync builds
 * a sorted row list and resolves feature ids to plugin display names from the publication
 * snapshot. Render switches between the empty message and the header, then hands the rows to
 * KeyedViews. CreateRow and ShowRow share their cell formatting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>Current-process aggregation of plugin and extension model calls.</summary>
public sealed class UsagePage : Watching<UsagePage.Shown>
{
    private readonly ShellContext shell;
    /// <summary>
    /// Row grids keyed by InferenceUsageKey, reconciled into the table's children on each render.
    /// </summary>
    private readonly KeyedViews<InferenceUsageKey, Usage, Grid> rows;
    private readonly TextBlock empty = Text(
        "No plugin or extension has called a model.",
        "settings-empty");
    private readonly Grid head = Row(
        "usage-head",
        "Feature",
        "Connection",
        "Model",
        "Calls",
        "Unknown",
        "Input",
        "Output",
        "Total");
    private readonly StackPanel table = Stack(0);

    public UsagePage(ShellContext shell)
    {
        this.shell = shell;
        rows = new KeyedViews<InferenceUsageKey, Usage, Grid>(
            row => row.Key,
            CreateRow,
            ShowRow);
        // Child order places the header directly above the table of rows, with the empty message
        // in between that is hidden whenever rows exist.
        var stack = Stack(
            0,
            Text("Since Taldenix started", "settings-note"),
            empty,
            head,
            table);
        stack.Classes.Add("inference-usage");
        Content = stack;
    }

    /// <summary>
    /// Publication changes can alter feature display names and usage changes alter totals, so both
    /// must trigger a re-read.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(shell.Publication.SubscribeChangesAsync), new(shell.Get<InferenceUsage>().SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(
        CancellationToken cancellationToken)
    {
        var publication = await shell.Publication.GetSnapshotAsync(cancellationToken);
        var generations = publication.Generations;
        // Sorts by total tokens, highest first, then by feature id and model id ordinally, so ties
        // order the same in any culture. For example, two rows with 500 tokens for features "b"
        // and "a" list "a" first. LINQ ordering is stable, so rows differing only by connection
        // keep their snapshot order.
        return new Shown(new ShownList<Usage>(shell.Get<InferenceUsage>().Snapshot()
            .OrderByDescending(row => row.Value.TotalTokens)
            .ThenBy(row => row.Key.FeatureId, StringComparer.Ordinal)
            .ThenBy(row => row.Key.ModelId, StringComparer.Ordinal)
            .Select(row => new Usage(
                row.Key,
                FeatureDisplayName(row.Key.FeatureId),
                row.Value))));

        string FeatureDisplayName(string featureId)
        {
            // A feature id with no matching generation is shown as the raw id.
            return !generations.TryGetValue(featureId, out var generation)
                ? featureId
                : generation.Settings.Definition.PluginDisplayName;
        }
    }

    protected override void Render(Shown previous, Shown current)
    {
        // Exactly one of the empty message and the header is visible at a time.
        empty.IsVisible = current.Rows.Count == 0;
        head.IsVisible = current.Rows.Count > 0;
        rows.Apply(table.Children, current.Rows);
    }

    /// <summary>
    /// Formats with group separators and no decimals in the current culture, e.g. 1234567 becomes
    /// "1,234,567" under en-US.
    /// </summary>
    private static string Count(long value) => value.ToString("N0",
        System.Globalization.CultureInfo.CurrentCulture);

    private static Grid CreateRow(Usage usage)
    {
        // The count cells start blank and are filled by ShowRow below, so new and refreshed rows
        // use the same formatting.
        var row = Row(
            "usage-row",
            usage.Feature,
            usage.Key.ConnectionId,
            usage.Key.ModelId,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);
        ((Control)row.Children[1]).Classes.Add("settings-note");
        ((Control)row.Children[2]).Classes.Add("usage-model");
        ShowRow(row, usage);
        return row;
    }

    private static void ShowRow(Grid row, Usage usage)
    {
        var totals = usage.Totals;
        // The order must match the eight header columns. Each child is cast to TextBlock, which
        // holds because Row creates only TextBlock cells.
        string[] cells =
        [
            usage.Feature,
            usage.Key.ConnectionId,
            usage.Key.ModelId,
            Count(totals.Calls),
            Count(totals.UnknownCalls),
            Count(totals.InputTokens),
            Count(totals.OutputTokens),
            Count(totals.TotalTokens),
        ];
        for (var index = 0; index < cells.Length; ++index)
            ((TextBlock)row.Children[index]).Text = cells[index];
        // Gives assistive technology a readable name made of feature and model instead of the
        // whole row's text.
        AutomationProperties.SetName(row, usage.Feature + ", " + usage.Key.ModelId);
    }

    private static Grid Row(string kind, params string[] cells)
    {
        // Eight star-sized columns, with the feature column widest and the five count columns
        // narrowest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.2*,*,*,0.7*,0.7*,0.7*,0.7*,0.7*"),
            ColumnSpacing = 10,
        };
        grid.Classes.Add("usage-row");
        grid.Classes.Add(kind);
        for (var index = 0; index < cells.Length; ++index)
        {
            var cell = new TextBlock { Text = cells[index], TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(cell, index);
            grid.Children.Add(cell);
        }
        return grid;
    }

    public sealed record Shown(ShownList<Usage> Rows);

    public sealed record Usage(
        InferenceUsageKey Key,
        string Feature,
        InferenceUsageTotals Totals);
}
