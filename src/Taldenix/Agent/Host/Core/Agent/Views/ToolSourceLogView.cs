/*
 * Shows a scrolling, filterable diagnostics log for one plugin source instance and keeps it in
 * step with the log store and the plugin publication state. Owners names the log and publication
 * notifiers to watch. ReadAsync fetches the lines after the last sequence shown. Render appends
 * them, trims rows the store has evicted and inserts gap notes where sequences are missing. The
 * expected field is the cursor the two share: ReadAsync reads from it and Render advances it. The
 * channel and level filters only toggle row visibility, so Filter and Render both use Passes and
 * ShowEmpty.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using System.Globalization;

namespace Taldenix.Agent.Host.Core.Agent.Views;

/// <summary>Integrated read-only diagnostics log for one source instance; a fresh lifecycle starts from the beginning.</summary>
internal sealed class ToolSourceLogView : Watching<ToolSourceLogView.Shown>
{
    private const string AllChannels = "";

    private readonly ToolSourceLogs logs;
    private readonly PluginPublicationState publication;
    private readonly IChangeNotifier lines;
    private readonly string pluginId, sourceId, sourceKey;
    private readonly TextBlock removed = Forms.Text("Removed", ["settings-note"]);
    private readonly ComboBox channelPicker;
    private readonly SortedSet<string> channels = new(StringComparer.Ordinal);
    private readonly TextBlock empty = Forms.Text("No log lines.", ["settings-empty"]);
    private readonly TextBlock headGap = Forms.Text(string.Empty, ["tool-source-log-gap"]);
    private readonly StackPanel rowsPanel = Forms.Stack(0);
    /// <summary>
    /// Kept in sequence order and matched to rowsPanel.Children shifted by one, because headGap
    /// stays at index 0; gap rows carry a null Line.
    /// </summary>
    private readonly List<(long Sequence, ToolSourceLogLine? Line, Control View)> rows = [];
    /// <summary>
    /// Next sequence the view expects; it starts at 1 and ReadAsync asks for lines after expected -
    /// 1.
    /// </summary>
    private long expected = 1;
    private ToolSourceLogLevel minimum;
    private string? channel;

    public ToolSourceLogView(ToolSourceLogs logs, PluginPublicationState publication,
        string pluginId, string sourceId, string sourceKey, string title, Action close)
    {
        this.logs = logs;
        this.publication = publication;
        this.pluginId = pluginId;
        this.sourceId = sourceId;
        this.sourceKey = sourceKey;
        lines = logs.LinesOf(pluginId, sourceId, sourceKey);
        var head = Forms.Row(Forms.Button("Back", "secondary", close,
            ButtonSize.Compact), Forms.Heading(title, 3), Forms.Text("· Diagnostics log", ["settings-note"]), removed);
        head.Classes.Add("tool-source-log-head");
        channelPicker = Forms.Select([(AllChannels, "All channels")], AllChannels, value =>
        {
            // The sentinel value becomes null, which Passes reads as no channel filter.
            channel = value == AllChannels ? null : value;
            Filter();
        });
        // Channel and minimum level narrow this immutable snapshot; both remain retention-bounded.
        var levels = Enum.GetValues<ToolSourceLogLevel>()
            .Select(level => (level.ToString(), $"{level} and above")).ToList();
        var level = Forms.Select(levels, minimum.ToString(), value =>
        {
            // A value that fails to parse keeps the previous minimum but still re-filters.
            if(Enum.TryParse(value, out ToolSourceLogLevel parsed)) minimum = parsed;
            Filter();
        });
        var controls = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 12,
            Margin = new(0, 10) };
        controls.Children.Add(Forms.Field("Channel", channelPicker));
        var levelField = Forms.Field("Level", level);
        Grid.SetColumn(levelField, 1);
        controls.Children.Add(levelField);
        rowsPanel.Children.Add(headGap);
        var scroll = new ScrollViewer { Content = rowsPanel, MaxHeight = 480 };
        scroll.Classes.Add("tool-source-log");
        var view = Forms.Stack(0, head, controls, empty, scroll);
        view.Classes.Add("tool-source-log-view");
        Content = view;
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(lines.SubscribeChangesAsync), new(publication.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        ToolSourceLogPage page = logs.Read(pluginId, sourceId, sourceKey, expected - 1);
        // A NextSequence below the cursor means the store began a fresh lifecycle, so the whole
        // log is read again from 0.
        bool start = page.NextSequence < expected;
        if(start) page = logs.Read(pluginId, sourceId, sourceKey, 0);
        // The Removed note appears when no published source lists this plugin, source and instance
        // key.
        var publishedSource = ToolSourceCatalog.From(await publication.GetSnapshotAsync(cancellationToken))
            .Any(source => source.PluginId == pluginId && source.SourceId == sourceId
                && source.Instances.Any(instance => instance.SourceKey == sourceKey));
        return new(new(page.Lines), page.NextSequence, page.EvictedBefore, publishedSource, start);
    }

    protected override void Render(Shown previous, Shown current)
    {
        if(current.Restarted && rows.Count > 0)
        {
            // Removal starts at index 1 so headGap stays in place.
            rowsPanel.Children.RemoveRange(1, rows.Count);
            rows.Clear();
        }
        if(current.Restarted) expected = 1;
        removed.IsVisible = !current.Published;
        // Rows are in sequence order, so evicted rows form a prefix; gap rows are keyed by the
        // last sequence they cover and leave with it.
        int trimmed = 0;
        while(trimmed < rows.Count && rows[trimmed].Sequence < current.EvictedBefore) trimmed++;
        if(trimmed > 0)
        {
            rowsPanel.Children.RemoveRange(1, trimmed);
            rows.RemoveRange(0, trimmed);
        }
        foreach(var line in current.Added)
        {
            // With expected 3 and a line at 6, a gap row keyed at 5 reports 3 lost lines.
            if(line.Sequence > expected)
                AddGap(line.Sequence - 1, line.Sequence - expected, false, current.EvictedBefore);
            // Lines the source itself dropped get a note keyed at this line's own sequence, so it
            // is trimmed together with the line.
            if(line.Entry.DroppedBefore > 0)
                AddGap(line.Sequence, line.Entry.DroppedBefore, true, current.EvictedBefore);
            var view = Line(line);
            view.IsVisible = Passes(line);
            Add(line.Sequence, line, view);
            expected = line.Sequence + 1;
            if(!channels.Add(line.Entry.Channel)) continue;
            // Index 0 holds All channels; with known channels a and c, a new b follows one earlier
            // name and goes in at index 2.
            int index = 1 + channels.TakeWhile(known => known != line.Entry.Channel).Count();
            channelPicker.Items.Insert(index, new ComboBoxItem { Content = line.Entry.Channel, Tag = line.Entry.Channel });
        }
        // Sequences used up after the last returned line still get a trailing gap, and the cursor
        // moves past them.
        if(current.NextSequence > expected)
        {
            AddGap(current.NextSequence - 1, current.NextSequence - expected, false, current.EvictedBefore);
            expected = current.NextSequence;
        }
        // Lines before EvictedBefore are summed in the fixed head note, so EvictedBefore 5 reads
        // as 4 lines dropped.
        headGap.Text = current.EvictedBefore > 1 ? GapText(current.EvictedBefore - 1, false) : string.Empty;
        headGap.IsVisible = current.EvictedBefore > 1;
        ShowEmpty();
    }

    private void AddGap(long through, long dropped, bool bySource, long evictedBefore)
    {
        // A gap ending before the first retained sequence would be trimmed at once, so it is
        // skipped.
        if(through < evictedBefore) return;
        Add(through, null, Forms.Text(GapText(dropped, bySource), ["tool-source-log-gap"]));
    }

    private void Add(long through, ToolSourceLogLine? line, Control view)
    {
        rows.Add((through, line, view));
        rowsPanel.Children.Add(view);
    }

    /// <summary>Changes visibility without copying the retained log.</summary>
    private void Filter()
    {
        foreach(var row in rows)
            if(row.Line is not null) row.View.IsVisible = Passes(row.Line);
        ShowEmpty();
    }

    private bool Passes(ToolSourceLogLine line)
        => (channel is null || line.Entry.Channel == channel) && line.Entry.Level >= minimum;

    private void ShowEmpty()
        => empty.IsVisible = !headGap.IsVisible && !rows.Exists(row => row.View.IsVisible);

    /// <summary>
    /// Builds a five-column row: time, level, channel and text, plus an optional Truncated marker
    /// in the last column; the level class lets styles mark the level.
    /// </summary>
    private static Grid Line(ToolSourceLogLine line)
    {
        var row = new Grid
        {
            ColumnDefinitions = new("Auto,Auto,Auto,*,Auto"),
            ColumnSpacing = 10
        };
        row.Classes.Add("tool-source-log-line");
        row.Classes.Add("level-" + line.Entry.Level.ToString().ToLowerInvariant());
        Control[] cells =
        [
            Forms.Text(line.Entry.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff",
                CultureInfo.CurrentCulture), ["tool-source-log-time"]),
            Forms.Text(line.Entry.Level.ToString(), ["tool-source-log-level"]),
            Forms.Text(line.Entry.Channel, ["tool-source-log-channel"]),
            Forms.Text(line.Entry.Text, ["tool-source-log-text"])
        ];
        for(int index = 0; index < cells.Length; index++)
        {
            Grid.SetColumn(cells[index], index);
            row.Children.Add(cells[index]);
        }
        if(line.Entry.Truncated)
        {
            var truncated = Forms.Text("Truncated", ["tool-source-log-truncated"]);
            Grid.SetColumn(truncated, 4);
            row.Children.Add(truncated);
        }
        return row;
    }

    /// <summary>
    /// The wording uses the singular only when exactly one line was lost.
    /// </summary>
    internal static string GapText(long dropped, bool bySource) => bySource
        ? $"The source dropped {dropped} {(dropped == 1 ? "line" : "lines")} here."
        : $"{dropped} {(dropped == 1 ? "line was" : "lines were")} dropped from this log here.";

    /// <summary>
    /// Added holds only the lines after the cursor, or the whole log when Restarted is set.
    /// </summary>
    internal sealed record Shown(
        ShownList<ToolSourceLogLine> Added, long NextSequence, long EvictedBefore,
        bool Published, bool Restarted);
}
