/*
 * Builds the JSON input for a Claude agent turn and dispatches each JSON line the Claude CLI
 * writes to the matching session handler. BuildInputAsync normalizes the attachments, hands the
 * normalized text to the caller's compose function, checks attachment references against the
 * opening context, and then projects the request either directly or through inline resource
 * preparation. HandleLineAsync parses one line and switches on its "type" field. Shared session
 * state such as _messageStopped and _toolFailures is changed under a lock on _route, and the
 * latest step usage is published with Volatile.Write.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient : ILlmAgentResumeClient
{
    private sealed partial class ClaudeAgentSession : ILlmAgentSession
    {
        /// <summary>
        /// Both branches end in the local Project function, so the returned pair always comes from
        /// ProjectInput with the opening context and composed input.
        /// </summary>
        private async Task<(JsonArray, string)> BuildInputAsync(
            string modelId,
            IReadOnlyList<LlmMessageAttachment> attachments,
            LlmProviderCapabilities capabilities,
            LlmAgentContext? openingContext,
            Func<string, IReadOnlyList<LlmAgentContent>> compose,
            CancellationToken token)
        {
            // Wraps the attachments in a one-message request with empty text so the normalizer can
            // process them; only the first normalized message is kept.
            var normalized = LlmRequestNormalizer.Normalize(
                _connection,
                new LlmChatRequest
                {
                    ModelId = modelId,
                    Resources = _resourceAccess,
                    Messages = [new LlmChatMessage("user", string.Empty) { Attachments = attachments }],
                },
                capabilities).Messages[0];
            var input = compose(normalized.Content);

            // Opening-context messages come before the new user message, so references are
            // validated against the whole conversation in order.
            var request = new LlmChatRequest
            {
                ModelId = modelId,
                Resources = _resourceAccess,
                Messages =
                [
                    .. (openingContext?.Entries.Select(entry => entry.Message) ?? []),
                    new LlmChatMessage("user", string.Empty) { Attachments = normalized.Attachments },
                ],
            };
            LlmAttachments.ValidateReferences(request, null, _resourceAccess is not null);

            // Reads the field once so the null check and the later calls use the same value.
            var resources = _resourceAccess;
            if (resources is null)
                return Project(request);

            try
            {
                // The scope is validated before projection, so a scope failure surfaces before any
                // inline resource work starts.
                LlmResourcePreparation.ValidateScope(resources, _resourceScope, () => { }, token);
                return await LlmResourcePreparation.ProjectInlineAsync<(JsonArray, string)>(request, Project, () => { }, token, true);
            }
            catch (Exception exception) when (LlmResourcePreparation.IsCleanupFailure(exception))
            {
                // A cleanup failure is recorded for the session under the _route lock and then
                // rethrown, so the caller still sees the exception.
                lock (_route)
                {
                    _toolFailures.Add(exception);
                }
                throw;
            }

            (JsonArray, string) Project(LlmChatRequest prepared) =>
                ProjectInput(prepared, openingContext, input);
        }

        /// <summary>
        /// Handles one line of the CLI stream; a record whose type matches no case is ignored.
        /// </summary>
        private async Task HandleLineAsync(string line, CancellationToken cancellationToken)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(line);
            }
            catch (JsonException exception)
            {
                // JSON that cannot be parsed becomes a protocol failure instead of a raw
                // JsonException.
                throw ProtocolFailure("Claude CLI returned malformed agent JSON.", exception);
            }

            // The JsonElements read below become invalid once the document is disposed at the end
            // of this block.
            using (document)
            {
                var root = document.RootElement;
                // Read once for the whole line, but only the stream_event case uses it.
                var parentToolUseId = OptionalString(root, "parent_tool_use_id");
                switch (OptionalString(root, "type"))
                {
                    case "rate_limit_event":
                        if (root.TryGetProperty("rate_limit_info", out var rateLimitInfo))
                        {
                            _rateLimits.Record(_connection, rateLimitInfo);
                            // The snapshot is stamped with the current UTC time; a null result is
                            // not recorded.
                            var snapshot = ClaudeRateLimitEvent.Parse(rateLimitInfo, DateTimeOffset.UtcNow);
                            if (snapshot is not null)
                                _connection.AccountUsageObservationBinding?.Record(snapshot);
                        }
                        break;
                    case "control_response":
                        CompleteControlRequest(root);
                        break;
                    case "control_request":
                        var toolEvent = await HandleControlRequestAsync(root, cancellationToken);
                        if (toolEvent is not null)
                            Emit(toolEvent);
                        break;
                    case "user":
                        // Only replayed user messages start a host turn; the uuid may be null when
                        // the field is absent.
                        if (OptionalBoolean(root, "isReplay") == true)
                            await StartHostTurnAsync(OptionalString(root, "uuid"));
                        break;
                    case "assistant":
                    {
                        // Unlike the system case, this creates a target if none exists, so
                        // assistant output always has a turn to attach to.
                        var target = EnsureTarget();
                        foreach (var mapped in MapAssistantMessage(root, target.Id, target.Completed))
                            Emit(mapped);
                        break;
                    }
                    case "stream_event":
                    {
                        // Stream events that carry a parent tool use id are skipped entirely,
                        // including their usage.
                        if (parentToolUseId is not null)
                            break;

                        var target = EnsureTarget();
                        // A message_start that names a model updates the target's model and
                        // provider message id, which later usage events report.
                        if (root.TryGetProperty("event", out var startEvent)
                            && OptionalString(startEvent, "type") == "message_start"
                            && startEvent.TryGetProperty("message", out var message)
                            && OptionalString(message, "model") is { } model)
                        {
                            target.ModelId = model;
                            target.CurrentProviderMessageId = OptionalString(message, "id");
                        }

                        if (root.TryGetProperty("event", out var streamEvent)
                            && OptionalString(streamEvent, "type") is var eventType
                            && eventType is "message_start" or "message_stop")
                        {
                            lock (_route)
                            {
                                // Set to true at message_stop and back to false at message_start;
                                // other event types leave it unchanged.
                                _messageStopped = eventType == "message_stop";
                            }
                        }

                        // Observe returns a delta only when the usage changed; Last is published
                        // even when there is no delta.
                        var delta = target.Usage.Observe(root);
                        var last = target.Usage.Last;
                        if (last is not null)
                            Volatile.Write(ref _lastStepUsage, last);
                        if (delta is not null)
                        {
                            // Emits the cumulative usage together with the target's totals
                            // computed from it.
                            Emit(new LlmAgentUsageEvent(ThreadId, target.Id, target.UsageId, delta.Cumulative, target.Totals(delta.Cumulative))
                            {
                                ModelId = target.ModelId,
                            });
                        }

                        foreach (var mapped in MapStreamEvent(root, target.Id, target.ReasoningText))
                            Emit(mapped);
                        break;
                    }
                    case "system":
                        // Uses the current target without creating one, and an empty id when there
                        // is none.
                        var systemEvent = MapSystemMessage(root, CurrentTarget()?.Id ?? string.Empty);
                        if (systemEvent is not null)
                            Emit(systemEvent);
                        break;
                    case "result":
                        EndTurn(root);
                        break;
                    case "command_lifecycle":
                        ObserveLifecycle(root);
                        break;
                }
            }
        }
    }
}
