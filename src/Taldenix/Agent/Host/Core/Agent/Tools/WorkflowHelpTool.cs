/*
 * Implements an agent tool that finds the help a tool group registered for the current run and
 * passes it to WorkflowHelp.Answer. SchemaFor builds the input schema. It limits group to the
 * given names when there are any and limits topic to WorkflowHelp.Topics. The parameterless
 * constructor passes no names, so group accepts any string. ExecuteAsync reads the group name,
 * matches it against context.ToolHelp, and returns an error listing the available groups when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Host.Core.Agent.Tools;

/// <summary>
/// Shows the help a tool group registered for this conversation: each tool's summary, worked examples,
/// or the next step for each error code.
/// </summary>
public sealed partial class WorkflowHelpTool : IAgentTool
{
    public string Name => "workflow_help";

    public string Description => "Shows how to use a tool group's tools in this conversation: each tool's summary (overview), worked examples (examples), or the next step for each error code (recovery).";

    public ToolEffect Effect => ToolEffect.ReadOnly;

    public ToolOutputKeep OutputKeep => ToolOutputKeep.SmallResult;

    public JsonElement InputSchema { get; }

    public static JsonElement SchemaFor(IReadOnlyList<string> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        JsonObject groupSchema = new() { ["type"] = "string" };
        // An empty list adds no enum, which leaves group as a plain string instead of emitting an
        // empty enum.
        if (groups.Count > 0)
        {
            groupSchema["enum"] = new JsonArray(groups.Select(name => (JsonNode)JsonValue.Create(name)!).ToArray());
        }

        return JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray((JsonNode)"group"),
            ["properties"] = new JsonObject
            {
                ["group"] = groupSchema,
                ["topic"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(WorkflowHelp.Topics.Select(topic => (JsonNode)JsonValue.Create(topic)!).ToArray()),
                },
            },
        });
    }

    public WorkflowHelpTool() => InputSchema = SchemaFor([]);

    public ValueTask<PrimaryInput> PrimaryInputForAsync(
        JsonElement input,
        AgentToolContext context,
        CancellationToken cancellationToken)
    {
        // The preview is the raw input JSON text, unchanged.
        return ValueTask.FromResult(new PrimaryInput(PrimaryInputKind.Preview, input.GetRawText()));
    }

    public Task<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // named is null when the input is not an object, has no group property, or group is not a
        // string.
        string? named = input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty("group", out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
        // The comparison is ordinal, so "Files" does not match "files". If two groups share a
        // name, the first one in ToolHelp wins.
        ToolGroupHelp? help = context.ToolHelp.FirstOrDefault(help => string.Equals(help.GroupName, named, StringComparison.Ordinal));
        if (help is null)
        {
            string groups = string.Join(", ", context.ToolHelp.Select(help => help.GroupName));
            // An empty ToolHelp takes precedence over a missing name. For example, with groups "a"
            // and "b" and no group given, the message is "workflow_help needs a group, one of: a,
            // b."
            string message = context.ToolHelp.Count == 0
                ? "No tool group in this run has help."
                : named is null
                    ? $"workflow_help needs a group, one of: {groups}."
                    : $"No tool group named {named} is in this run. Groups: {groups}.";
            return Task.FromResult(AgentToolResult.Error(message));
        }

        // The whole input is passed on unchanged together with the matched group's plugin and
        // generation ids.
        return Task.FromResult(WorkflowHelp.Answer(
            new ToolImplementation(help.PluginId, help.GenerationId),
            help.Content,
            context.AvailableTools,
            input));
    }
}
