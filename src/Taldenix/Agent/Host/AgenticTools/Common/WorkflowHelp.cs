/*
 * Registers workflow help read from an assembly and answers help requests for one tool group.
 * Answer validates the JSON input and picks a topic, defaulting to overview. It then fills a
 * ToolResultBuilder capped at 32768 with the group's tool inventory, plus examples or recovery
 * text for that topic. Every entry goes through TryAddUnit first, and each loop stops at the first
 * refusal, so the data arrays hold only entries the budget accepted.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

public static class WorkflowHelp
{
    public const string ToolId = "workflow_help";

    /// <summary>
    /// The only accepted topics, compared ordinally, so "Overview" is refused; the message in
    /// Answer names the same three by hand.
    /// </summary>
    public static IReadOnlyList<string> Topics { get; } = ["overview", "examples", "recovery"];

    public static ValueTask<IPluginRegistration> RegisterAsync(
        IPluginToolRegistry tools,
        string groupName,
        Assembly assembly,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // Help is registered under the fixed kind "workflow", with content read from the given
        // assembly.
        return tools.RegisterHelpAsync("workflow", groupName, WorkflowHelpContent.Read(assembly), cancellationToken);
    }

    public static AgentToolResult Answer(
        ToolImplementation group,
        WorkflowHelpContent content,
        IReadOnlyList<AvailableAgentTool> availableTools,
        JsonElement input)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(availableTools);
        var target = "overview";
        // Arrays, strings and a JSON null are refused, with "request" as the result target.
        if (input.ValueKind != JsonValueKind.Object)
        {
            return Refused(group, availableTools, "request", ToolErrors.InvalidInput("request", "must be a JSON object"));
        }

        if (input.TryGetProperty("topic", out var topic))
        {
            // A topic that is present but JSON null is refused rather than treated as absent.
            if (topic.ValueKind is not JsonValueKind.String || !Topics.Contains(topic.GetString(), StringComparer.Ordinal))
            {
                // The refusal target is the topic string when it is non-empty, otherwise its raw
                // JSON: 42 gives "42" and "" gives the two quote characters.
                var id = topic.ValueKind is JsonValueKind.String ? topic.GetString() is { Length: > 0 } text ? text : topic.GetRawText() : topic.GetRawText();
                return Refused(group, availableTools, id, ToolErrors.InvalidInput("topic", "must be overview, examples or recovery"));
            }

            target = topic.GetString()!;
        }

        // The same 32768 budget applies to refusals; the target names the chosen topic.
        var builder = new ToolResultBuilder(group, availableTools, target, 32768);
        builder.Data["topic"] = target;
        var tools = GroupTools.From(availableTools, group);
        var inventory = new JsonArray();
        // The inventory is built for every topic, and a summary from the help content replaces the
        // tool's own description.
        foreach (var tool in tools.Tools)
        {
            var summary = content.Summaries.TryGetValue(tool.ToolId, out var text) ? text : tool.Description;
            // Once a tool line does not fit, that tool and all later ones are left out.
            if (!builder.TryAddUnit($"{tool.ProviderName}: {summary}"))
            {
                break;
            }

            inventory.Add(new JsonObject
            {
                ["name"] = tool.ProviderName,
                ["toolId"] = tool.ToolId,
                ["effect"] = Effect(tool.Effect),
                ["summary"] = summary,
            });
        }

        builder.Data["tools"] = inventory;
        var examples = new JsonArray();
        if (target == "examples")
        {
            foreach (var example in content.Examples)
            {
                // The names line up with the steps by index and are reused when writing each step.
                var names = example.Steps.Select(step => tools.ProviderName(step.Tool)).ToArray();
                // An example with any step whose tool has no provider name
                // in this group is skipped whole.
                if (names.Any(name => name is null))
                {
                    continue;
                }

                // Only this text counts against the budget; the JSON steps built alongside it are
                // dropped if it does not fit.
                var text = new StringBuilder($"Example {example.Scenario}: {example.Title}");
                var steps = new JsonArray();
                for (var index = 0; index < example.Steps.Count; index++)
                {
                    var step = example.Steps[index];
                    // Steps are numbered from 1, so index 0 prints "Step 1".
                    text.Append('\n').Append("Step ").Append(index + 1).Append(": ").Append(names[index]).Append(' ').Append(JsonNodes.Compact(step.Input));
                    text.Append('\n').Append("Result: ").Append(JsonNodes.Compact(step.Result));
                    if (step.Note is { } note)
                    {
                        text.Append('\n').Append("Note: ").Append(note);
                    }

                    steps.Add(new JsonObject
                    {
                        ["tool"] = names[index],
                        ["input"] = JsonNode.Parse(step.Input.GetRawText()),
                        ["result"] = JsonNode.Parse(step.Result.GetRawText()),
                        ["note"] = step.Note,
                    });
                }

                // Each example is one unit: if it does not fit, it and every later example are
                // left out, not trimmed.
                if (!builder.TryAddUnit(text.ToString()))
                {
                    break;
                }

                examples.Add(new JsonObject { ["scenario"] = example.Scenario, ["title"] = example.Title, ["steps"] = steps });
            }
        }

        // The examples key is always present, and stays an empty array unless the topic is
        // examples.
        builder.Data["examples"] = examples;
        var recovery = new JsonArray();
        if (target == "recovery")
        {
            foreach (var code in content.Codes)
            {
                // The null-forgiving operator assumes every code in the content resolves through
                // RecoveryFor; the text is rendered against this group's tools.
                var text = RecoveryFor(code)!.Render(tools);
                if (!builder.TryAddUnit($"{code}: {text}"))
                {
                    break;
                }

                recovery.Add(new JsonObject { ["code"] = code, ["recovery"] = text });
            }
        }

        builder.Data["recovery"] = recovery;
        return builder.Build();
    }

    /// <summary>
    /// Builds a result that carries only the diagnostic and no data fields.
    /// </summary>
    private static AgentToolResult Refused(
        ToolImplementation group,
        IReadOnlyList<AvailableAgentTool> availableTools,
        string target,
        ToolDiagnostic problem)
    {
        var builder = new ToolResultBuilder(group, availableTools, target, 32768) { Diagnostic = problem };
        return builder.Build();
    }

    /// <summary>
    /// ToolErrors is checked first, so a code known to both sources takes its recovery; a code in
    /// neither gives null.
    /// </summary>
    internal static ToolText? RecoveryFor(string code) => ToolErrors.Find(code)?.Recovery ?? HostUpgradeKinds.FindCode(code)?.Recovery;

    /// <summary>
    /// Any ToolEffect value without a case here throws, which aborts building the inventory.
    /// </summary>
    private static string Effect(ToolEffect effect) => effect switch
    {
        ToolEffect.ReadOnly => "read-only",
        ToolEffect.Writes => "writes",
        ToolEffect.Executes => "executes",
        _ => throw new ArgumentOutOfRangeException(nameof(effect)),
    };
}
