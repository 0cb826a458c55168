/*
 * Builds the Avalonia views that list plugins and their versions. PluginRow creates its widgets
 * once in the constructor, and Show refreshes them from a PluginRowModel each time it is called.
 * PluginVersionGrid builds a new panel of version rows on each Build call and wires the checkboxes
 * and buttons to PluginVersionActions callbacks. Async handlers pass every exception except
 * cancellation to UiRegion.Report, anchored at a control. The busy flag disables the turn item and
 * the version checkboxes and buttons, but not the expand toggles.
 */
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>
/// One plugin's summary line: name and description or error, then version, status chip and an
/// actions menu, in a four-column grid.
/// </summary>
public sealed class PluginRow : UserControl
{
    private readonly TextBlock name = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock line = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button settings;
    private readonly TextBlock version = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock chipText = new();
    private readonly Border chip;
    private readonly Button more = new() { Content = "⋯", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Null when the actions supply no Turn callback, so Show must check it before setting the
    /// header.
    /// </summary>
    private readonly MenuItem? turn;
    private readonly Border box;
    /// <summary>
    /// The chip values whose classes Show switches on or off, so a reused row never keeps the class
    /// of an earlier state.
    /// </summary>
    private static readonly PluginChip[] Chips =
    [
        PluginChip.Running,
        PluginChip.Off,
        PluginChip.Problem,
        PluginChip.BuiltIn
    ];

    public PluginRow(PluginRowActions actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        name.Classes.Add("plugin-row-name");
        line.Classes.Add("plugin-row-line");
        settings = Forms.Button(
            "Open its settings",
            "link",
            actions.OpenSettings,
            ButtonSize.Small,
            true);
        settings.Classes.Add("plugin-row-settings");
        // The settings link is docked right, and the description line, added last, fills the
        // remaining width.
        var details = new DockPanel();
        DockPanel.SetDock(settings, Dock.Right);
        details.Children.Add(settings);
        details.Children.Add(line);
        var summary = Forms.Stack(2, name, details);
        version.Classes.Add("plugin-row-version");
        chip = new Border { Child = chipText, VerticalAlignment = VerticalAlignment.Center };
        chip.Classes.Add("plugin-chip");
        more.Classes.Add("ghost");
        more.Classes.Add("xs");
        var menu = new MenuFlyout();
        // Menu order is Log (only when OpenLog is set), Versions, Turn (only when Turn is set),
        // Details.
        if (actions.OpenLog is { } log)
        {
            menu.Items.Add(Item("Log", log));
        }
        menu.Items.Add(Item("Versions", actions.OpenVersions));
        if (actions.Turn is { } run)
        {
            turn = new MenuItem();
            // Awaits the async Turn callback. A failure other than cancellation is reported rather
            // than left to escape the event handler.
            turn.Click += async (_, _) =>
            {
                try
                {
                    await run();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The menu item sits inside a flyout, so the report is anchored at the row's ⋯
                    // button.
                    UiRegion.Report(this.more, ex);
                }
            };
            menu.Items.Add(turn);
        }
        menu.Items.Add(Item("Details", actions.OpenDetails));
        more.Flyout = menu;
        // The star column gives name and description whatever width remains. Version, chip and
        // menu take only the width they need. The summary stays in column 0 by default.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto")
        };
        Grid.SetColumn(version, 1);
        Grid.SetColumn(chip, 2);
        Grid.SetColumn(more, 3);
        content.Children.Add(summary);
        content.Children.Add(version);
        content.Children.Add(chip);
        content.Children.Add(more);
        box = new Border { Child = content };
        box.Classes.Add("plugin-row");
        Content = box;
    }

    /// <summary>
    /// The default arm covers BuiltIn and any other value.
    /// </summary>
    public static string ChipText(PluginChip chip) => chip switch
    {
        PluginChip.Running => "Running",
        PluginChip.Off => "Off",
        PluginChip.Problem => "Problem",
        _ => "Built in"
    };

