/*
 * Turns function-call items from a Responses-style event stream into tool-call stream events, with
 * each start and each completion emitted at most once per call id. An added item registers its
 * call under its output index. Argument deltas carry only that index and are routed to the call
 * registered there. A done item completes the call. CompleteMissing runs over the final call list
 * and emits whatever start, argument or completion events the stream did not produce, using the id
 * sets to avoid duplicates.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using static Taldenix.Inference.Connect.LLM.Internal.ClientTools;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class OpenAiToolCallStream
{
    /// <summary>
    /// Deltas identify their call only by output index, so they are resolved through this map; an
    /// index that was never registered cannot be resolved.
    /// </summary>
    private readonly Dictionary<int, LlmToolCall> _callsByIndex = new();
    private readonly HashSet<string> _started = new(StringComparer.Ordinal);
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds ids that already had argument text emitted, so CompleteMissing does not resend the
    /// full argument JSON for them.
    /// </summary>
    private readonly HashSet<string> _argumentsObserved = new(StringComparer.Ordinal);

    public IReadOnlyList<LlmStreamEvent> ObserveAdded(JsonElement root)
    {
        if (!root.TryGetProperty("item", out var item) ||
            LlmJson.GetString(item, "type") != "function_call" ||
            !OpenAiResponsesTools.TryReadToolCall(item, false, out var raw) ||
            raw is not LlmToolCall call)
            return [];
        // Without output_index the next free slot is assumed, so after two registered calls the
        // index becomes 2.
        var index = LlmJson.GetInt(root, "output_index") ?? _callsByIndex.Count;
        _callsByIndex[index] = call;
        // Seeing the same id again updates the map but emits no second start event.
        return _started.Add(call.Id)
            ? new LlmStreamEvent[] { new LlmToolCallStartedEvent(call.Id, call.Name, index) }
            : [];
    }

    public IReadOnlyList<LlmStreamEvent> ObserveArgumentsDelta(JsonElement root)
    {
        var index = LlmJson.GetInt(root, "output_index");
        var text = LlmJson.GetString(root, "delta") ?? string.Empty;
        // Deltas that lack an index, are empty, or arrive before their added item are dropped
        // silently.
        if (index is null || text.Length == 0 || !_callsByIndex.TryGetValue(index.Value, out var call))
            return [];
        _argumentsObserved.Add(call.Id);
        return new LlmStreamEvent[] { new LlmToolCallArgumentsDeltaEvent(call.Id, text) };
    }

    public IReadOnlyList<LlmStreamEvent> ObserveDone(JsonElement root)
    {
        if (!root.TryGetProperty("item", out var item) ||
            LlmJson.GetString(item, "type") != "function_call" ||
            !OpenAiResponsesTools.TryReadToolCall(item, false, out var raw) ||
            raw is not LlmToolCall call)
            return [];
        var index = LlmJson.GetInt(root, "output_index") ?? _callsByIndex.Count;
        var events = new List<LlmStreamEvent>(2);
        // If the added event was never seen, the done item still yields a start event before the
        // completion.
        if (_started.Add(call.Id))
            events.Add(new LlmToolCallStartedEvent(call.Id, call.Name, index));
        if (_completed.Add(call.Id))
            events.Add(new LlmToolCallCompletedEvent(call));
        return events;
    }

    public IReadOnlyList<LlmStreamEvent> CompleteMissing(
        IReadOnlyList<LlmClientToolCall> calls,
        bool emitMissingArguments = false)
    {
        var events = new List<LlmStreamEvent>();
        for (var index = 0; index < calls.Count; index++)
            switch (calls[index])
            {
                // Shell calls get a single snapshot event, with no start or argument events.
                case LlmShellCall native:
                    if (_completed.Add(native.Id))
                        events.Add(new LlmShellCallEvent((LlmShellCall)Snapshot(native)));
                    break;
                case LlmToolCall call:
                    if (_started.Add(call.Id))
                    {
                        // Here the start index is the position in the final call list, not an
                        // output_index.
                        events.Add(new LlmToolCallStartedEvent(call.Id, call.Name, index));
                        // A call first started here gets its whole argument JSON as a single
                        // delta.
                        if (call.ArgumentsJson.Length > 0 && _argumentsObserved.Add(call.Id))
                            events.Add(new LlmToolCallArgumentsDeltaEvent(call.Id, call.ArgumentsJson));
                    }

                    // A call the stream started but sent no deltas for gets its full arguments
                    // only when emitMissingArguments is true.
                    if (emitMissingArguments && call.ArgumentsJson.Length > 0 && _argumentsObserved.Add(call.Id))
                        events.Add(new LlmToolCallArgumentsDeltaEvent(call.Id, call.ArgumentsJson));
                    if (_completed.Add(call.Id))
                        events.Add(new LlmToolCallCompletedEvent(call));
                    break;
                default:
                    throw new NotSupportedException("Unknown client tool call.");
            }

        return events;
    }
}
