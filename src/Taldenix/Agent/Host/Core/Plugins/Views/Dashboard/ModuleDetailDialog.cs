using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Plugins.Dashboard;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

/// <summary>
/// One view into a module: what is running, what each candidate was, whether the last switch held
/// and the plugin's own log lines. The dialog holds no log subscription: it re-reads the buffer on
/// its own timer while it is open.
/// </summary>
public sealed class ModuleDetailDialog : UserControl
{
    /// <summary>The version row presentation, keyed by the version so a switch repositions rather than rebuilds.</summary>
    private sealed record VersionRow(
        string Key, ModuleLight Light, string Label, string Version, string Origin, string Tag, SwapRequest Swap,
        string Verb, bool Busy, string Name);

    private readonly KeyedViews<string, VersionRow, DockPanel> versionRows;
    private readonly StackPanel versions = Forms.Stack(4);
    private readonly ContentControl latest = new();
    private readonly ContentControl light = new();
    private readonly TextBlock log = new() { TextWrapping = TextWrapping.Wrap, Inlines = [] };
    private readonly TextBlock empty = Forms.Text(string.Empty, "module-detail-empty");
    private readonly DispatcherTimer polling = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly PluginLogLines<Inline> logLines;
    private readonly PluginLogBuffer logs;
    private readonly Func<SwapRequest, Task> swap;
    private Sheet? sheet;
    private DashboardModule module;
    private DashboardSwitch? shownSwitch;
    private string? logOwner;

    private ModuleDetailDialog(DashboardModule module, PluginLogBuffer logs, Func<SwapRequest, Task> swap)
    {
        this.module = module;
        this.logs = logs;
        this.swap = swap;
        versionRows = new(
            row => row.Key,
            row =>
            {
                var panel = new DockPanel();
                panel.Classes.Add("module-version-row");
                Fill(panel, row);
                return panel;
            },
            Fill);
        log.Classes.Add("module-log");
        logLines = new PluginLogLines<Inline>(log.Inlines, Line);
        polling.Tick += (_, _) => ReadLog();
        Content = Forms.Stack(
            16,
            Section("Versions", versions),
            latest,
            Section("Log", Forms.Stack(4, empty, log)));
    }

    /// <summary>The id of the dashboard module this dialog presents.</summary>
    public string ModuleId => module.Id;

    /// <summary>
    /// Opens the dialog on the given layer and starts polling the log; <paramref name="closed"/> runs
    /// when the sheet is dismissed.
    /// </summary>
    public static ModuleDetailDialog Open(
        ModalLayer layer, DashboardModule module, PluginLogBuffer? logs,
        Func<SwapRequest, Task> swap, Func<Task> closed)
    {
        var dialog = new ModuleDetailDialog(module, logs, swap);
        dialog.sheet = new Sheet(
            layer, module.Name, dialog, Summary(module), dialog.light, targetName: "module-detail")
        {
            Dismissed = closed,
        };
        dialog.sheet.View.Classes.Add("module-detail");
        // Update runs before Show so the header's light, the rows, latest switch and log are filled
        // when the sheet first appears.
        dialog.Update(module);
        dialog.polling.Start();
        dialog.sheet.Show();
        return dialog;
    }

    /// <summary>
    /// Presents the module afresh. The version rows are kept as controls keyed by version, and the
    /// latest switch is rebuilt only when it changed.
    /// </summary>
    public void Update(DashboardModule current)
    {
        ArgumentNullException.ThrowIfNull(current);
        module = current;
        // The header's summary (beside the light in the sheet's header row) and light follow the
        // module; the light is rebuilt only when its state changes, as on the card.
        if (light.Parent?.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(text => text.Classes.Contains("dialog-description")) is { } summary)
        {
            summary.Text = Summary(current);
        }

        if (light.Content is not StatusLight shown || shown.Light != DashboardModel.LightState(current.Light))
        {
            light.Content = new StatusLight(DashboardModel.LightState(current.Light), ModuleCard.Describe(current.Light), current.Id + "/detail");
        }

        // While the module is swapping every switch button is disabled, so a second swap cannot be
        // requested mid-swap.
        var busy = current.Light == ModuleLight.Busy;
        var rows = new List<VersionRow>();
        if (current.Running is { } running)
        {
            rows.Add(new VersionRow(
                "running", current.Light, ModuleCard.Describe(current.Light), running.Version, current.Origin,
                current.Light switch
                {
                    ModuleLight.Off => "Switched off",
                    ModuleLight.Busy => "Swapping",
                    _ => "Running",
                },
                null, null, busy, current.Name));
        }

        foreach (var alternate in current.Alternates)
        {
            rows.Add(new VersionRow(
                alternate.Candidate.Version + "\u001f" + alternate.Candidate.SourceLocation,
                alternate.FailedLastStart ? ModuleLight.Failed : ModuleLight.Alternate,
                alternate.FailedLastStart ? "Failed its health check" : "Not running",
                alternate.Candidate.Version, alternate.Origin, null,
                new SwapRequest(current.Id, current.Group, alternate.Candidate),
                alternate.Verb, busy, current.Name));
        }

        // The running row stays first; its key can never collide with an alternate's.
        versionRows.Apply(versions.Children, rows);
        // The comparison is the record's equality, so an unchanged switch keeps its controls; a
        // switch that goes to null clears the section.
        if (current.LatestSwitch != shownSwitch)
        {
            shownSwitch = current.LatestSwitch;
            if (current.LatestSwitch is { } detail)
            {
                var row = Forms.Row(
                    new StatusLight(
                        DashboardModel.LightState(detail.Light), ModuleCard.Describe(detail.Light),
                        current.Id + "/detail/switch"),
                    Forms.Text(detail.Summary, "module-switch-summary"));
                if (detail.Reason is { } reason)
                {
                    row.Children.Add(Forms.Text(reason, "module-switch-reason"));
                }

                latest.Content = Section("Latest switch", row);
            }
            else
            {
                latest.Content = null;
            }
        }

        // Reading here shows the log at once after every update instead of waiting up to two
        // seconds for the next tick.
        ReadLog();
    }

