/*
 * An Avalonia panel shows a remote Harness's run records, plugin states and crash reports, and
 * reads its log page by page. RefreshAsync rebuilds the overview section. A log read starts in
 * ReadLogAsync, which clears the run, cursor and event list, and continues in ReadPageAsync, which
 * appends a page and keeps the returned cursor for the More button. The level, plugin, run and
 * cursor fields are shared by every button that reads the log. Each request goes through TryAsync,
 * which shows or hides the message line and turns known failures into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteDiagnosticsView : UserControl
{
    private readonly RemoteControl control;
    /// <summary>
    /// Status line for request errors, hidden while the last request succeeded.
    /// </summary>
    private readonly TextBlock message = PanelParts.Status(string.Empty, false);
    private readonly StackPanel overview = Forms.Stack(0, Array.Empty<Control>());
    private readonly StackPanel events = Forms.Stack(0, Array.Empty<Control>());
    private readonly TextBox text = new() { PlaceholderText = "Text in the message", Classes = { "panel-search" } };
    private readonly TextBlock pluginFilter = PanelParts.Detail(Array.Empty<string>());
    private readonly WrapPanel more;

    /// <summary>
    /// Filter state read by every log page request. A null plugin means all plugins, and a null
    /// cursor starts from the first page.
    /// </summary>
    private string level = "Warning";
    private string? plugin;
    private Guid? run;
    private string? cursor;

    public RemoteDiagnosticsView(RemoteControl control)
    {
        this.control = control;
        message.IsVisible = false;
        // Fetches the next page with the stored cursor, so it stays hidden until a page returns
        // one.
        more = RemoteLayout.Buttons(PanelParts.TextButton("More", "secondary",
            ReadMoreAsync));
        more.IsVisible = false;
        pluginFilter.Text = "All plugins";
        AutomationProperties.SetName(text, "Log text");

        // Each level name is both label and value. Choosing one only sets the field and takes
        // effect on the next read.
        ComboBox levels = Forms.Select(RemoteLogLevels.Offered.Select(name => (name, name)).ToList(),
            level, chosen => level = chosen);
        levels.Classes.Add("panel-selector");
        levels.Width = 120;
        levels.Margin = new Thickness(0, 0, 6, 0);
        AutomationProperties.SetName(levels, "Lowest level");
        DockPanel.SetDock(levels, Dock.Left);

        DockPanel filters = new() { Margin = new Thickness(8, 6, 8, 0) };
        filters.Children.Add(levels);
        filters.Children.Add(text);

        // Clears the plugin filter without reading again.
        Button clear = PanelParts.TextButton("All plugins", "secondary", () =>
        {
            plugin = null;
            pluginFilter.Text = "All plugins";
            return Task.CompletedTask;
        });
        // Passing null drops any previous-run filter that "Its log" set.
        Button read = PanelParts.TextButton("Read the log", "primary", () => ReadLogAsync(null));
        read.Margin = new Thickness(6, 0, 0, 0);
        clear.Margin = new Thickness(6, 0, 0, 0);
        // DockPanel places docked children in the order they are added, so read sits rightmost,
        // clear to its left, and pluginFilter fills what remains.
        DockPanel.SetDock(read, Dock.Right);
        DockPanel.SetDock(clear, Dock.Right);

        DockPanel actions = new() { Margin = new Thickness(8, 6) };
        actions.Children.Add(read);
        actions.Children.Add(clear);
        actions.Children.Add(pluginFilter);

        ScrollViewer scroll = new();
        scroll.Content = Forms.Stack(0, new Control[]
        {
            message,
            overview,
            RemoteLayout.Section("Log"),
            filters,
            actions,
            events,
            more,
        });
        Content = scroll;
    }

    internal async Task RefreshAsync()
    {
        // On failure the previous overview stays on screen, because the method returns before
        // clearing it.
        RemoteDiagnostics? diagnostics = await TryAsync(() => control.RequestAsync<RemoteDiagnostics>(
            "diagnostics.read", RemoteEmpty.Value, "diagnostics"));
        if (diagnostics is null)
        {
            return;
        }

        overview.Children.Clear();
        overview.Children.Add(RemoteLayout.Section("Runs"));
        if (diagnostics.Current is { } current)
        {
            overview.Children.Add(PanelParts.FlatRow(Sentence(
                $"This run started {Time(current.Started)}.")));
        }
        if (diagnostics.Previous is { } previous)
        {
            // For example, an unfinished run with no exit reason attributed to plugin "p" reads
            // "...ended without shutting down: unknown (p)."
            string phrase = previous.Completed
                ? $"The previous run, from {Time(previous.Started)}, shut down normally."
                : $"The previous run, from {Time(previous.Started)}, ended without shutting down: "
                    + $"{previous.ExitReason ?? "unknown"}{(previous.AttributedPlugin is { } id ? $" ({id})." : ".")}";
            // Reads the log for that run id, keeping the current plugin, level and text filters.
            overview.Children.Add(PanelParts.FlatRow(Sentence(phrase), PanelParts.RowButton("Its log",
                () => ReadLogAsync(previous.RunId))));
        }

        // A missing current run is taken to mean the Harness keeps no run records at all.
        if (diagnostics.Current is null)
        {
            overview.Children.Add(PanelParts.Status(
                "That Harness keeps no run records.", false));
        }

        overview.Children.Add(RemoteLayout.Section("Plugins", diagnostics.Plugins.Count));
        foreach (RemotePluginState state in diagnostics.Plugins)
        {
            overview.Children.Add(Plugin(state));
        }

        overview.Children.Add(RemoteLayout.Section("Crash reports", diagnostics.CrashReports.Count));
        foreach (RemoteCrashSummary report in diagnostics.CrashReports)
        {
            overview.Children.Add(Crash(report));
        }

        if (diagnostics.CrashReports.Count == 0)
        {
            overview.Children.Add(PanelParts.Status("No crash reports.", false));
        }

        // When OmittedCrashReports is 3, the overview says "3 older reports are not listed."
        if (diagnostics.OmittedCrashReports > 0)
        {
            overview.Children.Add(PanelParts.Status(
                $"{diagnostics.OmittedCrashReports} older reports are not listed.", false));
        }
    }

    private static TextBlock Sentence(string text)
    {
        TextBlock block = PanelParts.Name();
        block.Text = text;
        block.TextTrimming = TextTrimming.None;
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    private StackPanel Plugin(RemotePluginState state)
    {
        string pluginId = state.Id;
        // Sets the plugin filter to this plugin and starts a fresh read with no run filter.
        Button log = PanelParts.RowButton("Log", () =>
        {
            plugin = pluginId;
            pluginFilter.Text = pluginId;
            return ReadLogAsync(null);
        });
        log.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(log, Dock.Right);
        // A running plugin gets the ok style and a failed one the danger style; any other
        // lifecycle gets none.
        Border tag = PanelParts.Tag(state.Lifecycle, state.Lifecycle switch
        {
            "running" => "ok",
            "failed" => "danger",
            _ => null,
        });
        tag.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(tag, Dock.Right);

        TextBlock name = PanelParts.Name();
        name.Text = state.Id + (state.CoreRole is { } role ? " · " + role : string.Empty);
        TextBlock detail = PanelParts.Detail(Array.Empty<string>());
        // Prefers the running value, then the selected one, else "none selected".
        detail.Text = state.Running is { } running
            ? "running " + running
            : state.Selected is { } selected ? "selected " + selected : "none selected";

        // Log and tag dock right in that order. Detail takes DockPanel's default Left dock, and
        // the name, added last, fills the rest.
        DockPanel head = new();
        head.Children.Add(log);
        head.Children.Add(tag);
        head.Children.Add(detail);
        head.Children.Add(name);

        StackPanel lines = new() { Margin = new Thickness(10, 3) };
        lines.Children.Add(head);
        if (RemoteLayout.PluginSecondLine(state) is { } extra)
        {
            TextBlock secondLine = RemoteLayout.Detail(extra);
            secondLine.Margin = new Thickness(0, 1, 0, 0);
            lines.Children.Add(secondLine);
        }

        // The build line appears only for a non-empty build identity.
        if (state.BuildIdentity is { Length: > 0 } build)
        {
            TextBlock identity = RemoteLayout.Detail("build " + build);
            identity.Margin = new Thickness(0, 1, 0, 0);
            lines.Children.Add(identity);
        }

        return lines;
    }

    private DockPanel Crash(RemoteCrashSummary report)
    {
        // The header falls back to "Unknown time" and "unknown version", and the path line prefers
        // ProgramPath over Path.
        StackPanel body = RemoteLayout.Lines(
            $"{(report.CrashTime is { } crashTime ? Time(crashTime) : "Unknown time")} · {report.Version ?? "unknown version"}",
            report.ProgramPath ?? report.Path, report.Exception, report.Problem);
        TextBox full = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 360, IsVisible = false };
        full.Classes.Add("code");
        // Per-row crash cursor captured by the button's closure. Null means the next read fetches
        // the first page.
        string? next = null;
        // Declared before assignment so the handler can change its own button.
        Button? read = null;
        read = PanelParts.RowButton("Read", async () =>
        {
            RemoteCrashPage? page = await TryAsync(()
                => control.RequestAsync<RemoteCrashPage>("crash.read",
                    new RemoteCrashRead(report.Path, next), "crash"));
            if (page is null)
            {
                return;
            }

            // The first page replaces the text and later pages append. For example, "A" then "B"
            // shows "AB".
            full.Text = (next is null ? string.Empty : full.Text) + page.Text;
            full.IsVisible = true;
            next = page.Cursor;
            read!.Content = "More";
            // Hidden once the Harness returns no further cursor.
            read.IsVisible = next is not null;
        });
        body.Children.Add(full);
        return RemoteLayout.ListItem(PanelParts.FlatRow(body, read), body);
    }

    /// <summary>
    /// Starts a log read from scratch. The stored cursor and the shown events are cleared before
    /// the first page is requested.
    /// </summary>
    private Task ReadLogAsync(Guid? runId)
    {
        run = runId;
        cursor = null;
        events.Children.Clear();
        return ReadPageAsync(true);
    }

    private Task ReadMoreAsync() => ReadPageAsync(false);

    /// <summary>
    /// fromStart only decides whether an empty first page shows the "no events" notice.
    /// </summary>
    private async Task ReadPageAsync(bool fromStart)
    {
        // The filters and text box are read at each call, so changing them before pressing More
        // changes the next page.
        RemoteLogs? logs = await TryAsync(()
            => control.RequestAsync<RemoteLogs>("logs.read",
                new RemoteLogsRead(run, plugin, level, text.Text, cursor), "logs"));
        if (logs is null)
        {
            return;
        }

        // The rotation notice goes before this page's events.
        if (logs.Gap)
        {
            events.Children.Add(PanelParts.Status(
                "Lines between these pages were removed by log rotation.", false));
        }
        foreach (RemoteLogEvent entry in logs.Events)
        {
            StackPanel lines = RemoteLayout.Lines(
                $"{Time(entry.Time)} · {entry.Level} · {entry.PluginId ?? entry.Source ?? "host"}",
                entry.Message, entry.Exception);
            events.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(lines), lines));
        }

        // The notice names both the chosen level and the Harness's own logging floor.
        if (fromStart && logs.Events.Count == 0)
        {
            events.Children.Add(PanelParts.Status(
                $"No events at {level} or above. That Harness logs from {logs.LevelFloor}.", false));
        }

        // A null cursor ends paging and hides More.
        cursor = logs.Cursor;
        more.IsVisible = logs.Cursor is not null;
    }

    /// <summary>
    /// Local time in the culture's short date and time format.
    /// </summary>
    private static string Time(DateTimeOffset at) => at.ToLocalTime().ToString("g");

    // A read the Harness cannot answer just now shows where it stands.
    private async Task<T?> TryAsync<T>(Func<Task<T>> request) where T : class
    {
        try
        {
            T result = await request();
            Show(null);
            return result;
        }
        catch (Exception ex) when (ex is RemoteErrorException or RemoteUnavailableException
            or TimeoutException or RelayFrameTooLargeException)
        {
            // Harness refusals show their Shown text, and the other errors show the exception
            // message.
            Show(ex is RemoteErrorException refused ? refused.Shown : ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Posted to the UI thread so it can be called after an await on any thread.
    /// </summary>
    private void Show(string? shown) => Dispatcher.UIThread.Post(() =>
    {
        message.Text = shown ?? string.Empty;
        message.IsVisible = shown is not null;
    });
}
