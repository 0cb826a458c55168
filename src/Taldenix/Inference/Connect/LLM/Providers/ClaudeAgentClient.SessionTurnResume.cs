/*
 * Runs one agent turn on a resident CLI child process and streams the turn's events back to the
 * caller. The request is snapshotted and its input serialized up front, then the per-session turn
 * gate is taken without waiting. Model, flag and thinking-display control requests go out next. A
 * HostTurn is then registered in the shared written list under the route lock before the user
 * message is written as one JSON line. Events are read from that turn's channel until a completed
 * event arrives or the channel ends, and the finally block abandons any unfinished turn and always
 * releases the gate.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient : ILlmAgentResumeClient
{
    /// <summary>
    /// One resident headless CLI process. A turn holds the per-session turn gate from first action to terminal event,
    /// so the single agent process never sees parallel turns.
    /// </summary>
    private sealed partial class ClaudeAgentSession : ILlmAgentSession
    {
        public async IAsyncEnumerable<LlmAgentEvent> ResumeTurnAsync(
            LlmAgentTurnRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            request = ClientTools.Snapshot(request);
            // The serialized result is discarded, so anything this call throws surfaces before the
            // gate is taken and before anything is sent.
            SerializeInput(request.Input, []);
            // One turn never waits behind another: the transcript is ordered and a second message while generating
            // would only interleave half-turns into a conversation the child did not plan.
            if (!_turnGate.Wait(0, cancellationToken)) throw new InvalidOperationException("The session is running or paused.");

            HostTurn? turn = null;
            // Set true on every normal ending, meaning finally has nothing to abandon; it stays
            // false when the caller stops enumerating early or an exception escapes.
            var abandoned = false;
            try
            {
                // With no input, no attachments and no opening context, the turn is answered
                // locally with a fresh id and never reaches the child process.
                if (request.Input.Count == 0 && request.Attachments.Count == 0 && _openingContext is null)
                {
                    var emptyTurnId = Guid.NewGuid().ToString();
                    yield return new LlmAgentTurnStartedEvent(ThreadId, emptyTurnId);
                    abandoned = true;
                    yield return new LlmAgentTurnCompletedEvent(ThreadId, emptyTurnId, LlmAgentCompletionReason.Completed);
                    yield break;
                }
                string? selectedModelId;
                // The selected model is read under the route lock because the model switch below
                // writes it under the same lock.
                lock (_route)
                {
                    selectedModelId = _selectedModelId;
                }
                // A model named on the request overrides the session's selected model for both the
                // capability lookup and the reasoning mapping.
                var capabilities = ClaudeCliLlmClient.ResolveCapabilities(_connection, request.ModelId ?? selectedModelId);
                var reasoning = ClaudeCliLlmClient.MapReasoning(
                    _connection, request.ModelId ?? selectedModelId, request.ReasoningLevel);

                var (content, warning) = await PrepareInputAsync(request, selectedModelId, capabilities, cancellationToken);
                var sharedFlags = new JsonObject
                {
                    ["showThinkingSummaries"] = capabilities.SupportsReasoningText != InferenceSupport.Unsupported
                };
                // The effort level is sent only when the reasoning level maps to a value;
                // otherwise the key is left out of the flags.
                if (reasoning is { } level) sharedFlags["effortLevel"] = LlmReasoningEffort.Word(level);

                var providerTurnId = Guid.NewGuid().ToString();
                turn = new HostTurn(providerTurnId, new ClaudeStreamUsage(
                    capabilities.SupportsUsageDeltas != InferenceSupport.Unsupported, _accountedCalls),
                    capabilities.SupportsReasoningText != InferenceSupport.Unsupported) { OutputSchema = request.OutputSchema };
                // For example, with "a" selected and "b" requested, set_model goes out and "b"
                // becomes selected, so a later request with no model also uses "b".
                if (!string.IsNullOrWhiteSpace(request.ModelId)
                    && !string.Equals(request.ModelId, selectedModelId, StringComparison.Ordinal))
                {
                    _ = await SendControlRequestAsync(new JsonObject
                        { ["subtype"] = "set_model", ["model"] = request.ModelId }, cancellationToken);
                    lock (_route)
                    {
                        _selectedModelId = request.ModelId;
                    }
                }
                _ = await SendControlRequestAsync(new JsonObject
                    { ["subtype"] = "apply_flag_settings", ["settings"] = sharedFlags }, cancellationToken);
                _ = await SetThinkingDisplayAsync(
                    capabilities.SupportsReasoningText != InferenceSupport.Unsupported, cancellationToken);
                // Cancellation is checked on both sides of each yield, since the caller may cancel
                // while it holds an event.
                cancellationToken.ThrowIfCancellationRequested();
                yield return new LlmAgentTurnStartedEvent(ThreadId, providerTurnId);
                cancellationToken.ThrowIfCancellationRequested();
                if (warning is not null)
                {
                    yield return new LlmAgentWarningEvent(ThreadId, providerTurnId, warning);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Register before writing, so the child's reply (which may follow the write immediately) always finds its
                // destination.
                lock (_route)
                {
                    // A failure already recorded for the session is rethrown here, so no turn is
                    // registered on a broken route.
                    if (_failure is { } failure) throw failure;
                    _written.Add(turn);
                }
                await WriteJsonLineAsync(new JsonObject
                {
                    ["type"] = "user", ["session_id"] = string.Empty, ["uuid"] = providerTurnId,
                    ["message"] = new JsonObject { ["role"] = "user", ["content"] = content },
                    ["parent_tool_use_id"] = null
                }, cancellationToken);
                // The opening context is cleared only after the write succeeds, so a failed write
                // leaves it for the next turn.
                _openingContext = null;
                await foreach (var value in turn.Events.Reader.ReadAllAsync(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return value;
                    cancellationToken.ThrowIfCancellationRequested();
                    if (value is LlmAgentTurnCompletedEvent) { abandoned = true; yield break; }
                }
                // A suspended turn ends without a terminal result: the transcript stays open for the next message.
                if (turn.Suspended) { abandoned = true; yield break; }
                // The channel ended without a completed event and the turn was not suspended.
                throw ProtocolFailure("Claude CLI ended the turn without a result.");
            }
            finally
            {
                // A turn left before its terminal event is abandoned; a completed or suspended turn is not.
                if (turn is not null && !abandoned && !_disposed) await AbandonAsync(turn);
                _turnGate.Release();
            }
        }
    }
}
