/*
 * These tests list and run the built-in tools through one BuiltInTools over the default registry.
 * Which tools are listed depends on the permission mode and on the help groups in
 * ToolContextFacts. workflow_help answers only for groups that the invocation's AgentToolContext
 * carries.
 */
using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.HostCore;

/// <summary>core.tools: the built-in tools listed and run through BuiltInTools over the default registry.</summary>
public sealed class CoreToolsTests
{
    /// <summary>
    /// One instance is shared by every test. The tests only list and invoke tools and never change
    /// it.
    /// </summary>
    private static readonly BuiltInTools Tools = new(ToolRegistry.Default());

    [Fact]
    public async Task WorkflowHelpIsListedForHelpGroupsAndAnswersForTheNamedGroup()
    {
        var bare = await Tools.ListToolsAsync(new ToolContextFacts(PermissionMode.Default));
        // With no help groups, only tool_output is listed.
        Assert.Equal(["tool_output"], bare.Tools.Select(tool => tool.Name));

        var listed = await Tools.ListToolsAsync(new ToolContextFacts(PermissionMode.Default) { HelpGroups = ["Logs"] });
        var help = listed.Find("workflow_help")!;
        // The input schema of workflow_help limits "group" to the listed help groups, so its enum
        // starts with "Logs".
        Assert.Equal("Logs", help.InputSchema.GetProperty("properties").GetProperty("group").GetProperty("enum")[0].GetString());

        var content = WorkflowHelpContent.Parse("""{"tools":{"diagnostic_logs":"Read log events."},"examples":[],"codes":[]}""");
        var context = new AgentToolContext("/tmp", [])
        {
            ToolHelp = [new ToolGroupHelp("Logs", "taldenix.diagnostic.logs", Guid.NewGuid(), content)],
        };
        // The group name given in the arguments is matched against the ToolHelp entries of the
        // context.
        var answered = await Tools.InvokeAsync(new ToolInvocation("workflow_help", Json("""{"group":"Logs"}"""), context));
        Assert.Equal(ToolExecutionDisposition.Completed, answered.Disposition);
        Assert.False(answered.Result.Failed);

        // "Git" is not among the context's groups, so the call returns a failed result with an
        // explanation.
        var unknownGroup = await Tools.InvokeAsync(new ToolInvocation("workflow_help", Json("""{"group":"Git"}"""), context));
        Assert.True(unknownGroup.Result.Failed);
        Assert.Contains("No tool group named Git", Text(unknownGroup.Result));
    }

    [Fact]
    public async Task PlanModeAndUnknownNamesGetNoTool()
    {
        var plan = await Tools.ListToolsAsync(new ToolContextFacts(PermissionMode.Plan) { HelpGroups = ["Logs"] });
        // In plan mode every listed tool has the Inspect or ReadOnly effect.
        Assert.All(plan.Tools, tool => Assert.Contains(tool.Effect, new[] { ToolEffect.Inspect, ToolEffect.ReadOnly }));

        // An unknown tool name gives a Failure disposition, and the message names the tool and the
        // mode.
        var missing = await Tools.InvokeAsync(new ToolInvocation("rm_everything", Json("{}"), new AgentToolContext("/tmp", [])));
        Assert.Equal(ToolExecutionDisposition.Failure, missing.Disposition);
        Assert.Equal("There is no tool named rm_everything available in this mode.", Text(missing.Result));
    }

    /// <summary>
    /// Clone makes the element independent of the parsed document.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Joins only the text parts of a result's content and skips the other kinds.
    /// </summary>
    private static string Text(AgentToolResult result) =>
        string.Concat(result.Content.OfType<ToolTextContent>().Select(content => content.Text));
}
