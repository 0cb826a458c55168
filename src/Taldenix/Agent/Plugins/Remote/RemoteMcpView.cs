using System.Text.Json;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>The name and JSON entry boxes of one server, and the control that holds them.</summary>
internal sealed record RemoteMcpDefinition(TextBox Name, TextBox Entry, Control Fields);

/// <summary>
/// The Harness's MCP servers for one project: each row opens its server in a sheet, and a new
/// server is added from a name and its JSON entry. The list follows "mcp.changed".
/// </summary>
internal sealed class RemoteMcpView : RemoteOwnerView
{
    readonly IReadOnlyList<RemoteConfigProject> projects;
    Guid? project;

    public RemoteMcpView(RemoteServices services, IPluginUi ui, IReadOnlyList<RemoteConfigProject> projects) : base(services, ui)
    {
        this.projects = projects;
        project = projects.Count > 0 ? projects[0].ProjectId : null;
    }

    protected override async Task StartAsync()
    {
        await LoadAsync().ConfigureAwait(true);
        await WatchAsync(RemoteMessageTypes.McpWatch, RemoteEmpty.Value, RemoteMessageTypes.McpUnwatch, RemoteEmpty.Value, RemoteMessageTypes.McpChanged).ConfigureAwait(true);
    }

    protected override async Task LoadAsync()
    {
        var page = await RequestAsync<RemoteMcpPage>(RemoteMessageTypes.McpRead, new RemoteMcpRead(project), "mcp").ConfigureAwait(true);
        if (page is null) return;
        Body.Children.Clear();
        var choices = new List<(string Value, string Label)> { (string.Empty, "No project") };
        choices.AddRange(projects.Select(item => (item.ProjectId.ToString(), item.Name)));
        Body.Children.Add(RemoteLayout.Field("Project", Forms.Select(choices, project?.ToString() ?? string.Empty, chosen =>
        {
            project = Guid.TryParse(chosen, out var value) ? value : null;
            LoadAsync();
        })));
        foreach (var problem in page.Problems)
            Body.Children.Add(PanelParts.Status(problem.DisplayName + ": " + problem.Problem, true));
        foreach (var row in page.Rows)
            Body.Children.Add(Forms.ListRow([
                RemoteLayout.Lines(row.Name, row.OriginLabel + " · " + row.Transport, row.Status + (row.Reason is null ? string.Empty : ": " + row.Reason)),
                Forms.Button("Open", "ghost", () => OpenAsync(row.ControlKey), ButtonSize.Small)]));
        if (page.Rows.Count == 0) Body.Children.Add(PanelParts.Status("No MCP server is configured."));
        var added = DefinitionFields(string.Empty, null);
        Body.Children.Add(RemoteLayout.Section("Add a server"));
        Body.Children.Add(added.Fields);
        Body.Children.Add(Forms.Button("Add", "secondary", async () =>
        {
            var name = (added.Name.Text ?? string.Empty).Trim();
            if (name.Length is 0) { Show("A server needs a name."); return; }
            if (Parse(added.Entry.Text, Show) is not { } entry) return;
            await ActAsync(Act("add", string.Empty, project) with { Name = name, Entry = entry }).ConfigureAwait(true);
        }));
    }

    async Task OpenAsync(string key)
    {
        var server = await RequestAsync<RemoteMcpServer>(RemoteMessageTypes.McpServer, new RemoteMcpServerRead(key, project), "mcp.server").ConfigureAwait(true);
        if (server is not null) await new RemoteMcpServerSheet(this, Ui, server, project).ShowAsync().ConfigureAwait(true);
    }

    public void Show(string text) => Say(text);

    public Task<bool> ConfirmAsync(ConfirmationRequest request) => Ui.ConfirmAsync(request);

    public ValueTask<ISheet> ShowSheetAsync(SheetRequest request) => Ui.ShowSheetAsync(request);

    /// <summary>Sends an act and shows its result; true when the Harness applied it.</summary>
    public async Task<bool> ActAsync(RemoteMcpAct act)
    {
        var result = await RequestAsync<RemoteMcpResult>(RemoteMessageTypes.McpAct, act, "mcp.result").ConfigureAwait(true);
        if (result is null) return false;
        Say(result.Succeeded ? null : result.Message);
        if (result.Succeeded) await LoadAsync().ConfigureAwait(true);
        return result.Succeeded;
    }

    /// <summary>Sends an act whose outcome comes later, as a change (a secret entered on the Harness).</summary>
    public Task SendAsync(RemoteMcpAct act) => ActAsync(act);

    public Task<RemoteMcpProjects?> ProjectsAsync(RemoteMcpAct act) =>
        RequestAsync<RemoteMcpProjects>(RemoteMessageTypes.McpAct, act, "mcp.projects");

    public static RemoteMcpAct Act(string action, string key, Guid? project) =>
        new(action, key, project, null, null, null, null, null, null, null, null, null);

    public static RemoteMcpDefinition DefinitionFields(string name, JsonElement? entry)
    {
        var nameBox = new TextBox { Text = name, PlaceholderText = "Name" };
        var entryBox = new TextBox
        {
            Text = entry is { } value ? JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }) : string.Empty,
            PlaceholderText = "{ \"command\": \"…\" }",
            AcceptsReturn = true,
            MinHeight = 120,
        };
        Avalonia.Automation.AutomationProperties.SetName(nameBox, "Server name");
        Avalonia.Automation.AutomationProperties.SetName(entryBox, "Server entry");
        return new(nameBox, entryBox, Forms.Stack(6, Forms.Field("Name", nameBox), Forms.Field("Entry (JSON)", entryBox)));
    }

    /// <summary>Reads the entry box as one JSON object; says why and returns null when it is not one.</summary>
    public static JsonElement? Parse(string? text, Action<string> show)
    {
        try
        {
            using var document = JsonDocument.Parse(text ?? string.Empty);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document.RootElement.Clone();
            show("The entry must be a JSON object.");
        }
        catch (JsonException error) { show("The entry is not valid JSON: " + error.Message); }
        return null;
    }

    public static Control Lines(RemoteMcpLog log)
    {
        var lines = Forms.Stack(2);
        if (log.Dropped > 0) lines.Children.Add(Forms.Text(log.Dropped + " earlier lines dropped.", "muted"));
        foreach (var line in log.Lines)
            lines.Children.Add(Forms.Text(line.Timestamp.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture) + " " + line.Level + " " + line.Text, "muted"));
        return lines;
    }
}