    /// <summary>
    /// Refreshes every displayed value, so one row instance can be shown again for a changed model.
    /// </summary>
    public void Show(PluginRowModel row, bool busy, bool hasSettings)
    {
        ArgumentNullException.ThrowIfNull(row);
        name.Text = row.Name;
        ToolTip.SetTip(name, row.Name);
        var problem = row.Chip == PluginChip.Problem;
        // A problem row shows its first error, or nothing if there are no errors. Any other row
        // shows its description.
        var text = problem
            ? row.Errors.Count > 0 ? row.Errors[0] : string.Empty
            : row.Description;
        line.Text = text;
        line.Classes.Set("error", problem);
        // No tooltip when the line is empty. On a problem row the tooltip lists all errors, one
        // per line: with errors "a" and "b", the line shows "a" and the tooltip shows "a\nb".
        ToolTip.SetTip(line, text.Length == 0
            ? null
            : problem ? string.Join("\n", row.Errors) : text);
        // The settings link appears only on problem rows, and only when the caller says settings
        // exist.
        settings.IsVisible = problem && hasSettings;
        // Uses the active version if there is one, else the first listed candidate's version, else
        // an empty string.
        var active = row.ActiveVersion?.Version
            ?? (row.Versions.Count > 0 ? row.Versions[0].Candidate.Version : string.Empty);
        version.Text = active;
        ToolTip.SetTip(version, active);
        chipText.Text = ChipText(row.Chip);
        // Exactly the class matching row.Chip is set. The other three are removed.
        foreach (var value in Chips)
        {
            chip.Classes.Set(ChipClass(value), value == row.Chip);
        }
        AutomationProperties.SetName(more, row.Name + " actions");
        if (turn is not null)
        {
            // The header follows the current Enabled state. The item stays disabled while busy.
            turn.Header = row.Enabled ? "Turn off" : "Turn on";
            turn.IsEnabled = !busy;
        }
        AutomationProperties.SetName(box, row.Name);
    }

    /// <summary>
    /// Same default rule as ChipText: any value other than the first three gets the built-in class.
    /// </summary>
    private static string ChipClass(PluginChip chip) => chip switch
    {
        PluginChip.Running => "plugin-chip-running",
        PluginChip.Off => "plugin-chip-off",
        PluginChip.Problem => "plugin-chip-problem",
        _ => "plugin-chip-built-in"
    };

    /// <summary>
    /// Menu item whose click runs a synchronous callback.
    /// </summary>
    private static MenuItem Item(string header, Action click)
    {
        var value = new MenuItem();
        value.Header = header;
        value.Click += (_, _) => click();
        return value;
    }
}

/// <summary>
/// Callbacks for version rows. Fallback receives the checkbox's new checked state.
/// </summary>
public sealed record PluginVersionActions(
    Action<CandidateKey> ToggleVersion,
    Func<PluginVersionModel, bool, Task> Fallback,
    Func<PluginVersionModel, Task> Activate,
    Func<PluginVersionModel, Task> Deactivate,
    Action<PluginVersionModel> Remove,
    Func<PluginVersionModel, Task> Retry,
    Func<PluginVersionModel, Task> Release);

