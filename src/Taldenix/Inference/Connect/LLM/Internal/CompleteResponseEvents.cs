using Taldenix.Inference.Common.LLM;
using System.Collections.Generic;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Expands a finished response into the same ordered event vocabulary a
/// true stream produces - reasoning, visible text, refusal, each tool
/// call, then completion. Observers and trace tails replay these through
/// ordinary event handling. The deltas are synthesized: they drive the
/// materializer and trace rendering, and the completed result carries the
/// authoritative payloads.
/// </summary>
internal static class CompleteResponseEvents
{
    /// <summary>
    /// The post-SSE tail of a finished response, shared by every provider:
    /// reasoning, visible text, refusal, each tool call, then completion.
    /// The OpenAI family's non-SSE wire deltas are synthesized here too, so
    /// a native peer consumes the identical vocabulary a SSE peer emits
    /// live.
    /// </summary>
    public static IEnumerable<LlmStreamEvent> From(
        LlmChatResult result,
        IReadOnlyList<LlmReasoningText> reasoning)
    {
        // Blocks are replayed in list order, and an empty block yields no event, so a reasoning
        // delta never carries an empty string.
        foreach (var block in reasoning)
        {
            if (block.Text.Length > 0)
            {
                yield return new LlmReasoningDeltaEvent(block.Text, block.IsSummary);
            }
        }

        // Null and empty text both emit nothing; visible text is sent as one delta rather than
        // split into chunks.
        if (!string.IsNullOrEmpty(result.Text))
        {
            yield return new LlmTextDeltaEvent(result.Text);
        }

        // A refusal identical to the visible text (ordinal comparison) is skipped, so the same
        // words are not replayed twice under two event kinds.
        if (!string.IsNullOrEmpty(result.Refusal)
            && !string.Equals(result.Refusal, result.Text, StringComparison.Ordinal))
        {
            yield return new LlmRefusalDeltaEvent(result.Refusal);
        }

        for (var index = 0; index < result.ToolCalls.Count; index++)
        {
            switch (result.ToolCalls[index])
            {
                // Shell calls are matched before the general tool-call case and replayed as a
                // snapshot rather than the result's own instance.
                case LlmShellCall call:
                    yield return new LlmShellCallEvent((LlmShellCall)ClientTools.Snapshot(call));
                    break;

                case LlmToolCall call:
                    // The non-SSE wire's function_call item carries the
                    // same three moments the SSE lifecycle exposes one by
                    // one; synthesized here so a native peer reports the
                    // identical vocabulary.
                    yield return new LlmToolCallStartedEvent(call.Id, call.Name, index);
                    // With empty arguments only the start and completion events are sent, never an
                    // empty arguments delta.
                    if (call.ArgumentsJson.Length > 0)
                    {
                        yield return new LlmToolCallArgumentsDeltaEvent(call.Id, call.ArgumentsJson);
                    }
                    yield return new LlmToolCallCompletedEvent(call);
                    break;

                default:
                    // Any other call type stops the replay here, after the earlier events have
                    // already been yielded to the consumer.
                    throw new NotSupportedException("Unknown client tool call.");
            }
        }

        // Completion is always last and carries the full result.
        yield return new LlmChatCompletionEvent(result);
    }
}
