using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class ClaudeStreamUsage
{
    // Within one response the CLI reports each API call's usage in the stream (message_start
    // carries its initial usage, message_delta its later cumulative reports), so usage is tracked
    // per message and each call counts once.
    private readonly bool _enabled;
    /// <summary>
    /// Shared across retries through Next, so a message counted by an earlier attempt is skipped by
    /// later ones.
    /// </summary>
    private readonly ISet<string>? _accountedCalls;
    private readonly Dictionary<string, Call> _calls = new(StringComparer.Ordinal);
    private readonly UsageDeltas _deltas;
    private Call? _current;
    private bool _ignoreCurrent;
    private bool _finished;

    public ClaudeStreamUsage(bool enabled, ISet<string>? accountedCalls = null)
    {
        _enabled = enabled;
        _accountedCalls = accountedCalls;
        _deltas = new UsageDeltas(_enabled);
    }

    // Folds one stdout event into the response so far and yields the usage delta it produced, if
    // any. A message identity keeps a retransmitted message from being counted twice.
    public LlmUsageDeltaEvent? Observe(JsonElement root)
    {
        // Subagent events (with parent_tool_use_id) and replays are excluded so only this turn's
        // own calls count.
        if (_finished
            || LlmJson.GetString(root, "type") != "stream_event"
            || LlmJson.GetString(root, "parent_tool_use_id") is not null
            || (root.TryGetProperty("isReplay", out var replay) && replay.ValueKind == JsonValueKind.True)
            || LlmJson.GetObject(root, "event") is not JsonElement @event)
        {
            return null;
        }

        switch (LlmJson.GetString(@event, "type"))
        {
            case "message_start":
                if (LlmJson.GetObject(@event, "message") is not JsonElement message)
                {
                    throw new JsonException("Claude usage has no message identity.");
                }

                var id = LlmJson.GetString(message, "id")
                    ?? throw new JsonException("Claude usage has no message identity.");
                if (string.IsNullOrWhiteSpace(id))
                {
                    throw new JsonException("Claude usage has an empty message identity.");
                }

                // A message seen earlier in this attempt resumes tracking; it is ignored only if
                // it already completed.
                if (_calls.TryGetValue(id, out _current))
                {
                    _ignoreCurrent = _current.Complete;
                    return null;
                }

                // Add returns false when an earlier attempt already counted this id, so the whole
                // message is ignored.
                _ignoreCurrent = _accountedCalls is not null && !_accountedCalls.Add(id);
                if (_ignoreCurrent)
                {
                    return null;
                }

                _current = new Call();
                _calls.Add(id, _current);
                if (LlmJson.GetObject(message, "usage") is JsonElement start)
                {
                    _current.Report(start, start: true);
                }
                break;
            case "message_delta":
                // Deltas for an ignored message, or without usage, change nothing.
                if (_ignoreCurrent
                    || LlmJson.GetObject(@event, "usage") is not JsonElement delta)
                {
                    return null;
                }

                if (_current is null)
                {
                    throw new JsonException("Claude usage arrived before its message start.");
                }

                if (_current.Complete)
                {
                    // Replays and recoveries retransmit a completed message whose final output_tokens
                    // the earlier message_delta already reported; reading the report again would
                    // count the same usage twice.
                    return null;
                }

                _current.Report(delta, start: false);
                break;
            case "message_stop":
                if (_current is not null)
                {
                    // A response that stops without message_stop (a cancelled or failed stream)
                    // stays incomplete, so a recovery may complete the call later.
                    _current.Complete = true;
                }
                return null;
            default:
                return null;
        }

        // The total sums every call in this attempt, and the delta source emits only the change
        // since the previous total. Example: calls at 100 and 40 tokens, then the second reaches
        // 60, giving a total of 160 and a delta of 20.
        LlmUsage? total = null;
        var first = true;
        foreach (var call in _calls.Values)
        {
            total = UsageTotals.Add(total, call.Usage, first);
            first = false;
        }

        return _deltas.Next(total);
    }

    // Ends the stream for usage purposes, so events emitted after the turn do not count.
    public void Finish() => _finished = true;

    /// <summary>
    /// Usage of the most recently started message, not the response total.
    /// </summary>
    public LlmUsage? Last => _current?.Usage;

    // A retry starts fresh per-call tracking while sharing the message identities already counted.
    public ClaudeStreamUsage Next() =>
        new(_enabled, _accountedCalls);

    private sealed class Call
    {
        private int? _input;
        private int? _output;
        private int? _cached;
        private int? _written;

        public bool Complete { get; set; }

        public LlmUsage? Usage =>
            AnthropicUsage.Create(_input, _output, _cached, _written);

        public void Report(JsonElement usage, bool start)
        {
            // Each report carries cumulative values, so a field replaces the stored one, and an
            // absent field keeps the earlier value.
            _input = LlmJson.GetInt(usage, "input_tokens") ?? _input;
            _cached = LlmJson.GetInt(usage, "cache_read_input_tokens") ?? _cached;
            _written = LlmJson.GetInt(usage, "cache_creation_input_tokens") ?? _written;
            if (!start)
            {
                // message_start reports a placeholder output count that would count a stream
                // cancelled during its first seconds as its buffered tokens once a recovery
                // completed the message.
                _output = LlmJson.GetInt(usage, "output_tokens") ?? _output;
            }
        }
    }

    /// <summary>
    /// Reads the usage from a final result object; returns null when it has no usage object.
    /// </summary>
    public static LlmUsage? ReadFinal(JsonElement root)
    {
        if (LlmJson.GetObject(root, "usage") is not JsonElement usage)
        {
            return null;
        }

        return AnthropicUsage.Create(
            LlmJson.GetInt(usage, "input_tokens"),
            LlmJson.GetInt(usage, "output_tokens"),
            LlmJson.GetInt(usage, "cache_read_input_tokens"),
            LlmJson.GetInt(usage, "cache_creation_input_tokens"));
    }
}
