using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Shows one remote capability's recent log lines behind a channel/level filter. The buffer lives in the Harness; this sheet pulls pages of it.</summary>
internal static class RemoteToolSourceLogSheet
{
    /// <summary>
    /// Opens a sheet over one remote source's log, loading the first page before the sheet appears;
    /// it returns once the sheet is completed.
    /// </summary>
    public static async Task ShowAsync(RemoteControl control, IPluginUi ui, RemoteToolSource source, string sourceKey)
    {
        List<RemoteToolSourceLogLine> lines = [];
        long after = 0;
        StackPanel shown = Forms.Stack(2);
        TextBlock message = Forms.Text(string.Empty, "muted");
        ContentControl channels = new();
        string channel = string.Empty;
        string level = string.Empty;
        long evicted = 0;
        // Choosing a level only re-filters the lines already held; it never asks the Harness for
        // more.
        ComboBox levels = Forms.Select(
            [(string.Empty, "Every level"), ("Debug", "Debug"), ("Info", "Info"), ("Warning", "Warning"), ("Error", "Error")],
            string.Empty, chosen => { level = chosen; Show(); });
        // The first page is fetched before the sheet exists, so a failure lands in the message
        // text instead of stopping the sheet from opening.
        await Load().ConfigureAwait(true);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        ISheet? sheet = null;
        actions.Children.Add(Forms.Button("More", "secondary", Load));
        // The sheet is assigned only after ShowSheetAsync returns, so a press before then does
        // nothing.
        actions.Children.Add(Forms.Button("Close", "primary", () => sheet?.Complete()));

        async Task Load()
        {
            try
            {
                RemoteToolSourceLog page = await control.RequestAsync<RemoteToolSourceLog>("toolsources.log",
                    new RemoteToolSourceLogRead(source.PluginId, source.SourceId, sourceKey, after), "toolsources.log").ConfigureAwait(true);
                // The Harness answered with a next sequence at or below the last line held, so our
                // cursor points into lines it has discarded. For example, with after at 500 and
                // NextSequence at 120, the held lines are dropped and reading restarts from 0.
                if (page.NextSequence < after + 1 && after > 0)
                {
                    // The Harness no longer holds the lines we stood on; start over rather than repeat forever.
                    lines.Clear();
                    after = 0;
                    page = await control.RequestAsync<RemoteToolSourceLog>("toolsources.log",
                        new RemoteToolSourceLogRead(source.PluginId, source.SourceId, sourceKey, 0), "toolsources.log").ConfigureAwait(true);
                }

                lines.AddRange(page.Lines);
                evicted = page.EvictedBefore;
                // The cursor advances to the last held line, so an empty page leaves it where it
                // was and "More" asks again from the same point.
                if (lines.Count > 0) after = lines[^1].Sequence;
                message.Text = string.Empty;
            }
            catch (Exception exn) when (exn is RemoteErrorException or RemoteUnavailableException or TimeoutException)
            {
                message.Text = exn is RemoteErrorException f ? f.Shown : exn.Message;
            }

            // The channel list is rebuilt after every load from the lines now held, so channels
            // seen on a later page appear. The current choice is kept even if no held line has
            // that channel.
            channels.Content = Forms.Select(
                new List<(string value, string label)> { (string.Empty, "Every channel") }
                    .Concat(lines.Select(line => line.Channel).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
                        .Select(name => (name, name))).ToArray(),
                channel, chosen => { channel = chosen; Show(); });
            Show();
        }

        void Show()
        {
            shown.Children.Clear();

            // The buffer is bounded. Anything older has rolled out, and we say so instead of showing a log
            // that starts suddenly.
            if (evicted > 0 && lines.FirstOrDefault() is { } first && first.Sequence > evicted)
            {
                shown.Children.Add(Forms.Text("Earlier lines were evicted.", "muted"));
            }

            long previous = 0;
            foreach (RemoteToolSourceLogLine line in lines)
            {
                // A gap between sequence numbers, or a count of dropped lines, is the log lying about being
                // complete. Say so where it happens rather than silently skipping.
                if (previous > 0 && line.Sequence > previous + 1 || line.DroppedBefore > 0)
                {
                    shown.Children.Add(Forms.Text(line.DroppedBefore > 0 ? $"{line.DroppedBefore} lines were dropped." : "Lines are missing here.", "muted"));
                }
                // Gaps are checked across all lines before filtering, so a hidden channel or level
                // never makes it look as if lines are missing.
                previous = line.Sequence;

                if (channel.Length > 0 && line.Channel != channel) continue;
                if (level.Length > 0 && line.Level != level) continue;

                // Logs are shown as plain text, never interpreted or rendered.
                shown.Children.Add(Forms.Text($"{line.Timestamp.ToLocalTime():HH:mm:ss} {line.Level} {line.Channel}: {line.Text}"
                    + (line.Truncated ? " …" : string.Empty)));
            }

            // This also covers the case where lines exist but the filters hide all of them, unless
            // a gap or eviction note was added.
            if (shown.Children.Count == 0) shown.Children.Add(Forms.Text("The log holds no line.", "muted"));
        }

        sheet = await ui.ShowSheetAsync(new SheetRequest(
            source.SourceName + " · " + sourceKey,
            Forms.Stack(8, message,
                Forms.Row(Forms.Field("Channel", channels), Forms.Field("Level", levels)),
                new ScrollViewer { Content = shown, MaxHeight = 480 }),
            actions, null, null) { Size = DialogSize.Wide }).ConfigureAwait(true);
        await sheet.Completion.ConfigureAwait(true);
    }

}
