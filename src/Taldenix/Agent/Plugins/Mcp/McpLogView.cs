/*
 * Shows one server's log and keeps it in step with the host's bounded log. Each Read pulls a page
 * from host.ReadLog, removes rows whose lines are no longer in it, and appends only lines newer
 * than the last row held. The channel and level boxes never trigger a read. They only switch row
 * visibility through Passes, both on each read and on each selection change. LogAppended events
 * for this log key go to Read through the refresh helper. Dispose stops further reads and
 * unsubscribes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;

using Panel = Avalonia.Controls.Panel;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// A single server's log. Local filters narrow what is drawn without
/// touching the store; <see cref="IMcpServersHost.LogAppended"/> requests
/// one bounded read per burst.
/// </summary>
internal sealed class McpLogView : UserControl, IDisposable
{
    private readonly IMcpServersHost host;
    private readonly string logKey;
    private readonly Guid? projectId;
    private readonly ComboBox channel = new() { MinWidth = 160 };
    private readonly ComboBox minimum = new() { MinWidth = 180 };
    private readonly StackPanel lines = new() { Spacing = 1 };
    private readonly TextBlock gap = McpUi.Text(string.Empty, "muted");
    private readonly TextBlock empty = McpUi.Text("No lines.", "muted");
    /// <summary>
    /// Each row is paired with its line, in the same order as lines.Children. Read cuts the same
    /// count from the front of both, so the two must never diverge.
    /// </summary>
    private readonly List<(McpServerLogLine Line, DockPanel Row)> rows = [];
    private readonly UiRefresh refresh;
    /// <summary>
    /// Dispose sets this, and OnAppended and Read check it, so a refresh already requested does
    /// nothing once the view is gone.
    /// </summary>
    private bool disposed;

    public McpLogView(
        McpServersBinding binding,
        string logKey,
        Guid? projectId,
        string title,
        Action back)
    {
        host = binding.Host;
        this.logKey = logKey;
        this.projectId = projectId;
        refresh = new UiRefresh(Read, DispatcherPriority.Background);
        // An empty tag means no channel filter, and Passes treats it that way.
        foreach (var (label, id) in new (string Label, string Id)[]
        {
            ("All channels", string.Empty),
            ("server", "server"),
            ("stderr", "stderr"),
            ("client", "client"),
        })
            channel.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        // The tags are enum values compared by order: Passes keeps a line whose level is greater
        // than or equal to the chosen one.
        foreach (var (label, level) in new (string Label, ToolSourceLogLevel Level)[]
        {
            ("Debug and above", ToolSourceLogLevel.Debug),
            ("Info and above", ToolSourceLogLevel.Info),
            ("Warning and above", ToolSourceLogLevel.Warning),
            ("Error only", ToolSourceLogLevel.Error),
        })
            minimum.Items.Add(new ComboBoxItem { Content = label, Tag = level });
        channel.SelectedIndex = 0;
        minimum.SelectedIndex = 0;
        channel.SelectionChanged += (_, _) => Filter();
        minimum.SelectionChanged += (_, _) => Filter();

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(McpUi.Row(McpUi.Button("Back", "ghost", back, "sm",
            true)));
        stack.Children.Add(McpUi.Heading(title, 3));
        stack.Children.Add(McpUi.Row(
            McpUi.Field("Channel", channel),
            McpUi.Field("Level", minimum)));
        stack.Children.Add(gap);
        var body = new StackPanel();
        body.Children.Add(empty);
        body.Children.Add(lines);
        var box = new Border
        {
            Padding = new Thickness(6),
            Child = new ScrollViewer { Content = body, MaxHeight = 448 },
        };
        box.Classes.Add("mcp-list");
        AutomationProperties.SetName(lines, "Log lines");
        stack.Children.Add(box);
        Content = stack;
        host.LogAppended += OnAppended;
        Read();
    }

    private void OnAppended(string key)
    {
        if (!disposed && key == logKey) refresh.Request();
    }

    private void Read()
    {
        if (disposed) return;
        var page = host.ReadLog(logKey, projectId);

        // The ring dropped the oldest lines: drop their controls first.
        long floor = page.Lines.Count > 0
            ? page.Lines[0].Sequence
            : long.MaxValue;
        int cut = 0;
        while (cut < rows.Count && rows[cut].Line.Sequence < floor) cut++;
        if (cut > 0)
        {
            lines.Children.RemoveRange(0, cut);
            rows.RemoveRange(0, cut);
        }

        // Only lines after the last held sequence are new, and with no rows, 0 admits every line.
        // For example, if rows hold 5 to 10 and the page holds 8 to 12, floor 8 cuts rows 5, 6 and
        // 7, and only 11 and 12 are appended.
        long newest = rows.Count > 0 ? rows[^1].Line.Sequence : 0;
        foreach (var line in page.Lines)
        {
            if (line.Sequence <= newest) continue;
            var row = Row(line);
            row.IsVisible = Passes(line);
            rows.Add((line, row));
            lines.Children.Add(row);
        }

        // The dropped count is a long, so it is clamped to int.MaxValue before it is formatted.
        gap.Text = page.Dropped > 0
            ? $"{McpServersText.Count(
                (int)Math.Min(page.Dropped, int.MaxValue),
                "earlier line")} dropped. The log keeps the newest {
                2000}."
            : string.Empty;
        gap.IsVisible = page.Dropped > 0;
        empty.IsVisible = !rows.Exists(held => held.Row.IsVisible);
    }

    private void Filter()
    {
        // Only visibility changes here: no row is rebuilt and the log is not read again.
        foreach (var (line, row) in rows) row.IsVisible = Passes(line);
        empty.IsVisible = !rows.Exists(held => held.Row.IsVisible);
    }

    private bool Passes(McpServerLogLine line)
    {
        // With no selection, the filter falls back to all channels and to Debug, the lowest level
        // offered.
        string wanted = channel.SelectedItem is ComboBoxItem picked
            ? picked.Tag as string ?? string.Empty
            : string.Empty;
        var level = minimum.SelectedItem is ComboBoxItem choice
            && choice.Tag is ToolSourceLogLevel floor
                ? floor
                : ToolSourceLogLevel.Debug;
        return line.Level >= level
            && (wanted.Length == 0 || line.Channel == wanted);
    }

    private static DockPanel Row(McpServerLogLine line)
    {
        var panel = new DockPanel();
        var time = McpUi.Text(McpServersText.Time(line.Timestamp), "muted");
        var level = McpUi.Text(
            line.Level.ToString(),
            null);
        level.Width = 72;
        level.Classes.Add("mcp-level-" + line.Level.ToString().ToLowerInvariant());
        var source = McpUi.Text(line.Channel, "muted");
        foreach (var held in new Avalonia.Controls.TextBlock[] { time, level, source })
        {
            held.Classes.Add("code");
            held.Margin = new Thickness(0, 0, 10, 0);
            held.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(held, Dock.Left);
            panel.Children.Add(held);
        }
        // Added last, the text fills the width left after the three left-docked cells, with a
        // marker when the line was truncated.
        panel.Children.Add(McpUi.Text(
            line.Text + (line.Truncated ? " [cut]" : string.Empty),
            "code"));
        return panel;
    }

    public void Dispose()
    {
        disposed = true;
        host.LogAppended -= OnAppended;
    }
}
