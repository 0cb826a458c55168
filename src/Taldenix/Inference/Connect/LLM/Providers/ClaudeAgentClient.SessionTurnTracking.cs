/*
 * Turns the output of one long-lived Claude CLI process into turn-scoped events and writes
 * newline-delimited JSON back to its stdin. A background read loop hands each stdout line to
 * HandleLineAsync. The methods here handle system messages, results, control responses, steer
 * lifecycle updates and turn start notices. Routing state (_host, _provider, _written,
 * _activeTurnId, _pendingToolCalls, _steers, _controlWaiters) is read and changed under the _route
 * lock, while stdin writes are serialized by _writeLock. Host turns wait in _written until the CLI
 * starts them or a result or target lookup finds no current turn. Output with no host turn goes to
 * a synthetic provider turn. Fail ends every pending turn, waiter and tool call with the same
 * exception.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Owns one Claude CLI process for the whole thread.  The CLI session is the
/// agent; host turns only borrow whatever generation members are mounted.
/// </summary>
internal sealed partial class ClaudeAgentClient : ILlmAgentResumeClient
{
    private sealed partial class ClaudeAgentSession : ILlmAgentSession, IAsyncDisposable
    {
        /// <summary>
        /// "api_retry" becomes a recovery event, and any other subtype containing "retry" or
        /// "warning" in any letter case becomes a generic warning. Every other subtype, including a
        /// missing one read as empty, returns null so nothing is emitted.
        /// </summary>
        private LlmAgentEvent? MapSystemMessage(JsonElement root, string turnId)
        {
            var subtype = OptionalString(root, "subtype") ?? string.Empty;
            if (subtype == "api_retry")
            {
                var attempt = OptionalInt32(root, "attempt");
                var errorStatus = OptionalInt32(root, "error_status");
                var error = OptionalString(root, "error");
                // The recovery id joins turn and attempt, so turn "t1" attempt 2 gives
                // "retry-t1-2". Error is prefixed with the status when one is present, so 529 and
                // "overloaded" give "529: overloaded"; otherwise it is the raw error, which may be
                // null.
                return new LlmAgentResponseRecoveryEvent(ThreadId, turnId, $"retry-{turnId}-{attempt}", attempt)
                {
                    Delay = OptionalInt32(root, "retry_delay_ms") is { } ms ? TimeSpan.FromMilliseconds(ms) : null,
                    Error = errorStatus is null ? error : $"{errorStatus}: {error}",
                };
            }

            if (!subtype.Contains("retry", StringComparison.OrdinalIgnoreCase)
                && !subtype.Contains("warning", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new LlmAgentWarningEvent(ThreadId, turnId, "Claude CLI reported a provider retry or warning.");
        }

        /// <summary>
        /// Echoes the request_id with an error subtype so the CLI can match this refusal to the
        /// control request it sent.
        /// </summary>
        private async Task WriteControlErrorAsync(string requestId, CancellationToken cancellationToken)
        {
            await WriteJsonLineAsync(new JsonObject
            {
                ["type"] = "control_response",
                ["response"] = new JsonObject
                {
                    ["subtype"] = "error",
                    ["request_id"] = requestId,
                    ["error"] = "Unsupported control request.",
                },
            }, cancellationToken);
        }

        private async Task WriteJsonLineAsync(JsonNode value, CancellationToken cancellationToken)
        {
            // Serializing before taking the lock keeps the lock held only for the write itself.
            var line = value.ToJsonString();
            // WARNING: Claude CLI's structured stdin protocol has one JSON object
            // per line.  A host message, tool result, and control response must
            // never interleave mid-object just because tools execute concurrently.
            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                await _process.WriteLineAsync(line, cancellationToken);
                // The line has already been written here, but the caller still gets an exception
                // if cancellation was requested during the write.
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally
            {
                // Released in finally so a failed or cancelled write cannot leave every later
                // writer blocked.
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Reads stdout until the stream ends, then waits for exit and reports the exit code as a
        /// provider exception, for example code 1 gives "claude_cli_exit_1". End of output is
        /// therefore treated as a failure just like a read error.
        /// </summary>
        private async Task ReadAsync(CancellationToken cancellationToken)
        {
            Exception failure;
            try
            {
                while (await _process.ReadLineAsync(cancellationToken) is { } line)
                {
                    await HandleLineAsync(line, cancellationToken);
                }

                var result = await _process.WaitForExitAsync(cancellationToken);
                failure = new LlmProviderException(
                    $"Claude CLI agent process exited with code {result.ExitCode}.",
                    LlmTransport.AnthropicClaudeCli,
                    null,
                    $"claude_cli_exit_{result.ExitCode}");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation through the session's own token is reported as disposal, so waiting
                // turns see the session as gone rather than a bare cancellation.
                failure = new ObjectDisposedException(nameof(ClaudeAgentSession));
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // Reached on every path out of the loop, so pending turns and waiters are always
            // released once reading stops.
            Fail(failure);
        }

        /// <summary>
        /// Anything that is not a control response, or whose request id has no registered waiter,
        /// is ignored. The waiter stays in _controlWaiters here, and TrySet calls tolerate a waiter
        /// that Fail has already completed.
        /// </summary>
        private void CompleteControlRequest(JsonElement root)
        {
            if (!ClaudeCliControlProtocol.TryReadResponse(root, out var requestId, out var response))
            {
                return;
            }
            TaskCompletionSource<JsonElement>? waiter;
            lock (_route) _controlWaiters.TryGetValue(requestId, out waiter);
            if (waiter is null)
            {
                return;
            }
            if (ClaudeCliControlProtocol.IsRejected(response))
            {
                waiter.TrySetException(ProtocolFailure("Claude CLI rejected an agent control request."));
                return;
            }
            waiter.TrySetResult(ClaudeCliControlProtocol.Payload(response));
        }

        /// <summary>
        /// Called when the CLI reports starting a written turn. An id no longer in _written, for
        /// example one already adopted, is ignored. Clearing _pendingToolCalls keeps tool calls
        /// from the previous turn out of this one.
        /// </summary>
        private async Task StartHostTurnAsync(string turnId)
        {
            HostTurn? turn;
            lock (_route)
            {
                turn = _written.FirstOrDefault(candidate => candidate.Id == turnId);
                if (turn is null)
                {
                    return;
                }

                _written.Remove(turn);
                _host = turn;
                _activeTurnId = turn.Id;
                _pendingToolCalls.Clear();
            }

            // The interrupt runs after the lock is released, because TryInterruptAsync awaits
            // stdin writes and await is not allowed inside a lock.
            if (turn.InterruptOnStart || turn.Abandoned)
            {
                await TryInterruptAsync(turn);
            }
        }

        /// <summary>
        /// A host turn takes precedence over a provider turn; returns null when neither exists.
        /// </summary>
        private TurnTarget? CurrentTarget()
        {
            lock (_route)
            {
                return _host as TurnTarget ?? _provider;
            }
        }

        /// <summary>
        /// Resolves the current host turn, then the provider turn, then the oldest written turn.
        /// Only when all are absent does it create a provider turn with a new GUID, setting usage
        /// deltas and reasoning text from the model capabilities. The started event goes to the
        /// session channel, because Emit routes there whenever no host turn is set.
        /// </summary>
        private TurnTarget EnsureTarget()
        {
            lock (_route)
            {
                var target = _host as TurnTarget ?? (TurnTarget?)_provider ?? AdoptWrittenTurn();
                if (target is not null)
                {
                    return target;
                }
                var capabilities = ClaudeCliLlmClient.ResolveCapabilities(_connection, _selectedModelId);
                _provider = new ProviderTurn(
                    Guid.NewGuid().ToString(),
                    new ClaudeStreamUsage(capabilities.SupportsUsageDeltas != InferenceSupport.Unsupported, _accountedCalls),
                    capabilities.SupportsReasoningText != InferenceSupport.Unsupported);
                _activeTurnId = _provider.Id;
                _pendingToolCalls.Clear();
                _sessionEvents.Writer.TryWrite(new LlmAgentProviderTurnStartedEvent(ThreadId, _provider.Id, _provider.Id));
                LogProviderTurnStarted(_logger, ThreadId, _provider.Id);
                return _provider;
            }
        }

        /// <summary>
        /// Must be called with _route held. It takes written turns in FIFO order, so the oldest
        /// unstarted host message absorbs output that arrived before its start notice.
        /// </summary>
        private HostTurn? AdoptWrittenTurn()
        {
            if (_written.Count == 0)
            {
                return null;
            }
            var turn = _written[0];
            _written.RemoveAt(0);
            _host = turn;
            _activeTurnId = turn.Id;
            _pendingToolCalls.Clear();
            LogWrittenTurnAdopted(_logger, ThreadId, turn.Id);
            if (turn.InterruptOnStart || turn.Abandoned)
            {
                // Fire-and-forget, because the caller holds the lock and this method is
                // synchronous.
                _ = TryInterruptAsync(turn);
            }
            return turn;
        }

        /// <summary>
        /// Host-turn events are passed to _record and written to that turn's channel, while
        /// anything else goes to the session channel. Holding the lock keeps the event order fixed
        /// and stops _host being cleared mid-emit.
        /// </summary>
        private void Emit(LlmAgentEvent item)
        {
            lock (_route)
            {
                if (_host is { } turn)
                {
                    _record(item);
                    turn.Events.Writer.TryWrite(item);
                }
                else
                {
                    _sessionEvents.Writer.TryWrite(item);
                }
            }
        }

        private void EndTurn(JsonElement root)
        {
            // Results are de-duplicated by uuid, so a repeated result is ignored; results without
            // a uuid are never de-duplicated.
            if (OptionalString(root, "uuid") is { } resultId && !_completedResults.Add(resultId))
            {
                return;
            }
            TurnTarget? turn;
            // Uses the same target order as EnsureTarget but never creates a provider turn, so a
            // result with no turn is only logged.
            lock (_route) turn = (TurnTarget?)_host ?? (TurnTarget?)_provider ?? AdoptWrittenTurn();
            if (turn is null)
            {
                LogResultWithoutTurn(_logger, ThreadId, OptionalString(root, "subtype") ?? "none");
                return;
            }
            turn.Usage.Finish();
            var finalUsage = ClaudeStreamUsage.ReadFinal(root);
            Emit(new LlmAgentUsageEvent(ThreadId, turn.Id, turn.UsageId, finalUsage, turn.Totals(finalUsage))
            {
                ModelId = turn.ModelId,
            });
            // An error result while a provider message is still open marks that message cancelled
            // before the turn completes.
            if (OptionalBoolean(root, "is_error") is true && !string.IsNullOrEmpty(turn.CurrentProviderMessageId))
            {
                Emit(new LlmAgentProviderMessageCancelledEvent(ThreadId, turn.Id, turn.CurrentProviderMessageId));
            }
            var isError = OptionalBoolean(root, "is_error") == true;
            var result = OptionalString(root, "result") ?? string.Empty;
            // The result text becomes a fallback message only when no message completed during the
            // turn, for example "Done" becomes message "result-{turn id}".
            if (!isError && result.Length > 0 && turn.Completed.Count == 0)
            {
                Emit(new LlmAgentMessageCompletedEvent(ThreadId, turn.Id, $"result-{turn.Id}", result));
            }

            var hostTurn = turn as HostTurn;
            var waitsForSteer = hostTurn is not null && WaitsForSteer(hostTurn, root);
            var subtype = OptionalString(root, "subtype") ?? string.Empty;
            var stopReason = OptionalString(root, "stop_reason") ?? OptionalString(root, "terminal_reason");
            var queuedCommands = OptionalInt32(root, "queued_turn_count") ?? 0;
            LogTurnResult(_logger, ThreadId, turn.Id, turn is HostTurn, subtype, stopReason ?? "none", queuedCommands, waitsForSteer);

            // While the CLI still holds a queued steer for this turn, the usage is rolled into the
            // turn and the turn stays open, with its channel left running.
            if (waitsForSteer)
            {
                turn.Continue(finalUsage);
                return;
            }

            // Checks run in order, so an interrupt subtype wins over everything, and
            // "error_max_turns" gives IterationLimit even when is_error is true. A "success"
            // result with stop reason "tool_use" falls through to Unknown.
            var status = subtype.Contains("interrupt", StringComparison.OrdinalIgnoreCase)
                ? LlmAgentCompletionReason.Interruption
                : subtype == "error_max_turns"
                    ? LlmAgentCompletionReason.IterationLimit
                    : isError
                        ? LlmAgentCompletionReason.ProviderFailure
                        : stopReason == "refusal"
                            ? LlmAgentCompletionReason.Refusal
                            : stopReason == "max_tokens" || stopReason == "model_context_window_exceeded"
                                ? LlmAgentCompletionReason.Truncation
                                : subtype == "success" && (stopReason == null || stopReason == "end_turn" || stopReason == "stop_sequence")
                                    ? LlmAgentCompletionReason.Completed
                                    : LlmAgentCompletionReason.Unknown;
            // Iteration limits report the first listed error, other errors add provider detail to
            // a fixed message, and Unknown states the subtype and stop reason. Every other status
            // has no error text.
            var error = status == LlmAgentCompletionReason.IterationLimit
                ? FirstError(root)
                : isError
                ? "Claude CLI reported a turn error." + ClaudeCliConfiguration.ErrorDetail(root, LlmCredential.Parse(_connection.Credential))
                : status == LlmAgentCompletionReason.Unknown
                    ? $"Claude CLI returned result subtype '{subtype}' with stop reason '{stopReason}'."
                    : null;
            Emit(new LlmAgentTurnCompletedEvent(ThreadId, turn.Id, status, error)
            {
                IsContextOverflow = isError && ClaudeOverflow.IsContextOverflow(error),
                StructuredOutput = hostTurn?.OutputSchema is { } outputSchema
                    ? ClientTools.AnswerCheck(outputSchema, result, status, LlmStructuredOutputEnforcement.LocalValidationOnly)
                    : null,
            });
            // Completing the host channel ends that turn's consumer. Turns still in _written are
            // kept for later adoption.
            lock (_route)
            {
                if (turn is HostTurn host)
                {
                    host.Events.Writer.TryComplete();
                    _host = null;
                }
                else
                {
                    _provider = null;
                }
                _activeTurnId = null;
            }
        }

        private void ObserveModel(string model)
        {
            // Does nothing when there is no current target.
            CurrentTarget()?.ModelId = model;
        }

        /// <summary>
        /// Records the failure and takes snapshots under the lock, then completes channels, waiters
        /// and tool calls outside it. Written turns and the current host turn fail their channels.
        /// A provider turn has no channel here and is simply dropped.
        /// </summary>
        private void Fail(Exception failure)
        {
            HostTurn[] turns;
            TaskCompletionSource<JsonElement>[] waiters;
            RunningToolCall[] calls;
            lock (_route)
            {
                _failure = failure;
                turns = [.._written, .._host is null ? Array.Empty<HostTurn>() : [_host]];
                waiters = [.._controlWaiters.Values];
                calls = [.._toolCalls];
                _written.Clear();
                _host = null;
                _provider = null;
            }

            foreach (var turn in turns)
            {
                turn.Events.Writer.TryComplete(failure);
            }
            foreach (var waiter in waiters)
            {
                waiter.TrySetException(failure);
            }
            foreach (var call in calls)
            {
                Cancel(call);
            }
            _sessionEvents.Writer.TryComplete(failure);
        }

        /// <summary>
        /// An abandoned turn that is not active yet is only flagged. StartHostTurnAsync and
        /// AdoptWrittenTurn interrupt it once it becomes current.
        /// </summary>
        private async Task AbandonAsync(HostTurn turn)
        {
            bool active;
            lock (_route)
            {
                turn.Abandoned = true;
                active = _host == turn;
            }
            if (active)
            {
                await TryInterruptAsync(turn);
            }
        }

        /// <summary>
        /// Cancelling steers and sending the interrupt share one two-second budget. cancel_queued
        /// is false, so commands already queued in the CLI are kept.
        /// </summary>
        private async Task TryInterruptAsync(HostTurn turn)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await CancelSteersAsync(turn, timeout.Token);
                await WriteControlRequestWithoutWaitingAsync(new JsonObject
                {
                    ["subtype"] = "interrupt",
                    ["cancel_queued"] = false,
                }, timeout.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
            {
                // SIGKILL remains the ownership boundary when the CLI cannot
                // acknowledge cancellation.
            }
        }

        /// <summary>
        /// Interrupted is set before sending, so ObserveLifecycle stays silent about steers that
        /// fail to deliver and WaitsForSteer stops keeping the turn open. The steer entries remain
        /// until their lifecycle update arrives.
        /// </summary>
        private async Task CancelSteersAsync(HostTurn turn, CancellationToken cancellationToken)
        {
            string[] ids;
            lock (_route)
            {
                turn.Interrupted = true;
                ids = _steers.Where(steer => steer.Value == turn).Select(steer => steer.Key).ToArray();
            }
            foreach (var id in ids)
            {
                await WriteControlRequestWithoutWaitingAsync(new JsonObject
                {
                    ["subtype"] = "cancel_async_message",
                    ["message_uuid"] = id,
                }, cancellationToken);
            }
        }

        /// <summary>
        /// Ignores updates without an id or state, and ignores the "queued" state. Any other state
        /// settles the steer exactly once, because Remove deletes it. Only "started" counts as
        /// delivered.
        /// </summary>
        private void ObserveLifecycle(JsonElement root)
        {
            var commandId = OptionalString(root, "command_uuid");
            var state = OptionalString(root, "state");
            if (commandId is null || state is null || state == "queued")
            {
                return;
            }

            HostTurn? turn;
            lock (_route)
            {
                if (!_steers.Remove(commandId, out turn))
                {
                    return;
                }
            }

            var delivered = state == "started";
            _steerSettled(commandId, delivered);
            // A non-delivery such as a "cancelled" state warns only when the turn was not
            // interrupted or abandoned.
            if (!delivered && turn is { Interrupted: false, Abandoned: false })
            {
                Emit(new LlmAgentWarningEvent(ThreadId, turn.Id, "Claude CLI did not deliver the steering message (state '" + state + "')."));
            }
        }

        /// <summary>
        /// The turn waits only if the result reports a positive queued_turn_count, the turn is not
        /// interrupted, abandoned or suspended, and at least one unsettled steer still points at
        /// it.
        /// </summary>
        private bool WaitsForSteer(HostTurn turn, JsonElement result)
        {
            var queued = OptionalInt32(result, "queued_turn_count");
            if (queued is null or <= 0 || turn.Interrupted || turn.Abandoned || turn.Suspended)
            {
                return false;
            }
            lock (_route) return _steers.ContainsValue(turn);
        }

        /// <summary>
        /// Content blocks keep their order and attachments are appended after them. An unsupported
        /// content type throws before anything is written to the CLI.
        /// </summary>
        private static JsonArray SerializeInput(
            IReadOnlyList<LlmAgentContent> content,
            IReadOnlyList<LlmMessageAttachment> attachments)
        {
            var blocks = new List<JsonNode?>();
            blocks.AddRange(content.Select(item => item switch
            {
                LlmAgentTextContent text => new JsonObject { ["type"] = "text", ["text"] = text.Text },
                LlmAgentImageContent image => SerializeImageInput(image.ImageUrl),
                _ => throw new ArgumentException($"Unsupported agent content type '{item.GetType().Name}'.", nameof(content)),
            }));
            blocks.AddRange(attachments.Select(LlmAttachments.RequireBinary).Select(AnthropicAttachments.BuildContentBlock));
            return new JsonArray([.. blocks]);
        }

        /// <summary>
        /// Base64 data URLs become inline base64 sources. Any other string, including a data URL
        /// without ";base64", is passed on as a url source.
        /// </summary>
        private static JsonObject SerializeImageInput(string imageUrl)
        {
            if (TryParseDataUrl(imageUrl, out var mediaType, out var data))
            {
                return new JsonObject
                {
                    ["type"] = "image",
                    ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = mediaType, ["data"] = data },
                };
            }

            return new JsonObject
            {
                ["type"] = "image",
                ["source"] = new JsonObject { ["type"] = "url", ["url"] = imageUrl },
            };
        }

        /// <summary>
        /// For "data:image/png;base64,AAAA" the comma is at index 21, so the metadata is
        /// "image/png;base64". Dropping ";base64" gives media type "image/png", and the data is
        /// "AAAA". A comma right after "data:" or an empty media type or payload is rejected.
        /// </summary>
        private static bool TryParseDataUrl(string value, out string mediaType, out string data)
        {
            mediaType = string.Empty;
            data = string.Empty;
            if (!value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var separator = value.IndexOf(',');
            if (separator <= 5)
            {
                return false;
            }

            var metadata = value[5..separator];
            if (!metadata.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            mediaType = metadata[..^7];
            data = value[(separator + 1)..];
            return mediaType.Length > 0 && data.Length > 0;
        }

        /// <summary>
        /// Answers an MCP initialize by echoing the requested protocol version and advertising a
        /// tools list that never changes. The server version falls back to "0.0.0" when the
        /// assembly has none.
        /// </summary>
        private static JsonObject McpInitializeResult(string protocolVersion)
            => new()
            {
                ["protocolVersion"] = protocolVersion,
                ["capabilities"] = new JsonObject
                {
                    ["tools"] = new JsonObject { ["listChanged"] = false },
                },
                ["serverInfo"] = new JsonObject
                {
                    ["name"] = McpServerName,
                    ["version"] = typeof(ClaudeAgentClient).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                },
            };
    }
}
