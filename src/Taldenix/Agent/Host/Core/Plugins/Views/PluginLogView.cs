using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Serilog.Events;
using System.Collections.Immutable;
using System.Globalization;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>
/// Adds a run's newly read entries to a rendered list without building every row again.
/// Entries are records, so the ring can return equal copies; identity keeps two lines from
/// different moments from matching as one.
/// </summary>
internal sealed class PluginLogLines<T>(
	IList<T> lines,
	Func<PluginLogEntry, T> line
)
{
	private readonly List<PluginLogEntry> shown = [];

	public void Show(ImmutableArray<PluginLogEntry> entries)
	{
		// Matching by reference, not record equality, so an equal copy logged at another moment
		// still counts as a different line.
		HashSet<PluginLogEntry> kept = new(entries, ReferenceEqualityComparer.Instance);

		// Walking backward keeps the indexes still to visit valid after each RemoveAt, and shown
		// and lines stay index-for-index aligned.
		for (int at = shown.Count - 1; at >= 0; at--)
		{
			if (!kept.Contains(shown[at]))
			{
				shown.RemoveAt(at);
				// Removing from both lists at the same index is what keeps each row paired with
				// its entry.
				lines.RemoveAt(at);
			}
		}

		// The ring only loses entries by wrapping around, and an evicted one is older than
		// anything this list holds, so the shown entries still near the end anchor the new
		// part. With nothing shown, everything in the ring is new.
		int first = shown.Count == 0
			? 0
			: entries.LastIndexOf(shown[^1], entries.Length - 1, entries.Length, ReferenceEqualityComparer.Instance) + 1;

		// With first at 0 every entry is added; when the last shown entry ends the ring, first
		// equals the length and nothing is added.
		for (int at = first; at < entries.Length; at++)
		{
			shown.Add(entries[at]);
			lines.Add(line(entries[at]));
		}
	}

	/// <summary>Empties the list and the count of what it has shown.</summary>
	public void Clear()
	{
		shown.Clear();
		lines.Clear();
	}
}

/// <summary>
/// What one plugin logged this run. Its lines stay its own; this reads the shared ring once
/// when it opens and again on Refresh.
/// </summary>
public sealed class PluginLogView : UserControl
{
	private readonly PluginLogBuffer logs;
	private readonly TextBlock empty;
	private readonly StackPanel lines = new();
	private readonly PluginLogLines<Control> shown;

	public PluginLogView(string pluginId, string name, PluginLogBuffer logs, Action close)
	{
		PluginId = pluginId;
		this.logs = logs;
		empty = Forms.Text($"{name} has logged nothing in this run.");

		lines.Classes.Add("plugin-log-lines");
		shown = new PluginLogLines<Control>(lines.Children, Line);

		StackPanel toolbar = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
		toolbar.Children.Add(Forms.Button("Refresh", "secondary", Read, ButtonSize.Small, true));
		// The log replaces the management surface, so its way back is here, not over it.
		toolbar.Children.Add(Forms.Button("Back to plugins", "primary", close, ButtonSize.Small, true));

		DockPanel header = new();
		DockPanel.SetDock(toolbar, Avalonia.Controls.Dock.Right);
		header.Children.Add(toolbar);
		header.Children.Add(Forms.Heading($"{name} log", 3));
		header.Classes.Add("plugin-heading");

		StackPanel page = Forms.Stack(8, [header, empty, lines]);
		AutomationProperties.SetName(page, $"{name} log");
		Content = page;

		Read();
	}

	public string PluginId { get; }

	private void Read()
	{
		// Each call reads the whole ring for this plugin; Show then keeps the rows already built
		// and only adds or drops the difference.
		ImmutableArray<PluginLogEntry> entries = logs.Read(PluginId);

		// The empty note stands in for the list while there is nothing to show, so the two are
		// only ever one showing.
		empty.IsVisible = entries.IsEmpty;

		shown.Show(entries);
	}

	private static Avalonia.Controls.Border Line(PluginLogEntry entry)
	{
		// Invariant culture keeps the time pattern fixed whatever the user's locale, for example
		// 14:03:07.250.
		string time = entry.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
		string source = entry.Source is null ? "" : $" {entry.Source}";
		TextBlock message = new()
		{
			Text = $"{time} {Level(entry.Level)}{source}  {entry.Message}",
			TextWrapping = Avalonia.Media.TextWrapping.Wrap
		};

		StackPanel row = new();
		row.Children.Add(message);

		if (entry.Exception is { } exception)
		{
			row.Children.Add(new TextBlock { Text = exception, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
		}

		Avalonia.Controls.Border line = new() { Child = row };
		line.Classes.Add("plugin-log-line");
		// Set rather than Add, so the class is on only for Error and above.
		line.Classes.Set("plugin-log-error", entry.Level >= LogEventLevel.Error);
		return line;
	}

	private static string Level(LogEventLevel level) => level switch
	{
		LogEventLevel.Verbose => "VRB",
		LogEventLevel.Debug => "DBG",
		LogEventLevel.Information => "INF",
		LogEventLevel.Warning => "WRN",
		LogEventLevel.Error => "ERR",
		_ => "FTL"
	};
}