    /// <summary>Stops polling and lets go of the sheet; the caller removes or collapses its view.</summary>
    public void Close()
    {
        polling.Stop();
        // Marking the sheet answered before closing it; the sheet! assumes Open set it, which it
        // always does before returning the dialog.
        sheet!.Answered();
        sheet.Close();
    }

    /// <summary>Stops the poll when the view leaves the visual tree.</summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Detaching stops the timer so a dialog removed without Close no longer polls; nothing
        // here restarts it on reattach.
        polling.Stop();
    }

    /// <summary>One sentence about the module: its state and, when running, its version and origin.</summary>
    private static string Summary(DashboardModule module)
    {
        var label = ModuleCard.Describe(module.Light);
        // Assumes Describe returns at least one character; an empty label would throw here.
        label = char.ToUpperInvariant(label[0]) + label[1..];
        return module.Running is { } running
            ? $"{label} · v{running.Version} · {module.Origin ?? "Bundled"}"
            : label;
    }

    /// <summary>
    /// Re-reads the module's own log entries: an extension is looked up by its running plugin's id,
    /// any other module by its own id.
    /// </summary>
    private void ReadLog()
    {
        var token = module.Group == DashboardGroup.Extension
            ? module.Running?.PluginId
            : module.Id;
        // A missing buffer or an extension with nothing running reads as empty, which shows the
        // "logged nothing" text rather than failing.
        var entries = logs is not null && token is not null ? logs.Read(token) : [];
        // The text is reset on each read because the module name can change between updates.
        empty.Text = module.Name + " has logged nothing in this run.";
        empty.IsVisible = entries.IsEmpty;
        log.IsVisible = !entries.IsEmpty;
        // Only a change of the log's owner restarts the display.
        if (token != logOwner)
        {
            logLines.Clear();
        }

        logOwner = token;
        logLines.Show(entries);
    }

    /// <summary>One log line: time, message, and the exception underneath when there is one.</summary>
    private static Run Line(PluginLogEntry entry)
    {
        // The exception text follows on its own line, and every run ends with a newline because
        // the runs sit in one wrapping text block.
        var run = new Run(
            entry.Timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            + "  " + entry.Message
            + (entry.Exception is null ? null : Environment.NewLine + entry.Exception)
            + Environment.NewLine);
        // Error and any higher level share one style; levels below Warning get none.
        if (entry.Level >= LogEventLevel.Error)
        {
            run.Classes.Add("module-log-error");
        }
        else if (entry.Level == LogEventLevel.Warning)
        {
            run.Classes.Add("module-log-warning");
        }

        return run;
    }

    /// <summary>One titled section.</summary>
    private static StackPanel Section(string title, Control content)
    {
        var section = Forms.Stack(8, Forms.Heading(title, 3), content);
        section.Classes.Add("module-detail-section");
        AutomationProperties.SetName(section, title);
        return section;
    }

    /// <summary>Fills one version row with its light, version, action or tag, and origin.</summary>
    private void Fill(DockPanel row, VersionRow item)
    {
        Control probe;
        if (item.Swap is { } request)
        {
            // The request is captured per fill, so a refilled row's button always swaps to that
            // row's current candidate.
            var button = Forms.Button(
                item.Verb, "outline", () => swap(request), ButtonSize.Small, enabled: !item.Busy);
            AutomationProperties.SetName(button, $"{item.Verb} {item.Name} v{item.Version}");
            probe = button;
        }
        else
        {
            // The running row shows its tag instead of an action.
            probe = Forms.Text(item.Tag ?? string.Empty, "module-version-tag");
        }

        // Alternate probe ids carry the version so each alternate's light has its own id; the
        // running row's id is fixed, so it survives a version change.
        var probeId = item.Swap is null ? module.Id + "/detail/running" : module.Id + "/" + item.Version + "/detail";
        var identity = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        identity.Children.Add(new StatusLight(DashboardModel.LightState(item.Light), item.Label, probeId));
        identity.Children.Add(Forms.Text("v" + item.Version, "module-version-number"));
        DockPanel.SetDock(identity, Dock.Left);
        DockPanel.SetDock(probe, Dock.Right);
        // Fill is also the update path for a reused row, so the old children are removed before
        // the new ones are added.
        row.Children.Clear();
        row.Children.Add(identity);
        row.Children.Add(probe);
        // Added last with no dock, the origin text fills the space between the identity on the
        // left and the probe on the right.
        row.Children.Add(Forms.Text(item.Origin ?? "Bundled", "module-version-origin"));
    }
}

public sealed record ModuleSwapSource(string Token, string ModuleId);
