/*
 * Keeps a drop-down of projects in step with the shell's settings-project choice, in both
 * directions. ReadAsync turns the session navigation's projects into a name-sorted Shown snapshot
 * and clears a chosen project that is no longer listed. Render fills the combo box with "All
 * projects" first and selects the item whose tag matches. Picking an item writes its id back to
 * the shell's overlays, or null for all projects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// Chooses the settings whose page columns show: all projects, or one at a time.
/// </summary>
public sealed class SettingsScopePicker : Watching<SettingsScopePicker.Shown>
{
    private readonly ShellContext shell;
    private readonly ComboBox select = new() { MinWidth = 200 };

    /// <summary>One settings page's project scope.</summary>
    public sealed record Shown(ShownList<Choice> Projects, System.Guid? Selected);

    /// <summary>One offered project.</summary>
    public sealed record Choice(System.Guid Id, string Name);

    public SettingsScopePicker(ShellContext shell)
    {
        this.shell = shell;
        this.Classes.Add("settings-scope");
        AutomationProperties.SetName(this.select, "Settings for");
        this.select.SelectionChanged += (_, _) =>
        {
            // SelectedItem is null when the items are cleared or Render finds no matching tag, so
            // nothing is written back then.
            if (this.select.SelectedItem is not ComboBoxItem item)
            {
                return;
            }
            var chosen = (System.Guid?)item.Tag;
            // Render also raises this event when it sets SelectedItem, so this check keeps a value
            // the overlays already hold from being written again.
            if (chosen != this.shell.Overlays.SettingsProject)
            {
                this.shell.Overlays.SelectSettingsProject(chosen);
            }
        };
        this.Content = Forms.Field("Settings for", this.select);
    }

    private ISessionsView Sessions => this.shell.Get<ISessionsView>();

    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new UiChangeSubscription(this.shell.Overlays.SubscribeChangesAsync),
        new UiChangeSubscription(this.Sessions.NavigationChanges.SubscribeChangesAsync),
    ];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Names are compared ordinally but case-insensitively, so "alpha" sorts before "Beta".
        var projects = this.Sessions.Navigation.Projects.Select(roster => roster.Project).OrderBy(
            project => project.Name,
            System.StringComparer.OrdinalIgnoreCase).Select(
            project => new Choice(project.Id, project.Name)).ToArray();
        // Resetting before the snapshot is built means Selected is either null or the id of a
        // listed project.
        if (this.shell.Overlays.SettingsProject is { } chosen && projects.All(project => project.Id != chosen))
        {
            this.shell.Overlays.SelectSettingsProject(null);
        }
        return Task.FromResult(new Shown(new ShownList<Choice>(projects), this.shell.Overlays.SettingsProject));
    }

    protected override void Render(Shown? previous, Shown current)
    {
        // Items are rebuilt only on the first render or when the project lists compare unequal;
        // otherwise only the selection is updated.
        if (previous is null || previous.Projects != current.Projects)
        {
            this.select.Items.Clear();
            this.select.Items.Add(new ComboBoxItem { Content = "All projects", Tag = (System.Guid?)null });
            foreach (var project in current.Projects)
            {
                this.select.Items.Add(new ComboBoxItem { Content = project.Name, Tag = project.Id });
            }
        }
        // A null Selected matches the "All projects" item, whose tag is null.
        this.select.SelectedItem = this.select.Items.OfType<ComboBoxItem>().FirstOrDefault(
            item => Equals((System.Guid?)item.Tag, current.Selected));
    }
}
