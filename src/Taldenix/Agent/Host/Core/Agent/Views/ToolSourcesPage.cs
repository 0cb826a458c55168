/*
 * Builds a settings page that lists each published tool source, with group boxes, instance rows,
 * switches, action buttons, facts, tool lists and log buttons. ReadAsync gathers the publication
 * snapshot, the disabled switches and the chosen settings project into an immutable Shown record
 * tree. Render hands that tree to keyed view collections that create or update SourceSection,
 * GroupBox and InstanceRow controls. Each nested view keeps its last record and compares it with
 * the next one to decide what to rebuild. Action clicks store any failure in actionError and call
 * Refresh, so the next read carries the message back to the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Components.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Agent.Views;

// Every switch and action control below renders straight from the catalog
// view. This page carries no policy and no commands of its own.
internal sealed class ToolSourcesPage : Watching<ToolSourcesPage.Shown>
{
    private readonly PluginPublicationState publication;
    private readonly ToolSourceSwitches switches;
    private readonly ToolSourceLogs logs;
    private readonly OverlayState overlays;
    /// <summary>
    /// Receives the plugin id, the source id, the instance or log key and a display title, in that
    /// order, as the Log buttons below build them.
    /// </summary>
    private readonly Action<string, string, string, string> openLog;
    /// <summary>
    /// Section views keyed by plugin id and source id; the factory builds a SourceSection for a new
    /// pair, and the update delegate passes later records to its Show.
    /// </summary>
    private readonly KeyedViews<(string, string), SourceShown, SourceSection> sections;
    /// <summary>
    /// Message from the last failed action. Finish sets it, only the start of another action clears
    /// it, and ReadAsync copies it into each Shown, so it stays on screen across refreshes until
    /// then.
    /// </summary>
    private string? actionError;

    /// <summary>
    /// Shows actionError and is hidden when there is none.
    /// </summary>
    private readonly TextBlock error = Forms.Text(string.Empty, "tool-source-diagnostic");
    private readonly TextBlock chooseProject = Forms.Text(
        "Choose a project to turn sources on or off.", "settings-note");
    private readonly TextBlock empty = Forms.Text(
        "No plugin or extension publishes a tool source.", "settings-empty");
    /// <summary>
    /// Holds one SourceSection per published source, reconciled through sections.
    /// </summary>
    private readonly StackPanel sources = Forms.Stack(4);

    public ToolSourcesPage(PluginPublicationState publication,
        ToolSourceSwitches switches,
        ToolSourceLogs logs,
        ShellContext shell,
        Action<string, string, string, string> openLog)
    {
        this.publication = publication;
        this.switches = switches;
        this.logs = logs;
        overlays = shell.Overlays;
        this.openLog = openLog;
        sections = new KeyedViews<(string, string), SourceShown, SourceSection>(
            source => (source.PluginId, source.SourceId),
            source => new SourceSection(this, source),
            (section, source) => section.Show(source));
        // The notes sit above the source list; Render toggles their visibility rather than adding
        // or removing them.
        StackPanel body = Forms.Stack(4, error, chooseProject, empty, sources);
        body.Classes.Add("tool-sources");
        Content = Forms.Stack(12, new SettingsScopePicker(shell), body);
    }

    protected override async Task<Shown> ReadAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The catalog is built from a fresh publication snapshot on every read.
        var catalog = ToolSourceCatalog.From(
            await publication.GetSnapshotAsync(cancellationToken));
        var disabled = await switches.GetDisabledAsync(cancellationToken);
        // A missing settings project becomes Guid.Empty, which the views and switch targets
        // receive and which makes ProjectChosen false.
        var project = overlays.SettingsProject ?? Guid.Empty;
        // Each catalog entry is turned into a ToolSourceView using its log keys, the disabled set
        // and the project, then flattened into records by Source.
        return new Shown(new ShownList<SourceShown>(
                catalog.Select(source => Source(
                    ToolSourceCatalog.View(source, logs.KeysOf(source.PluginId, source.SourceId),
                        disabled, project), project))),
            project != Guid.Empty, actionError);
    }

    protected override void Render(Shown previous, Shown current)
    {
        // A null ActionError gives an empty, hidden error line.
        error.Text = current.ActionError ?? string.Empty;
        error.IsVisible = current.ActionError is not null;
        chooseProject.IsVisible = !current.ProjectChosen;
        // The empty note depends only on the source count, not on whether a project is chosen.
        empty.IsVisible = current.Sources.Count == 0;
        // Reconciles the section controls with the new source list by plugin and source id.
        sections.Apply(sources.Children, current.Sources);
    }

    /// <summary>
    /// Flattens a ToolSourceView into records. Each group keeps its own instances as OwnerRows,
    /// instances outside any group become Ungrouped, and removed log keys become Removed. A null
    /// group status becomes an empty label. A group gets a switch only when its Enabled value is
    /// present, and that switch targets ToolSourceSwitch.ForControlKey for the given project.
    /// </summary>
    private static SourceShown Source(ToolSourceView source, Guid project) => new(
        source.PluginId, source.SourceId, source.PluginName, source.SourceName,
        source.ManagedInPage is { } page ? new ManagedShown(page.DisplayName, page.TabValue) : null,
        new ShownList<GroupShown>(source.Groups.Select(group => new GroupShown(group.ControlKey,
            group.Name,
            new Taldenix.Agent.Sdk.ToolSourceStatus(group.Status ?? string.Empty, group.Tone),
            group.Owners,
            group.Enabled is { } enabled ? new SwitchShown(
                ToolSourceSwitch.ForControlKey(source.PluginId, source.SourceId, group.ControlKey,
                    project), enabled) : null,
            new ShownList<ActionShown>(group.Actions.Select(action => new ActionShown(action))),
            new ShownList<Taldenix.Agent.Sdk.ToolSourceFact>(group.Summary),
            new ShownList<DetailShown>(group.Details.Select(detail => new DetailShown(
                detail.Title, new ShownList<Taldenix.Agent.Sdk.ToolSourceFact>(detail.Facts)))),
            new ShownList<InstanceShown>(group.Instances.Select(
                instance => Instance(source, instance, project)))))),
        new ShownList<InstanceShown>(
            source.Instances.Select(instance => Instance(source, instance, project))),
        new ShownList<string>(source.RemovedLogKeys));

    /// <summary>
    /// Builds one instance record. StateClass is the lowercased state name after state-, so a state
    /// named Ready would give state-ready. ToneClass is null when the instance has no tone, and
    /// Swap treats null as no class. The switch exists only when Enabled has a value. LogTitle
    /// joins the plugin, source and instance names with middle dots.
    /// </summary>
    private static InstanceShown Instance(ToolSourceView source,
        ToolSourceInstanceView instance, Guid project) => new(instance.SourceKey,
        instance.Name, instance.Scope, instance.Status,
        $"state-{instance.State.ToString().ToLowerInvariant()}",
        instance.Tone is { } tone ? Tone(tone) : null,
        instance.Direct,
        new ShownList<ToolSourceToolView>(instance.Tools),
        new ShownList<ActionShown>(instance.Actions.Select(action => new ActionShown(action))),
        instance.Enabled is { } enabled ? new SwitchShown(
            ToolSourceSwitch.For(source.PluginId, source.SourceId, instance.SourceKey,
                instance.ControlKey, project), enabled) : null,
        instance.Diagnostic,
        $"{source.PluginName} · {source.SourceName} · {instance.Name}");

    /// <summary>
    /// Runs an instance action addressed by source key with no control key; Guid.Empty is sent as
    /// no project.
    /// </summary>
    private async Task InvokeAsync(string pluginId, string sourceId, string sourceKey,
        ToolSourceActionView action)
    {
        // Cleared before the call, so a successful action leaves no stale message behind.
        actionError = null;
        var project = overlays.SettingsProject ?? Guid.Empty;
        var result = await ToolSourceCatalog.InvokeActionAsync(publication, new ToolSourceActionRef(
            pluginId, sourceId, sourceKey, null, action.CommandId),
            project == Guid.Empty ? null : project);
        Finish(result);
    }

    /// <summary>
    /// Works like InvokeAsync for a group action: the control key is sent and the source key is
    /// left null.
    /// </summary>
    private async Task InvokeGroupAsync(string pluginId, string sourceId, string controlKey,
        ToolSourceActionView action)
    {
        actionError = null;
        var project = overlays.SettingsProject ?? Guid.Empty;
        var result = await ToolSourceCatalog.InvokeActionAsync(publication, new ToolSourceActionRef(
            pluginId, sourceId, null, controlKey, action.CommandId),
            project == Guid.Empty ? null : project);
        Finish(result);
    }

    /// <summary>
    /// Success closes the open overlay sheet. Failure keeps the provider's message, or a fallback
    /// text when it gives none. Refresh runs in both cases, so the next read picks up the cleared
    /// or new actionError.
    /// </summary>
    private void Finish(Taldenix.Agent.Sdk.CommandResult result)
    {
        if (result.Succeeded) overlays.Show(OverlaySheet.None);
        else actionError = result.Message ?? "The source action could not complete.";
        Refresh();
    }

    /// <summary>
    /// Lays facts out as a two-column grid: the label sits in the auto-width column and the value
    /// fills the rest, one auto-height row per fact. Each value carries its tone class, and an
    /// empty list yields a grid with no rows.
    /// </summary>
    private static Grid Facts(IReadOnlyList<Taldenix.Agent.Sdk.ToolSourceFact> facts)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            RowSpacing = 2
        };
        grid.Classes.Add("tool-source-facts");
        for (var row = 0; row < facts.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = Forms.Text(facts[row].Label, "tool-source-fact-label");
            var value = Forms.Text(facts[row].Value, "tool-source-fact-value",
                Tone(facts[row].Tone));
            // Both cells share the row; only the value moves to column 1, and the label stays in
            // the default column 0.
            Grid.SetRow(label, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>
    /// Lists each tool as one wrapping line: the id in the font-code resource font, then a space
    /// and the description.
    /// </summary>
    private static StackPanel Tools(IReadOnlyList<ToolSourceToolView> entries)
    {
        var panel = Forms.Stack(2);
        foreach (var entry in entries)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var id = new Avalonia.Controls.Documents.Run(entry.Id);
            // Bound through a resource observable, so the id's font follows that resource if it
            // changes.
            id.Bind(Avalonia.Controls.Documents.TextElement.FontFamilyProperty,
                text.GetResourceObservable("font-code"));
            text.Inlines!.Add(id);
            text.Inlines.Add(new Avalonia.Controls.Documents.Run(" " + entry.Description));
            panel.Children.Add(text);
        }
        return panel;
    }

    /// <summary>
    /// Maps a tone to its style class, the lowercased tone name after tone-.
    /// </summary>
    private static string Tone(Taldenix.Agent.Sdk.ToolSourceTone tone) =>
        "tone-" + tone.ToString().ToLowerInvariant();

    /// <summary>
    /// Replaces one style class with another. Equal values do nothing, and a null on either side
    /// means there is no class to remove or add, so first shows can pass null as shown.
    /// </summary>
    private static void Swap(Classes classes, string? shown, string? next)
    {
        if (shown == next) return;
        if (shown is not null) classes.Remove(shown);
        if (next is not null) classes.Add(next);
    }

    /// <summary>
    /// Layout shared by instance and removed rows: key, scope, state, listed note, tools and
    /// actions, with a second row for the diagnostic.
    /// </summary>
    private static Grid Columns() => new()
    {
        ColumnDefinitions = new ColumnDefinitions("1.4*,Auto,Auto,Auto,*,Auto"),
        RowDefinitions = new RowDefinitions("Auto,Auto"),
        ColumnSpacing = 10,
        RowSpacing = 4
    };

    /// <summary>
    /// Centers the child vertically, puts it in the given column of row 0 and returns it so callers
    /// can keep a field for it.
    /// </summary>
    private static T Place<T>(Grid row, T child, int column) where T : Control
    {
        child.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(child, column);
        row.Children.Add(child);
        return child;
    }

    // One switch control is kept for the life of its row; Show updates it in
    // place and only a user's change reaches the provider.
    private sealed class KeptSwitch
    {
        /// <summary>
        /// The on and off labels are cleared so the switch shows no text beside it.
        /// </summary>
        public Avalonia.Controls.ToggleSwitch Toggle { get; } = new()
        {
            OnContent = null,
            OffContent = null
        };

        /// <summary>
        /// Last record shown; the change handler compares against it to tell a user's change from
        /// one made by Show.
        /// </summary>
        private SwitchShown? shown;

        public KeptSwitch(ToolSourceSwitches switches)
        {
            // Show stores the record before it sets IsChecked, so its own change arrives here
            // already equal and returns; only a differing value, which comes from the user, is
            // written through. The local record is updated first, so a repeat event with the same
            // value is ignored. The write is not awaited.
            Toggle.IsCheckedChanged += (_, _) =>
            {
                if (shown is not { } value || Toggle.IsChecked == value.Enabled) return;
                // A null check state counts as off.
                var enabled = Toggle.IsChecked ?? false;
                shown = value with { Enabled = enabled };
                _ = switches.SetEnabledAsync(value.Target, enabled);
            };
        }

        /// <summary>
        /// A null record hides the switch and leaves its state as it was; otherwise the state and
        /// the accessible name are set.
        /// </summary>
        public void Show(SwitchShown? value, string name)
        {
            shown = value;
            Toggle.IsVisible = value is not null;
            if (value is null) return;
            Toggle.IsChecked = value.Enabled;
            Avalonia.Automation.AutomationProperties.SetName(Toggle, name);
        }
    }

    // Action buttons are kept per row; only a changed action list rebuilds
    // them.
    private sealed class KeptActions
    {
        /// <summary>
        /// Called with the clicked action's view; the owner adds the ids.
        /// </summary>
        private readonly Func<ToolSourceActionView, Task> invoke;
        private ShownList<ActionShown>? shown;

        public KeptActions(Func<ToolSourceActionView, Task> invoke)
        {
            this.invoke = invoke;
            Buttons = [];
        }

        public IReadOnlyList<Avalonia.Controls.Button> Buttons { get; private set; }

        /// <summary>
        /// Returns false and keeps the buttons when the list equals the last one and the button
        /// count still matches. Otherwise it builds new buttons and returns true, so the owner
        /// places them in its panel again.
        /// </summary>
        public bool Show(ShownList<ActionShown> actions)
        {
            if (actions == shown && Buttons.Count == actions.Count)
                return false;
            shown = actions;
            var buttons = new List<Avalonia.Controls.Button>();
            buttons.AddRange(actions.Select(
                action => Forms.Button(action.Action.Label, "primary",
                    () => invoke(action.Action))));
            Buttons = buttons;
            return true;
        }
    }

    // A section holds its heading, its group boxes, its ungrouped instance
    // rows and its removed log rows; no part ever moves between sections.
    private sealed class SourceSection : Decorator
    {
        private readonly ToolSourcesPage page;
        private readonly StackPanel section = Forms.Stack(0);
        private readonly TextBlock pluginName = Forms.Heading(string.Empty, 3);
        private readonly TextBlock sourceName = Forms.Text(string.Empty, "settings-note");
        private readonly TextBlock managedIn = Forms.Text(string.Empty, "settings-note");
        private readonly WrapPanel managedRow;
        private readonly StackPanel groups = Forms.Stack(0);
        private readonly StackPanel instances = Forms.Stack(0);
        private readonly StackPanel removed = Forms.Stack(0);
        private readonly TextBlock noInstances = Forms.Text("No instances published.", "settings-note");
        private readonly KeyedViews<string, GroupShown, GroupBox> groupBoxes;
        private readonly KeyedViews<string, InstanceShown, InstanceRow> instanceRows;
        private readonly KeyedViews<string, string, Grid> removedRows;
        /// <summary>
        /// Latest source record. The Open and Log handlers and the child views read it at click
        /// time, so they use the ids and names of the latest record.
        /// </summary>
        private SourceShown shown;

        public SourceSection(ToolSourcesPage page, SourceShown source)
        {
            this.page = page;
            shown = source;
            // Groups are keyed by control key and ungrouped instances by source key. Removed rows
            // are keyed by the log key itself and are never updated, since the key is all they
            // show.
            groupBoxes = new KeyedViews<string, GroupShown, GroupBox>(
                group => group.ControlKey, group => new GroupBox(this, group),
                (box, group) => box.Show(group));
            instanceRows = new KeyedViews<string, InstanceShown, InstanceRow>(
                instance => instance.SourceKey, instance => new InstanceRow(this, instance),
                (row, instance) => row.Show(instance));
            removedRows = new KeyedViews<string, string, Grid>(key => key, RemovedRow, (_, _) => { });
            section.Classes.Add("tool-source");
            var heading = Forms.Row(pluginName, sourceName);
            heading.Classes.Add("tool-source-heading");
            // Open selects the managing settings tab only while the current record still has a
            // Managed entry.
            managedRow = Forms.Row(managedIn, Forms.Button("Open", "secondary",
                () =>
                {
                    if (shown.Managed is { } managed) page.overlays.SelectSettingsTab(managed.TabValue);
                }, ButtonSize.Small));
            // Child order is fixed: heading, managed note, empty note, groups, ungrouped
            // instances, removed rows.
            section.Children.AddRange([heading, managedRow, noInstances, groups, instances, removed]);
            Child = section;
            // Show runs last, so every child panel and keyed view exists before the first record
            // is applied.
            Show(source);
        }

        /// <summary>
        /// Exposed so child boxes and rows can reach the page's switches, action invokers and log
        /// callback.
        /// </summary>
        public ToolSourcesPage Page => page;

        public SourceShown Current => shown;

        public void Show(SourceShown source)
        {
            shown = source;
            Avalonia.Automation.AutomationProperties.SetName(section,
                $"{source.PluginName}: {source.SourceName}");
            pluginName.Text = source.PluginName;
            sourceName.Text = "· " + source.SourceName;
            section.Classes.Set("tool-source-managed", source.Managed is not null);
            managedRow.IsVisible = source.Managed is not null;
            managedIn.Text = source.Managed is { } managed
                ? "Managed in " + managed.DisplayName : string.Empty;
            // Shown only for an unmanaged source with no groups, no ungrouped instances and no
            // removed keys; a managed source shows its Open row instead.
            noInstances.IsVisible = source.Managed is null
                && source.Groups.Count == 0 && source.Ungrouped.Count == 0
                && source.Removed.Count == 0;
            groupBoxes.Apply(groups.Children, source.Groups);
            instanceRows.Apply(instances.Children, source.Ungrouped);
            removedRows.Apply(removed.Children, source.Removed);
        }

        /// <summary>
        /// Builds a row for a log key that has no instance: the key, a Removed note and, in the
        /// last column, a Log button titled plugin · source · key.
        /// </summary>
        private Grid RemovedRow(string key)
        {
            var row = Columns();
            row.Classes.Add("tool-source-instance");
            Place(row, Forms.Text(key, "tool-source-key"), 0);
            Place(row, Forms.Text("Removed", "settings-note"), 1);
            Place(row, Forms.Button("Log", "ghost",
                () => page.openLog(shown.PluginId, shown.SourceId, key,
                    $"{shown.PluginName} · {shown.SourceName} · {key}"),
                ButtonSize.Small), 5);
            return row;
        }
    }

    // One GroupBox per group key, owned by exactly one SourceSection.
    private sealed class GroupBox : Decorator
    {
        private readonly StackPanel box = Forms.Stack(4);
        private readonly WrapPanel header = Forms.Row();
        private readonly TextBlock name = Forms.Text(string.Empty, "tool-source-name");
        private readonly TextBlock status = Forms.Text(string.Empty, "tool-source-status");
        private readonly TextBlock owners = Forms.Text(string.Empty, "settings-note");
        private readonly KeptSwitch toggle;
        private readonly KeptActions actions;
        private readonly Decorator summary = new();
        private readonly Expander details = new() { Header = "Details" };
        private readonly StackPanel ownerRows = Forms.Stack(0);
        private readonly KeyedViews<string, InstanceShown, InstanceRow> rows;
        /// <summary>
        /// Unset until the constructor's call to Show, which treats that as the first show.
        /// </summary>
        private GroupShown shown;

        public GroupBox(SourceSection source, GroupShown group)
        {
            // The switch writes through the page's ToolSourceSwitches.
            toggle = new KeptSwitch(source.Page.switches);
            // Reads the control key from shown at click time, and the plugin and source ids from
            // the section's current record.
            actions = new KeptActions(action =>
                source.Page.InvokeGroupAsync(source.Current.PluginId,
                    source.Current.SourceId, shown.ControlKey, action));
            // Owner rows are InstanceRows bound to the section, so their actions are addressed by
            // source key, not by the group's control key.
            rows = new KeyedViews<string, InstanceShown, InstanceRow>(
                instance => instance.SourceKey,
                instance => new InstanceRow(source, instance),
                (row, instance) => row.Show(instance));
            header.Classes.Add("tool-source-group-header");
            box.Classes.Add("tool-source-group");
            details.Classes.Add("tool-source-details");
            ownerRows.Classes.Add("tool-source-owners");
            box.Children.AddRange([header, summary, details, ownerRows]);
            Child = box;
            Show(group);
        }

        public void Show(GroupShown group)
        {
            // The previous record, null on the first call, decides which parts are rebuilt.
            var before = shown;
            shown = group;
            Avalonia.Automation.AutomationProperties.SetName(box, group.DisplayName);
            name.Text = group.DisplayName;
            status.Text = group.Status.Label;
            // Swaps the old tone class for the new one; on the first call there is nothing to
            // remove.
            Swap(status.Classes, before is null ? null : Tone(before.Status.Tone),
                Tone(group.Status.Tone));
            // For example, 1 gives 1 active owner, while 3 gives 3 active owners and 0 gives 0
            // active owners.
            owners.Text = $"{group.Owners} active {(group.Owners == 1 ? "owner" : "owners")}";
            toggle.Show(group.Switch, "Offer " + group.DisplayName + " in this project");
            // Header children are placed again only when the buttons were rebuilt or on the first
            // show; the switch stays ahead of the buttons.
            if (actions.Show(group.Actions) || before is null)
                KeyedChildren.Apply<Control>(header.Children, [name, status, owners, toggle.Toggle,
                    .. actions.Buttons]);
            // The facts grid is rebuilt only when the summary list differs; an empty summary
            // clears the grid and hides it.
            if (before is null || before.Summary != group.Summary)
                summary.Child = group.Summary.Count > 0 ? Facts(group.Summary) : null;
            summary.IsVisible = group.Summary.Count > 0;
            // Details are rebuilt the same way, with one level-4 heading and one facts grid per
            // detail.
            if (before is null || before.Details != group.Details)
            {
                var panel = Forms.Stack(2);
                foreach (var detail in group.Details)
                {
                    panel.Children.Add(Forms.Heading(detail.Title, 4));
                    panel.Children.Add(Facts(detail.Facts));
                }
                details.Content = panel;
            }
            details.IsVisible = group.Details.Count > 0;
            rows.Apply(ownerRows.Children, group.OwnerRows);
        }
    }

    /// <summary>
    /// One instance row: fixed cells in the top grid row, with the diagnostic spanning all six
    /// columns below.
    /// </summary>
    private sealed class InstanceRow : Decorator
    {
        private readonly Grid row = Columns();
        private readonly TextBlock name;
        private readonly TextBlock scope;
        private readonly TextBlock state;
        private readonly TextBlock listed;
        private readonly Expander tools = new() { Classes = { "tool-source-tools" } };
        private readonly WrapPanel actionsRow = Forms.Row();
        private readonly TextBlock diagnostic = Forms.Text(string.Empty, "tool-source-diagnostic");
        private readonly KeptSwitch toggle;
        private readonly KeptActions actions;
        private readonly Avalonia.Controls.Button log;
        private InstanceShown shown;

        public InstanceRow(SourceSection source, InstanceShown instance)
        {
            toggle = new KeptSwitch(source.Page.switches);
            // Instance actions send the source key of the current record.
            actions = new KeptActions(action =>
                source.Page.InvokeAsync(source.Current.PluginId, source.Current.SourceId,
                    shown.SourceKey, action));
            // Built once; the Log button reads the current record's key and title when clicked.
            log = Forms.Button("Log", "ghost",
                () => source.Page.openLog(source.Current.PluginId,
                    source.Current.SourceId, shown.SourceKey, shown.LogTitle),
                ButtonSize.Small);
            row.Classes.Add("tool-source-instance");
            name = Place(row, Forms.Text(string.Empty, "tool-source-key"), 0);
            scope = Place(row, Forms.Text(string.Empty, "settings-note"), 1);
            state = Place(row, Forms.Text(string.Empty, "tool-source-state"), 2);
            // The listed-only note is fixed text; Show only toggles it.
            listed = Place(row, Forms.Text("Listed only", "tool-source-listed"), 3);
            Place(row, tools, 4);
            Place(row, actionsRow, 5);
            // The diagnostic takes the second grid row across all six columns.
            Grid.SetRow(diagnostic, 1);
            Grid.SetColumnSpan(diagnostic, 6);
            row.Children.Add(diagnostic);
            Child = row;
            Show(instance);
        }

        public void Show(InstanceShown instance)
        {
            var before = shown;
            shown = instance;
            // Both style classes swap from the previous record; on the first call before is null,
            // so only the new classes are added.
            Swap(row.Classes, before?.StateClass, instance.StateClass);
            Swap(row.Classes, before?.ToneClass, instance.ToneClass);
            name.Text = instance.Name;
            scope.Text = instance.Scope;
            state.Text = instance.State;
            // Shown for instances that are not direct.
            listed.IsVisible = !instance.Direct;
            // The header counts tools, so 1 gives 1 tool and 4 gives 4 tools.
            tools.Header = $"{instance.Tools.Count} {(instance.Tools.Count == 1 ? "tool" : "tools")}";
            // The tool list is rebuilt only when it differs from the last one.
            if (before is null || before.Tools != instance.Tools)
                tools.Content = Tools(instance.Tools);
            toggle.Show(instance.Switch, "Offer " + instance.SourceKey + " in this project");
            // Actions row order is the switch, the action buttons, then the Log button, which
            // every row has.
            if (actions.Show(instance.Actions) || before is null)
                KeyedChildren.Apply<Control>(actionsRow.Children,
                    [toggle.Toggle, .. actions.Buttons, log]);
            // A null diagnostic gives an empty, hidden line.
            diagnostic.Text = instance.Diagnostic ?? string.Empty;
            diagnostic.IsVisible = instance.Diagnostic is not null;
        }
    }

    /// <summary>
    /// Built by ReadAsync and applied by Render.
    /// </summary>
    internal sealed record Shown(ShownList<SourceShown> Sources, bool ProjectChosen,
        string? ActionError);

    /// <summary>
    /// Groups, Ungrouped and Removed feed the section's three keyed lists.
    /// </summary>
    internal sealed record SourceShown(string PluginId, string SourceId, string PluginName,
        string SourceName, ManagedShown? Managed, ShownList<GroupShown> Groups,
        ShownList<InstanceShown> Ungrouped, ShownList<string> Removed);

    internal sealed record ManagedShown(string DisplayName, string TabValue);

    /// <summary>
    /// Owners is the count shown in the header; OwnerRows are the instance rows listed under the
    /// group.
    /// </summary>
    internal sealed record GroupShown(string ControlKey, string DisplayName,
        Taldenix.Agent.Sdk.ToolSourceStatus Status, int Owners, SwitchShown? Switch,
        ShownList<ActionShown> Actions,
        ShownList<Taldenix.Agent.Sdk.ToolSourceFact> Summary,
        ShownList<DetailShown> Details, ShownList<InstanceShown> OwnerRows);

    internal sealed record DetailShown(
        string Title, ShownList<Taldenix.Agent.Sdk.ToolSourceFact> Facts);

    /// <summary>
    /// StateClass and ToneClass are style class names that InstanceRow passes to Swap.
    /// </summary>
    internal sealed record InstanceShown(string SourceKey, string Name, string Scope,
        string State, string StateClass, string? ToneClass, bool Direct,
        ShownList<ToolSourceToolView> Tools, ShownList<ActionShown> Actions,
        SwitchShown? Switch, string? Diagnostic, string LogTitle);

    /// <summary>
    /// Target is the switch that SetEnabledAsync writes to when the user changes it.
    /// </summary>
    internal sealed record SwitchShown(ToolSourceSwitch Target, bool Enabled);

    internal sealed record ActionShown(ToolSourceActionView Action);
}
