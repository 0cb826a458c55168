/*
 * Records, under one lock, the ordered text and tool-call steps of one assistant response, along
 * with results from host tools and results seen from provider tools. `Messages` replays the steps
 * recorded since the last compaction and groups consecutive host calls into an assistant message
 * followed by a user message carrying their results. Provider tool calls are written inline as
 * bracketed text instead.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using System.Text;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>An ordered assistant and host-tool trace for one chat request.</summary>
internal sealed class NativeTranscript(LlmChatMessage input)
{
    private readonly Lock guard = new();
    private readonly List<Step> steps = [];
    private readonly Dictionary<string, LlmToolCall> hostCalls = [];
    private readonly Dictionary<string, LlmToolOutput> results = [];
    private readonly Dictionary<string, LlmToolOutput> observed = [];
    private (LlmAgentContext Context, string TurnId)? compaction;
    private int compactedAt;
    private bool inputCompacted;

    public void Compacted(LlmAgentContext context, string turnId)
    {
        using var locked = guard.EnterScope();
        compaction = (context, turnId);
        // `Messages` skips every step recorded before this point.
        compactedAt = steps.Count;
        // When the compacted context already holds entries for this turn, the original input
        // message is left out of `Messages`.
        inputCompacted = context.Entries.Any(entry => entry.TurnId == turnId);
    }
    public (LlmAgentContext Context, string TurnId)? Compaction
    {
        get { using var locked = guard.EnterScope(); return compaction; }
    }

    public void Text(string text)
    {
        // Empty text adds no step.
        if (text.Length == 0) return;
        // `ResultsBefore` stores how many host results had arrived when the step was recorded;
        // `Messages` uses it to split call batches.
        using (guard.EnterScope()) steps.Add(new Step(text, null, null, results.Count));
    }

    public void Tool(string callId, string name, JsonElement arguments)
    {
        using var locked = guard.EnterScope();
        // A repeated call id is ignored, so each call keeps its first position.
        if (steps.Any(step => step.CallId == callId)) return;
        steps.Add(new Step(null, callId, (name, arguments.GetRawText()), results.Count));
    }

    public void HostCall(LlmAgentToolCall call)
    {
        using var locked = guard.EnterScope();
        // The call is stored under its id, but a step is added only if `Tool` has not already
        // recorded one, which keeps the original ordering.
        hostCalls[call.CallId] = new LlmToolCall(call.CallId, call.Name, call.Arguments.GetRawText());
        if (!steps.Any(step => step.CallId == call.CallId)) steps.Add(new Step(null, call.CallId,
            (call.Name, call.Arguments.GetRawText()), results.Count));
    }

    public void HostResult(string callId, LlmToolOutput output)
    {
        // A later result for the same call id replaces the earlier one.
        using (guard.EnterScope()) results[callId] = output;
    }

    public void ProviderResult(string callId, LlmToolOutput output)
    {
        using (guard.EnterScope()) observed[callId] = output;
    }

    public IReadOnlyList<LlmChatMessage> Messages()
    {
        using var locked = guard.EnterScope();
        List<LlmChatMessage> messages = compaction is not null && inputCompacted
            ? [] : [input];
        StringBuilder text = new();
        List<LlmToolCall> calls = [];
        int nextResult = 0;
        foreach (Step step in steps.Skip(compactedAt))
        {
            // This closes a batch once results have arrived since its first call. For example,
            // calls A and B are recorded with 0 results, A's result then arrives, and a later step
            // with `ResultsBefore` 1 flushes A and B.
            if (calls.Count > 0 && step.ResultsBefore > nextResult) Flush();
            if (step.Text is not null) Add(step.Text);
            else if (hostCalls.TryGetValue(step.CallId!, out LlmToolCall? call))
            { if (calls.Count == 0) nextResult = step.ResultsBefore; calls.Add(call); }
            else Add(observed.TryGetValue(step.CallId!, out LlmToolOutput? output)
                ? $"[provider tool {step.Tool!.Value.Name} {step.Tool.Value.Arguments} {(output.IsError ? "failed" : "returned")}: {Text(output)}]"
                : $"[provider tool {step.Tool!.Value.Name} {step.Tool.Value.Arguments}]");
        }
        Flush();
        return messages;

        void Flush()
        {
            if (text.Length == 0 && calls.Count == 0) return;
            messages.Add(new LlmChatMessage("assistant", text.ToString())
            { ToolCalls = [.. calls] });
            // A call with no delivered result gets an error output, so every call in the batch is
            // paired with a result.
            if (calls.Count > 0) messages.Add(new LlmChatMessage("user", string.Empty)
            { ToolResults = [.. calls.Select(call => new LlmToolResult(call.Id,
                results.TryGetValue(call.Id, out LlmToolOutput? output) ? output
                : LlmToolOutput.FromText("No result was delivered for this call.", true)))] });
            text.Clear(); calls.Clear();
        }

        void Add(string value)
        { if (text.Length > 0) text.Append('\n'); text.Append(value); }
    }

    /// <summary>
    /// Flattens the output parts into lines, showing a resource's URI when it has no text and only
    /// the media type for binary content.
    /// </summary>
    private static string Text(LlmToolOutput output) => string.Join("\n",
        output.Parts.Select(part => part switch
        {
            LlmToolOutputText text => text.Text,
            LlmToolOutputResource resource => resource.Text ?? "(resource " + resource.Uri + ")",
            LlmToolOutputBinary binary => "(" + binary.MediaType + " content)",
            _ => "(content)"
        }));

    /// <summary>
    /// A step holds either `Text`, or a `CallId` with its tool name and raw JSON arguments.
    /// </summary>
    private sealed record Step(string? Text, string? CallId,
        (string Name, string Arguments)? Tool, int ResultsBefore);
}
