/*
 * Edits a server's tool include and exclude patterns for the chosen project and, when the server
 * has one, for every project, saving each pair through the host. Each box starts with the current
 * list joined by commas. The text of each pair at its last successful save is kept, so Dirty can
 * report unsaved edits. Save results appear in one shared notice styled as an alert or a notice.
 */
using System.Threading;
using Avalonia.Controls;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Visual inclusion and exclusion controls that write the plugin's glob lists.</summary>
internal sealed class McpToolFiltersEditor : UserControl
{
    private readonly IMcpServersHost host;
    private readonly string controlKey;
    private readonly CancellationToken lifetime;
    private readonly TextBox projectInclude = new(), projectExclude = new(), everyInclude = new(), everyExclude = new();
    private readonly Border notice = McpUi.Notice(string.Empty, false);
    /// <summary>
    /// Include and exclude text of each section at its last successful save, compared against the
    /// live boxes by Dirty.
    /// </summary>
    private string savedProject, savedEvery;

    public McpToolFiltersEditor(McpServersBinding binding, McpServerDetails server, Guid? projectId, string? projectName, Action close, CancellationToken lifetime)
    {
        this.host = binding.Host;
        this.controlKey = server.ControlKey;
        this.lifetime = lifetime;
        this.projectInclude.Text = string.Join(", ", server.ProjectFilter.Include);
        this.projectExclude.Text = string.Join(", ", server.ProjectFilter.Exclude);
        this.everyInclude.Text = string.Join(", ", server.EveryProjectFilter?.Include ?? []);
        this.everyExclude.Text = string.Join(", ", server.EveryProjectFilter?.Exclude ?? []);
        // Taken after the boxes are filled, so an editor that is opened and left alone reports not
        // dirty.
        this.savedProject = Snapshot(this.projectInclude, this.projectExclude);
        this.savedEvery = Snapshot(this.everyInclude, this.everyExclude);
        this.notice.IsVisible = false;
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(McpUi.Heading("Choose tools for " + server.Name, 3));
        stack.Children.Add(McpUi.Text("Enter exact tool names, or patterns where * matches any characters, separated by commas or spaces. An empty include list offers every tool. Exclude always wins, and a project filter cannot offer a tool the every-project filter excludes.", "muted"));
        stack.Children.Add(this.notice);
        // The project section appears only when a project is chosen and the every-project section
        // only when the server has that filter, so either may be absent.
        if (projectId is { } project)
        {
            stack.Children.Add(McpUi.Heading(projectName ?? "", 5));
            stack.Children.Add(McpUi.Field("Include", this.projectInclude));
            stack.Children.Add(McpUi.Field("Exclude", this.projectExclude));
            stack.Children.Add(McpUi.Row(McpUi.Button("Save project filter", "secondary", () => _ = this.SaveAsync(project, this.projectInclude, this.projectExclude), "sm", true)));
        }
        if (server.EveryProjectFilter is not null)
        {
            stack.Children.Add(McpUi.Heading("Every project", 5));
            stack.Children.Add(McpUi.Field("Include", this.everyInclude)); stack.Children.Add(McpUi.Field("Exclude", this.everyExclude));
            stack.Children.Add(McpUi.Row(McpUi.Button("Save every-project filter", "secondary", () => _ = this.SaveAsync(null, this.everyInclude, this.everyExclude), "sm", true)));
        }
        stack.Children.Add(McpUi.Row(McpUi.Button("Done", "ghost", close, "sm", true)));
        this.Content = new ScrollViewer { Content = stack };
    }

    public bool Dirty => Snapshot(this.projectInclude, this.projectExclude) != this.savedProject || Snapshot(this.everyInclude, this.everyExclude) != this.savedEvery;
    private static string Snapshot(TextBox include, TextBox exclude) => include.Text + "\n" + exclude.Text;

    private async Task SaveAsync(Guid? project, TextBox include, TextBox exclude)
    {
        // Captured before the await, so text typed while the save runs is not recorded as saved
        // and still counts as dirty.
        var attempted = Snapshot(include, exclude);
        CommandResult result;
        // Cancellation from the editor's lifetime ends quietly without touching the UI; any other
        // failure is logged and shown as a failed result.
        try { result = await this.host.SaveFilterAsync(this.controlKey, project, new(McpToolFilterRule.Parse(include.Text), McpToolFilterRule.Parse(exclude.Text)), this.lifetime); }
        catch (OperationCanceledException) when (this.lifetime.IsCancellationRequested) { return; }
        catch (Exception exception) { this.host.LogFailure("saving the tool filters", exception); result = new(false, "Failed while saving the tool filters: " + exception.Message); }
        if (result.Succeeded)
        {
            // A null project means the every-project pair was saved.
            if (project is null) this.savedEvery = attempted;
            else this.savedProject = attempted;
        }
        this.notice.Child = McpUi.Text(result.Message ?? "", null);
        this.notice.Classes.Set("mcp-alert", !result.Succeeded); this.notice.Classes.Set("mcp-notice", result.Succeeded);
        // The notice stays hidden when the result has no message, whether it succeeded or not.
        this.notice.IsVisible = result.Message is not null;
    }
}
