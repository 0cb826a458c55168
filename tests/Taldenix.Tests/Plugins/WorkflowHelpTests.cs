using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class WorkflowHelpTests
{
    /// <summary>
    /// workflow_help from the host's compiled tools answers with the summaries a tool group registered (the build tool's
    /// workflow-help.json) for that group's tools in this run, and names the run's groups when asked for another.
    /// </summary>
    [Fact]
    public async Task WorkflowHelpListsTheGroupsToolsWithItsRegisteredSummaries()
    {
        var tool = ToolRegistry.Default().Find("workflow_help", PermissionMode.Workspace)!;
        var generation = Guid.NewGuid();
        var help = WorkflowHelpContent.Parse(WorkflowHelpContent.Read(typeof(Taldenix.Agent.Plugins.BuildTool.BuildToolPlugin).Assembly));
        var context = new AgentToolContext("/work", []) with
        {
            ToolHelp = [new ToolGroupHelp("Build runs", "taldenix.build-tool", generation, help)],
            AvailableTools = [new AvailableAgentTool("build_list", "taldenix.build-tool", generation, "build_list", "workflow", "default", "Lists actions.", ToolEffect.ReadOnly)],
        };

        var answer = await tool.ExecuteAsync(JsonElement.Parse("""{"group":"Build runs"}"""), context, CancellationToken.None);
        Assert.False(answer.Failed);
        Assert.Contains("List the named build actions of a workspace", answer.StructuredContent!.Value.GetRawText());

        var other = await tool.ExecuteAsync(JsonElement.Parse("""{"group":"Git"}"""), context, CancellationToken.None);
        Assert.True(other.Failed);
        Assert.Contains("Groups: Build runs", ((ToolTextContent)other.Content[0]).Text);
    }
}
