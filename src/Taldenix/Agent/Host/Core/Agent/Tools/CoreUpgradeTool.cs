/*
 * Checks a core_upgrade call and passes it to the request delegate supplied at construction; the
 * tool does not perform the upgrade itself. ExecuteAsync needs a session owner and a source
 * invocation, trims role and version, and sends both with the owner id and invocation id, so the
 * later outcome can be matched to this call. A receipt with a refusal becomes an error result, and
 * any other receipt becomes a success that ends the turn.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent.Tools;

// core_upgrade asks the application to bring up another installed version of a core module.
//
// An upgrade replaces the very process that would carry the run to an ordinary conclusion, so the turn ends at this call and its outcome returns later as this call's tool return.
public sealed class CoreUpgradeTool(Func<CoreUpgradeAsk, CancellationToken, Task<CoreUpgradeReceipt>> request) : IAgentTool
{
    public string Name => "core_upgrade";

    public string Description =>
        "Run another installed version of a core module. Give the role, such as core.sessions, and the version. "
        + "The application replaces the module when this turn ends; the outcome arrives later as this call's tool return.";

    public JsonElement InputSchema { get; } = ToolSchema.Parse(
        """
        {"type":"object","properties":{"role":{"type":"string","minLength":1},"version":{"type":"string","minLength":1}},"required":["role","version"],"additionalProperties":false}
        """);

    public ToolEffect Effect => ToolEffect.Interacts;

    public ValueTask<PrimaryInput> PrimaryInputForAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken)
        => ValueTask.FromResult(new PrimaryInput(PrimaryInputKind.RawJson, input.GetRawText()));

    public async Task<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken)
    {
        // Both values are required because the ask carries the owner's id and the source's
        // invocation id. A call that lacks either is refused before any argument is read.
        if (context.Owner is not { } owner || context.Source is not { } source)
        {
            return AgentToolResult.Error("Only a session can request a core upgrade; its outcome returns to that session.");
        }

        // Trimming means a value made only of spaces passes the schema's minLength of 1 but still
        // counts as missing here.
        var role = ToolArguments.Text(input, "role")?.Trim();
        if (string.IsNullOrEmpty(role))
        {
            return AgentToolResult.Error("Give the core role.");
        }

        var version = ToolArguments.Text(input, "version")?.Trim();
        if (string.IsNullOrEmpty(version))
        {
            return AgentToolResult.Error("Give the version.");
        }

        var receipt = await request(new CoreUpgradeAsk(role, version, owner.Id, source.InvocationId), cancellationToken).ConfigureAwait(false);
        if (receipt.Refusal is { } refusal)
        {
            return AgentToolResult.Error(refusal);
        }

        // EndsTurn is set only on this path. Refusals and argument errors leave the turn running.
        return AgentToolResult.Ok(
            $"The application accepted the upgrade of {role} to {version}. It runs when this turn ends, " +
            "and the outcome arrives later as this call's tool return.") with { EndsTurn = true };
    }
}
