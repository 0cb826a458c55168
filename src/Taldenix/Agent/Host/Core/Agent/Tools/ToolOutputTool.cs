/*
 * Returns a window of a stored tool result's text from the conversation's result store, keyed by a
 * GUID. ExecuteAsync checks for an owner, then a parsable non-empty resultId, then a store, in
 * that order. It then reads the record, turns it into text with ToolResultText, and slices it by
 * the optional offset and length. The reply puts the slice's character range before the text and
 * adds a note when the record lists omitted binary content.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent.Tools;

// tool_output reads an earlier tool result the conversation no longer carries, by the resultId its notice names.
public sealed class ToolOutputTool : IAgentTool
{
    /// <summary>
    /// This is the slice length used only when the call gives no length. An explicit larger length
    /// is not reduced to it.
    /// </summary>
    private const int MaxCharacters = 40000;

    private static readonly JsonElement Schema = ToolSchema.Parse("""
        {
          "type": "object",
          "properties": {
            "resultId": { "type": "string" },
            "characterOffset": { "type": "integer" },
            "length": { "type": "integer" }
          },
          "required": ["resultId"]
        }
        """);

    public string Name => "tool_output";

    public string Description
        => "Read the text of an earlier tool result that was cut or removed from the conversation, by the resultId its notice names.";

    public JsonElement InputSchema => Schema;

    public ToolEffect Effect => ToolEffect.ReadOnly;

    public ToolOutputKeep OutputKeep => ToolOutputKeep.Always;

    public ValueTask<PrimaryInput> PrimaryInputForAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken)
        => ValueTask.FromResult(new PrimaryInput(PrimaryInputKind.RawJson, input.GetRawText()));

    public async Task<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken)
    {
        if (context.Owner is null)
        {
            return AgentToolResult.Error("tool_output reads results of a conversation, and this call has none.");
        }

        if (!Guid.TryParse(ToolArguments.Text(input, "resultId"), out var resultId) || resultId == Guid.Empty)
        {
            return AgentToolResult.Error("tool_output needs the resultId a cut or removed result names.");
        }

        var store = context.ToolResults;
        if (store is null)
        {
            return AgentToolResult.Error("tool_output has no active conversation store.");
        }

        var stored = await store.ReadAsync(resultId, cancellationToken).ConfigureAwait(false);
        if (stored is null)
        {
            return AgentToolResult.Error($"No tool result {resultId} belongs to this conversation.");
        }

        var text = ToolResultText.Of(stored.Result);
        // The offset is clamped to 0 through text.Length. An offset of 50 on a 30-character text
        // therefore starts at 30 and gives an empty slice, reported as characters 30 to 30.
        var offset = Math.Clamp(ToolArguments.Number(input, "characterOffset") ?? 0, 0, text.Length);
        // A given length of zero or less becomes 1.
        var length = Math.Max(1, ToolArguments.Number(input, "length") ?? MaxCharacters);
        // For a 100-character text with offset 90 and length 40, Min picks 10, so the slice covers
        // characters 90 to 100.
        var slice = text.Substring(offset, Math.Min(length, text.Length - offset));
        var range = $"[Characters {offset} to {offset + slice.Length} of {text.Length}.]";
        var omission = stored.OmittedContent.Count > 0 ? "\n[Binary content of this result is not retained.]" : string.Empty;

        return AgentToolResult.Ok($"{range}\n{slice}{omission}");
    }
}
