/*
 * Lists the tool sources that plugins declare for one chosen project, as collapsible sections of
 * groups, instances and removed log keys. The project starts as the first one given, or none when
 * the list is empty. Choosing another in the select stores it and reloads the whole body. Switches
 * send "toolsources.switch" and action buttons send "toolsources.action" through ChangeAsync.
 * Instances and removed keys each get a Log button that opens a sheet for that source key.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteToolSourcesView : RemoteOwnerView
{
    private IReadOnlyList<RemoteConfigProject> projects;
    private Guid? project;
    public RemoteToolSourcesView(RemoteServices services, IPluginUi ui, IReadOnlyList<RemoteConfigProject> projects) : base(services, ui)
    {
        this.projects = projects;
        // With an empty list the view starts with no project, and so with no working switches.
        project = this.projects.Count > 0 ? this.projects[0].ProjectId : null;
    }
    protected override async Task LoadAsync()
    {
        var sources = await RequestAsync<RemoteToolSources>("toolsources.read", new RemoteProjectScope(project), "toolsources").ConfigureAwait(true);
        if (sources == null) return;
        Body.Children.Clear();

        var choices = new List<(string Value, string Label)> { (string.Empty, "No project") };
        choices.AddRange(projects.Select(item => (Value: item.ProjectId.ToString(), Label: item.Name)));
        Body.Children.Add(RemoteLayout.Field("Project",
            Forms.Select(choices, project?.ToString() ?? string.Empty, chosen =>
            {
                // A chosen value that doesn't parse as a Guid sets project to null, and the body
                // is then reloaded for that scope.
                project = Guid.TryParse(chosen, out var value) ? value : null;
                LoadAsync();
            })));
        foreach (var source in sources.Sources) Body.Children.Add(Source(source));
        if (sources.Sources.Count == 0) Body.Children.Add(PanelParts.Status("No plugin declares a tool source."));
    }
    private Expander Source(RemoteToolSource source)
    {
        var content = Forms.Stack(0);
        // A source managed on another page still shows its contents, with this note above them.
        if (source.ManagedInPage is { } page) content.Children.Add(PanelParts.Status("Managed on the " + page + " page.", false));
        foreach (var group in source.Groups)
        {
            var lines = Forms.Stack(2);
            // A group switch carries only the group's control key and no source key, while an
            // instance switch in Instance carries the source key.
            lines.Children.Add(Switch(source, group.Name, group.Enabled, null, group.ControlKey));
            // When Status is null, the group's Tone is shown in its place.
            lines.Children.Add(RemoteLayout.Detail(group.Status ?? group.Tone));
            foreach (var fact in group.Summary) lines.Children.Add(RemoteLayout.Detail(fact.Label + ": " + fact.Value));
            lines.Children.Add(RemoteLayout.Nested(Actions(source, group.Actions, null, group.ControlKey)));
            foreach (var instance in group.Instances) lines.Children.Add(Instance(source, instance));
            content.Children.Add(PanelParts.FlatRow(lines));
        }
        // Instances that belong to no group each get their own flat row below the groups.
        foreach (var instance in source.Instances) content.Children.Add(PanelParts.FlatRow(Instance(source, instance)));
        // Keys of removed instances remain listed, so their logs can still be opened from here.
        foreach (var key in source.RemovedLogKeys)
        {
            var label = RemoteLayout.Detail(key + " · removed");
            content.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(label, LogButton(source, key)), label));
        }
        return PanelParts.CollapsibleSection(source.SourceName + " · " + source.PluginName, content, false, false, out _);
    }
    private StackPanel Instance(RemoteToolSource source, RemoteToolSourceInstance instance)
    {
        var content = Forms.Stack(2);
        content.Children.Add(Switch(source, instance.Name, instance.Enabled, instance.SourceKey, null));
        // An instance that isn't Direct gets the note that it offers no tools to the model.
        content.Children.Add(RemoteLayout.Detail($"{instance.Scope} · {instance.Status} · {instance.State}" + (instance.Direct ? string.Empty : " · offers no tools to the model")));
        if (instance.Diagnostic is { } diagnostic) content.Children.Add(RemoteLayout.Detail(diagnostic));
        // Tool ids are joined with commas, and the line is left out when there are none.
        if (instance.Tools.Count > 0) content.Children.Add(RemoteLayout.Detail(string.Join(", ", instance.Tools.Select(tool => tool.Id))));
        var actions = RemoteLayout.Nested(Actions(source, instance.Actions, instance.SourceKey, instance.ControlKey));
        actions.Children.Add(LogButton(source, instance.SourceKey));
        content.Children.Add(actions);
        return content;
    }
    private Control Switch(RemoteToolSource source, string name, bool? enabled, string? sourceKey, string? controlKey)
    {
        // Without a value for enabled, or without a chosen project, the name is drawn as a plain
        // label, so every switch sent has a project id.
        if (enabled is not { } value || project is not { } chosen) return RemoteLayout.Lines(name);
        // The name is both on and off content, so it stays visible in either state.
        var toggle = new ToggleSwitch { IsChecked = value, OnContent = name, OffContent = name };
        toggle.Classes.Add("panel-check");
        Avalonia.Automation.AutomationProperties.SetName(toggle, name);
        // The new IsChecked is read when the event fires, while the project id was captured when
        // the switch was built.
        toggle.IsCheckedChanged += (_, _) => ChangeAsync("toolsources.switch", new RemoteToolSourceSwitch(
            new RemoteToolSourceSwitchTarget(source.PluginId, source.SourceId, sourceKey, controlKey, chosen),
            toggle.IsChecked == true));
        return toggle;
    }
    /// <summary>
    /// Each action becomes a button that sends its command id with the current project, which
    /// unlike for switches may be null.
    /// </summary>
    private WrapPanel Actions(RemoteToolSource source, IReadOnlyList<RemoteToolSourceAction> actions, string? sourceKey, string? controlKey) =>
        RemoteLayout.Buttons(actions.Select(action => PanelParts.RowButton(action.Label, () => ChangeAsync(
            "toolsources.action", new RemoteToolSourceRun(new RemoteToolSourceActionTarget(
                source.PluginId, source.SourceId, sourceKey, controlKey, action.CommandId), project)))).ToArray());
    private Button LogButton(RemoteToolSource source, string? sourceKey) =>
        PanelParts.RowButton("Log", () => RemoteToolSourceLogSheet.ShowAsync(Control, Ui, source, sourceKey));
}