public static class PluginVersionGrid
{
    /// <summary>
    /// The header and every version row share these columns so they line up: version and name
    /// stretch, Active and Fallback are 72 wide, and Remove is 88.
    /// </summary>
    private const string VersionColumns = "*,72,72,88";
    public static StackPanel Build(
        PluginRowModel row,
        IReadOnlyCollection<CandidateKey> expandedVersions,
        bool busy,
        PluginVersionActions actions)
    {
        var list = new StackPanel();
        list.Classes.Add("plugin-versions");
        AutomationProperties.SetName(list, row.Name + " versions");
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions(VersionColumns) };
        header.Classes.Add("plugin-version-columns");
        // The blank last header sits above the Remove column.
        var headers = new[] { "Version", "Active", "Fallback", string.Empty };
        for (var index = 0; index < headers.Length; index++)
        {
            var value = new TextBlock { Text = headers[index] };
            // The Active and Fallback headers are centred to match the centred checkboxes below
            // them.
            value.HorizontalAlignment = index == 1 || index == 2
                ? HorizontalAlignment.Center
                : HorizontalAlignment.Left;
            Grid.SetColumn(value, index);
            header.Children.Add(value);
        }
        list.Children.Add(header);
        // One row per version in model order. A version is shown expanded when its candidate key
        // is in expandedVersions.
        foreach (var version in row.Versions)
        {
            Version(
                list,
                version,
                expandedVersions.Contains(version.Candidate),
                busy,
                actions);
        }
        return list;
    }

    /// <summary>
    /// Appends a version's summary row to the list, and when expanded also a detail row below it.
    /// </summary>
    private static void Version(
        StackPanel list,
        PluginVersionModel version,
        bool expanded,
        bool busy,
        PluginVersionActions actions)
    {
        var text = new TextBlock { Text = version.Candidate.Version, FontWeight = FontWeight.SemiBold };
        ToolTip.SetTip(text, version.Candidate.Version);
        var name = new TextBlock
        {
            Text = version.Name,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Classes.Add("plugin-version-name");
        ToolTip.SetTip(name, version.Name);
        var summary = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        summary.Children.Add(text);
        summary.Children.Add(name);
        var toggle = new Button { Content = summary, HorizontalAlignment = HorizontalAlignment.Stretch };
        toggle.Classes.Add("plugin-version-toggle");
        // The toggle only reports the candidate key. Which versions are expanded comes from the
        // set passed to Build.
        toggle.Click += (_, _) => actions.ToggleVersion(version.Candidate);
        // Locked or busy disables the box. If the new value equals the model's Active, nothing
        // runs; otherwise true activates and false deactivates.
        var active = Check(
            version.Active,
            !busy && !version.ActiveLocked,
            "Active " + version.Candidate.Version,
            value => value == version.Active
                ? Task.CompletedTask
                : value ? actions.Activate(version) : actions.Deactivate(version));
        // Unlike Active, every change calls Fallback with the new value, even one matching the
        // model.
        var fallback = Check(
            version.Fallback,
            !busy && !version.FallbackLocked,
            "Fallback " + version.Candidate.Version,
            value => actions.Fallback(version, value));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions(VersionColumns) };
        row.Classes.Add("plugin-version");
        Grid.SetColumn(active, 1);
        Grid.SetColumn(fallback, 2);
        row.Children.Add(toggle);
        row.Children.Add(active);
        row.Children.Add(fallback);
        // Removal None means no Remove button, and that grid cell stays empty.
        if (version.Removal is not PluginVersionRemoval.None)
        {
            var remove = Forms.Button(
                "Remove",
                "destructive",
                () => actions.Remove(version),
                ButtonSize.Small,
                !busy);
            remove.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(remove, 3);
            row.Children.Add(remove);
        }
        list.Children.Add(row);
        // A collapsed version contributes only its summary row.
        if (!expanded)
        {
            return;
        }
        // The detail row holds the source location and origin, then an optional bundled-default
        // note, each detail line, and Retry and Unblock buttons when allowed.
        var source = Forms.Text(version.Candidate.SourceLocation, "plugin-source");
        var detail = Forms.Row(source, Forms.Text(OriginText(version.Origin)));
        if (version.IsBundledDefault)
        {
            detail.Children.Add(Forms.Text("Bundled default"));
        }
        foreach (var value in version.Details)
        {
            detail.Children.Add(Forms.Text(value));
        }
        if (version.CanRetry)
        {
            detail.Children.Add(Forms.Button(
                "Retry",
                "secondary",
                () => actions.Retry(version),
                ButtonSize.Small,
                !busy));
        }
        if (version.CanRelease)
        {
            var release = Forms.Button(
                "Unblock",
                "secondary",
                () => actions.Release(version),
                ButtonSize.Small,
                !busy);
            AutomationProperties.SetName(release, "Unblock " + version.Candidate.Version);
            detail.Children.Add(release);
        }
        detail.Classes.Add("plugin-version-detail");
        list.Children.Add(detail);
    }

    /// <summary>
    /// The default arm covers any origin other than Bundled and UserInstalled.
    /// </summary>
    public static string OriginText(PluginVersionOrigin origin) => origin switch
    {
        PluginVersionOrigin.Bundled => "Bundled",
        PluginVersionOrigin.UserInstalled => "User-installed",
        _ => "Missing: the folder no longer exists"
    };

    /// <summary>
    /// Centred checkbox whose async change handler reports failures at the box itself. An
    /// indeterminate (null) state is passed on as false.
    /// </summary>
    private static CheckBox Check(
        bool value,
        bool enabled,
        string name,
        Func<bool, Task> changed)
    {
        var box = new CheckBox
        {
            IsChecked = value,
            IsEnabled = enabled,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetName(box, name);
        box.IsCheckedChanged += async (_, _) =>
        {
            try
            {
                await changed(box.IsChecked ?? false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                UiRegion.Report(box, ex);
            }
        };
        return box;
    }
}

/// <summary>
/// The styles are added before the page is set as content.
/// </summary>
public sealed class TopicsSurface : AgentSurface
{
    public TopicsSurface(PluginPublicationState publication)
    {
        Styles.Add(new PluginManagementStyles());
        Content = new TopicsPage(publication);
    }
}
