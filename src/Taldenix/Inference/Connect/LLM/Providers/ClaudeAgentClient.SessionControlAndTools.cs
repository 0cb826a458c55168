/*
 * Sends control requests over the Claude CLI connection, answers the CLI's control requests that
 * carry MCP messages for the host's tool server, and runs host tool calls in background tasks.
 * Tool-use blocks read from assistant messages are queued in _pendingToolCalls and later matched
 * to incoming tools/call requests, so a call can keep the model's own call id. Results are routed
 * to the turn that was current when the call started and are dropped if that turn has since been
 * replaced. Most shared lists and turn fields are read and changed under the _route lock.
 * Retirement stops the reader, disposes the process, then waits for the reader and any outstanding
 * tool calls before rethrowing whatever failed.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient :
    ILlmAgentResumeClient
{
    private sealed partial class ClaudeAgentSession : ILlmAgentSession
    {
        /// <summary>
        /// A turn still waiting in _written is only flagged to interrupt when it starts, so nothing
        /// is sent for it now; the active host or provider turn gets an interrupt control request,
        /// and any other id throws ArgumentException.
        /// </summary>
        public async Task InterruptAsync(string turnId, CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            // The lease's token replaces the caller's for every later await in this method.
            cancellationToken = operation.Token;
            HostTurn? submitted;
            lock (_route)
            {
                submitted = _written.FirstOrDefault(turn => turn.Id == turnId);
                if (submitted is not null)
                {
                    submitted.InterruptOnStart = true;
                    return;
                }
                // Only the turn that is currently running, either the host turn or the provider
                // turn, can be interrupted directly.
                if (_host?.Id != turnId && _provider?.Id != turnId)
                {
                    throw new ArgumentException("The requested turn is not active.", nameof(turnId));
                }
                // Only a host turn has steers to cancel; for a provider turn submitted becomes
                // null and that step is skipped.
                submitted = _host?.Id == turnId ? _host : null;
            }
            if (submitted is not null)
            {
                await CancelSteersAsync(submitted, cancellationToken);
            }
            // Claude's SDK interrupt acknowledgement can remain pending until
            // the CLI stream, child process, and host reader all finish.
            await WriteControlRequestWithoutWaitingAsync(new JsonObject
            {
                ["subtype"] = "interrupt",
                ["cancel_queued"] = false
            }, cancellationToken);
            // The write can finish after the token fired, so this check still turns that
            // cancellation into an OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
        }

        public IAsyncEnumerable<LlmAgentEvent> ObserveAsync(CancellationToken cancellationToken = default) =>
    _lifetime.StreamAsync(ProduceObservationsAsync, cancellationToken);

        private async IAsyncEnumerable<LlmAgentEvent> ProduceObservationsAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // WaitToReadAsync returns false only once the writer is completed and the buffer is
            // empty, which happens after RetireSessionAsync calls TryComplete; the inner loop
            // drains every buffered event before waiting again.
            while (await _sessionEvents.Reader.WaitToReadAsync(cancellationToken))
                while (_sessionEvents.Reader.TryRead(out var item))
                {
                    yield return item;
                }
        }

        public Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(
            CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            return NoAgentResources.GetAsync();
        }

        public Task<LlmAgentResourceOutput> ReadResourceOutputAsync(
            string resourceId,
            string? cursor,
            CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            // A blank id is rejected even though no resources are ever returned.
            ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
            // Claude's CLI bridge does not currently expose resource operations.
            return NoAgentResources.ReadAsync();
        }

        public Task<LlmAgentResourceStopStatus> StopResourceAsync(
            string resourceId,
            CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
            // Stopping goes through _resources, which RetireSessionAsync disposes during teardown.
            return _resources.StopAsync();
        }

        public ValueTask DisposeAsync()
        {
            using (_route.EnterScope())
            {
                // The flag is set under the same lock that guards the turn and tool state, so code
                // checking it under that lock sees it before teardown starts.
                _disposed = true;
            }
            return new ValueTask(_lifetime.RetireAsync(RetireSessionAsync));
        }

        /// <summary>
        /// Each teardown step runs in its own try block so one failure does not skip the rest;
        /// failures are collected and rethrown at the end.
        /// </summary>
        private async Task RetireSessionAsync()
        {
            var failures = new List<Exception>();
            try
            {
                // Cancelling the reader's token first, then disposing the process, lets the reader
                // task end before it is awaited below.
                await _readerStop.CancelAsync();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
            try
            {
                await _process.DisposeAsync();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
            try
            {
                await _reader;
            }
            catch (OperationCanceledException) when (_readerStop.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
            _resources.Dispose();
            Task[] calls;
            using (_route.EnterScope())
            {
                // Calls remove themselves from _toolCalls as they finish, so the completion tasks
                // are copied under the lock; failures gathered by Cancel are moved into the list
                // at the same time.
                calls = _toolCalls.Select(static call => call.Completion).ToArray();
                failures.AddRange(_toolFailures);
                _toolFailures.Clear();
            }
            // Awaiting WhenAll rethrows only the first fault, so allCalls.Exception is read to
            // collect every inner exception; a cancelled call leaves Exception null and the single
            // cancellation exception is added instead.
            var allCalls = Task.WhenAll(calls);
            try
            {
                await allCalls;
            }
            catch (Exception exception)
            {
                if (allCalls.Exception is AggregateException aggregate)
                {
                    failures.AddRange(aggregate.InnerExceptions);
                }
                else
                {
                    failures.Add(exception);
                }
            }
            // Completing the channel ends every ObserveAsync loop once its buffered events are
            // read.
            _sessionEvents.Writer.TryComplete();
            _resourceAccess = null;
            _openingContext = null!;
            _readerStop.Dispose();
            _turnGate.Dispose();
            _bridge.Dispose();
            _writeLock.Dispose();

            // One failure is rethrown with its original stack trace; two or more are wrapped in an
            // AggregateException; none means teardown finished without error.
            if (failures.Count == 1)
            {
                ExceptionDispatchInfo.Throw(failures[0]);
            }
            if (failures.Count > 1)
            {
                throw new AggregateException(
                    "The Claude CLI session did not retire cleanly.",
                    failures);
            }
        }

        private Task<JsonElement> SetThinkingDisplayAsync(
            bool requestReasoningText,
            CancellationToken cancellationToken)
        {
            // The flag maps to thinking_display "summarized" when reasoning text is wanted and
            // "omitted" otherwise, and the reply is awaited.
            var control = new JsonObject
            {
                ["subtype"] = "set_max_thinking_tokens",
                ["thinking_display"] = requestReasoningText ? "summarized" : "omitted"
            };
            return SendControlRequestAsync(control, cancellationToken);
        }

        private async Task<JsonElement> SendControlRequestAsync(JsonNode request, CancellationToken cancellationToken)
        {
            // Ids are 32 hex digits from the "N" Guid format, and the waiter is filed under that
            // id before the line is written, so a reply that arrives quickly still finds it.
            var requestId = Guid.NewGuid().ToString("N");
            var waiter = new TaskCompletionSource<JsonElement>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_route)
            {
                // A session that already failed rejects new control requests with that stored
                // failure.
                if (_failure is not null)
                {
                    throw _failure;
                }
                _controlWaiters[requestId] = waiter;
            }
            try
            {
                await WriteJsonLineAsync(ClaudeCliControlProtocol.Request(requestId, request), cancellationToken);
                return await waiter.Task.WaitAsync(cancellationToken);
            }
            finally
            {
                // The waiter is removed whether the reply came, the write threw or the wait was
                // cancelled, so _controlWaiters never keeps entries for finished requests.
                lock (_route)
                {
                    _controlWaiters.Remove(requestId);
                }
            }
        }

        private async Task WriteControlRequestWithoutWaitingAsync(JsonNode request, CancellationToken cancellationToken)
        {
            // No waiter is registered, so the call returns as soon as the line is written and
            // never waits for an acknowledgement.
            var requestId = Guid.NewGuid().ToString("N");
            await WriteJsonLineAsync(ClaudeCliControlProtocol.Request(requestId, request), cancellationToken);
        }

        private async Task<LlmAgentToolEvent?> HandleControlRequestAsync(
            JsonElement root,
            CancellationToken cancellationToken)
        {
            // Only mcp_message requests addressed to McpServerName are served; a missing request
            // object or any other subtype or server gets a control error. The returned tool event,
            // if any, is for the caller to emit.
            var requestId = RequiredString(root, "request_id");
            if (!root.TryGetProperty("request", out var request) ||
                request.ValueKind != JsonValueKind.Object)
            {
                await WriteControlErrorAsync(requestId, cancellationToken);
                return null;
            }
            if (!string.Equals(OptionalString(request, "subtype") ?? string.Empty, "mcp_message", StringComparison.Ordinal) ||
                !string.Equals(OptionalString(request, "server_name"), McpServerName, StringComparison.Ordinal) ||
                !request.TryGetProperty("message", out var message))
            {
                await WriteControlErrorAsync(requestId, cancellationToken);
                return null;
            }
            if (string.Equals(OptionalString(message, "method"), "tools/call", StringComparison.Ordinal))
            {
                // A message without a JSON-RPC id is answered with id 0; cloning keeps the element
                // valid after its document is gone.
                var id = message.TryGetProperty("id", out var explicitId)
                    ? explicitId.Clone()
                    : JsonDocument.Parse("0").RootElement.Clone();
                // In return-requests mode the tool is not run: the queued tool_use calls are
                // handed back to the current host turn, which then ends.
                if (_returnRequests && CurrentTarget() is HostTurn host)
                {
                    await ReturnRequestsAsync(host);
                    return null;
                }
                // Invalid parameters or a rejected call are answered at once; an accepted call is
                // answered later by its background task.
                var refusal = PrepareToolCall(message, id, requestId, out var call);
                if (refusal is not null)
                {
                    await WriteMcpResponseAsync(requestId, refusal.Message, cancellationToken);
                    return refusal.ToolEvent;
                }
                StartToolCall(call, id, requestId, cancellationToken);
                return null;
            }
            // Every method other than tools/call is answered synchronously here.
            var response = HandleMcpMessage(message);
            await WriteMcpResponseAsync(requestId, response.Message, cancellationToken);
            return response.ToolEvent;
        }

        private async Task WriteMcpResponseAsync(
            string requestId,
            JsonElement message,
            CancellationToken cancellationToken)
        {
            // The JSON-RPC message is nested inside control_response, success and mcp_response,
            // keyed by the control request id; it is re-parsed from raw text to become a JsonNode.
            var response = new JsonObject
            {
                ["type"] = "control_response",
                ["response"] = new JsonObject
                {
                    ["subtype"] = "success",
                    ["request_id"] = requestId,
                    ["response"] = new JsonObject
                    {
                        ["mcp_response"] = JsonNode.Parse(message.GetRawText())
                    }
                }
            };
            await WriteJsonLineAsync(response, cancellationToken);
        }

        private McpResponse HandleMcpMessage(JsonElement message)
        {
            var id = message.TryGetProperty("id", out var explicitId)
                ? explicitId.Clone()
                : JsonDocument.Parse("0").RootElement.Clone();
            var method = OptionalString(message, "method") ?? string.Empty;
            switch (method)
            {
                case "initialize":
                    // The server echoes the protocol version the client asks for and uses this
                    // default only when params carry none.
                    var requestedVersion = "2025-06-18";
                    if (message.TryGetProperty("params", out var requestParameters))
                    {
                        requestedVersion = OptionalString(requestParameters, "protocolVersion") ?? requestedVersion;
                    }
                    return new McpResponse(McpResult(id, McpInitializeResult(requestedVersion)));
                // Notifications still get an empty result so every control request receives a
                // reply.
                case "notifications/initialized":
                    return new McpResponse(McpResult(id, new JsonObject()));
                // A cancelled notification cancels the matching running tool call before the empty
                // result is returned.
                case "notifications/cancelled":
                    CancelToolCall(message);
                    return new McpResponse(McpResult(id, new JsonObject()));
                case "ping":
                    return new McpResponse(McpResult(id, new JsonObject()));
                case "tools/list":
                    return new McpResponse(McpResult(id, McpToolsListResult(_bridge.Tools, _bridge.Names)));
                default:
                    // -32601 is the JSON-RPC code for an unknown method.
                    return new McpResponse(McpError(id, -32601, "Method not found."));
            }
        }

        private McpResponse? PrepareToolCall(
            JsonElement message,
            JsonElement id,
            string controlRequestId,
            out LlmAgentToolCall call)
        {
            // The id callback prefers the model's tool_use id queued by MapAssistantMessage, then
            // the JSON-RPC id, then the control request id. For example, after a tool_use block
            // with id "toolu_1" for name "search" and input {"q":"x"}, a tools/call for "search"
            // with the same input gets "toolu_1" and removes that entry.
            var preparation = _bridge.Prepare(message.TryGetProperty("params", out var parameters) ? parameters : default,
                ThreadId,
                _activeTurnId ?? string.Empty,
                (name, arguments) =>
                {
                    var pending = TakePendingToolCall(name, arguments);
                    return pending?.Id ?? ReadJsonRpcId(id) ?? controlRequestId;
                });
            // The out parameter is assigned before the checks so it is set on every return path.
            call = preparation.Call;
            if (preparation.InvalidParameters is { } invalidParameters)
            {
                // -32602 is the JSON-RPC code for invalid parameters.
                return new McpResponse(McpError(id, -32602, invalidParameters));
            }
            if (preparation.Rejected is { } rejected)
            {
                // A rejection carries both the tool result sent to the CLI and a tool event for
                // the turn.
                return new McpResponse(McpResult(id, rejected.Result), rejected.Event);
            }
            return null;
        }

        private async Task ReturnRequestsAsync(HostTurn host)
    {
        // The queue is swapped out under the lock so each pending call is reported exactly once.
        PendingToolCall[] pending;
        lock (_route)
        {
            pending = _pendingToolCalls.ToArray();
            _pendingToolCalls.Clear();
        }
        foreach (var call in pending)
        {
            var definition = _bridge.Find(call.Name);
            // A null rejection means the tool is known and its arguments pass the schema; such
            // calls are emitted as "returned" with no output, the rest as "failed" with the
            // rejection text as error output.
            var rejection = definition is null
                ? "Unknown tool."
                : ClientTools.ArgumentRejection(
                    call.Name,
                    ToolSchemas.EvaluateArguments(
                        definition.InputSchema,
                        call.Arguments.GetRawText()));
            Emit(rejection is null
                ? new LlmAgentToolEvent(
                    ThreadId,
                    host.Id,
                    call.Id,
                    McpServerName,
                    call.Name,
                    call.Arguments,
                    null,
                    "returned",
                    null)
                : new LlmAgentToolEvent(
                    ThreadId,
                    host.Id,
                    call.Id,
                    McpServerName,
                    call.Name,
                    call.Arguments,
                    false,
                    "failed",
                    LlmToolOutput.FromText(rejection, true)));
            }
            // The CLI is interrupted before the completion event, so the turn ends with reason
            // ToolRequests rather than continuing.
            await TryInterruptAsync(host);
            Emit(new LlmAgentTurnCompletedEvent(ThreadId, host.Id, LlmAgentCompletionReason.ToolRequests));
            lock (_route)
            {
                host.Events.Writer.TryComplete();
                // The reference check keeps a newer host turn, installed meanwhile, from being
                // cleared.
                if (ReferenceEquals(_host, host))
                {
                    _host = null;
                }
                _activeTurnId = null;
            }
        }

        private void StartToolCall(
            LlmAgentToolCall call,
            JsonElement id,
            string requestId,
            CancellationToken cancellationToken)
        {
            // The target is captured now so the result can later be discarded if a different turn
            // has taken over.
            var origin = CurrentTarget();
            // The lease belongs to the background task and is released in CompleteToolCallAsync's
            // finally block, or in the catch below if the call never starts.
            var operation = _lifetime.Enter(cancellationToken);
            // String and number ids are used as is; any other kind is replaced by the control
            // request id as a JSON string, so cancellation and duplicate checks always compare a
            // string or number.
            var identity = id.ValueKind is JsonValueKind.String or JsonValueKind.Number
                ? id.Clone()
                : JsonElement.Parse(JsonValue.Create(requestId)!.ToJsonString());
            var running = new RunningToolCall(identity, CancellationTokenSource.CreateLinkedTokenSource(operation.Token));
            try
            {
                lock (_route)
                {
                    // Two active calls may not share an identity, since cancellation finds a call
                    // by that identity.
                    if (_toolCalls.Any(active => JsonElement.DeepEquals(active.Id, identity)))
                    {
                        throw ProtocolFailure("Claude CLI repeated an active host tool request ID.");
                    }
                    _toolCalls.Add(running);

                    // The task is started inside the lock so Completion is set before
                    // RetireSessionAsync can copy it, and CancellationToken.None ensures the task
                    // runs and releases its lease.
                    running.Completion = Task.Run(
                        () => CompleteToolCallAsync(call, id, requestId, running, origin, operation),
                        CancellationToken.None);
                }
            }
            catch
            {
                running.Cancellation.Dispose();
                operation.Dispose();
                throw;
            }

        }

        private async Task CompleteToolCallAsync(
            LlmAgentToolCall call,
            JsonElement id,
            string requestId,
            RunningToolCall running,
            TurnTarget origin,
            LlmOperationLifetime.Lease operation)
        {
            try
            {
                // The call runs on its own linked token, which a cancelled notification or the
                // ending lease can cancel.
                var result = await RunToolCallAsync(call, id, running.Cancellation.Token);
                if (result.ToolEvent is not null)
                {
                    EmitFor(origin, result.ToolEvent);
                }
                // Before the last result of a model step goes back, the conversation may stop the
                // run (to compact): the host turn then ends without a result and stays open.
                if (LastCallOfStep(running) && origin is HostTurn host && await _beforeResults(CancellationToken.None))
                {
                    lock (_route) { host.Suspended = true; host.Events.Writer.TryComplete(); }
                    return;
                }
                // The response is written with CancellationToken.None so a finished result is not
                // dropped because a token fired afterwards.
                await WriteMcpResponseAsync(requestId, result.Message, CancellationToken.None);
            }
            finally
            {
                try
                {
                    // Removal runs in an inner try so the token source and lease are disposed even
                    // if it throws.
                    lock (_route)
                    {
                        // The turn goes on after its tool calls; its result line completes it.
                        _toolCalls.Remove(running);
                    }
                }
                finally
                {
                    running.Cancellation.Dispose();
                    operation.Dispose();
                }
            }
        }

        /// <summary>
        /// True only when the model's message has stopped, no queued tool_use block is still
        /// waiting for its tools/call, and this is the only running call. With two tool_use blocks,
        /// the first call to finish sees two running calls or one pending entry and gets false; the
        /// second sees itself alone and gets true.
        /// </summary>
        private bool LastCallOfStep(RunningToolCall running)
        {
            lock (_route)
            {
                return _messageStopped &&
                    _pendingToolCalls.Count == 0 &&
                    _toolCalls.Count == 1 &&
                    ReferenceEquals(_toolCalls[0], running);
            }
        }

        private async Task<McpResponse> RunToolCallAsync(
            LlmAgentToolCall call,
            JsonElement id,
            CancellationToken cancellationToken)
        {
            // The bridge's result is wrapped as a JSON-RPC result under the request's original id,
            // together with its tool event.
            var outcome = await _bridge.RunAsync(call, cancellationToken);
            return new McpResponse(McpResult(id, outcome.Result), outcome.Event);
        }

        private void CancelToolCall(JsonElement message)
        {
            // Only a string or number requestId can match a running call's identity; anything else
            // is ignored.
            if (!message.TryGetProperty("params", out var parameters) ||
                !parameters.TryGetProperty("requestId", out var requested) ||
                requested.ValueKind is not (JsonValueKind.String or JsonValueKind.Number))
            {
                return;
            }
            RunningToolCall? running;
            lock (_route)
            {
                running = _toolCalls.FirstOrDefault(active => JsonElement.DeepEquals(active.Id, requested));
            }
            Cancel(running);
        }

        /// <summary>
        /// A null call is a no-op, since the cancelled request may already have finished.
        /// </summary>
        private void Cancel(RunningToolCall? running)
        {
            try
            {
                running?.Cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The call completed and released its cancellation source.
            }
            catch (AggregateException exception)
            {
                lock (_route)
                {
                    _toolFailures.Add(exception);
                }
            }
        }

        private void EmitFor(ClaudeAgentClient.ClaudeAgentSession.TurnTarget origin, LlmAgentEvent item)
        {
            lock (_route)
            {
                // The current target is the host turn if there is one, otherwise the provider
                // turn.
                var current = _host as ClaudeAgentClient.ClaudeAgentSession.TurnTarget ?? _provider;
                if (origin == null || !ReferenceEquals(current, origin))
                {
                    return; // Result belongs to a discarded steer, so it must not surface in the replacement.
                }
                // Host turn events are recorded and written to that turn's own channel; otherwise
                // they go to the session-wide stream read by ObserveAsync.
                if (_host is { } host)
                {
                    _record(item);
                    host.Events.Writer.TryWrite(item);
                    return;
                }
                _sessionEvents.Writer.TryWrite(item);
            }
        }

        private PendingToolCall? TakePendingToolCall(string name, JsonElement arguments)
        {
            // An exact match on name and arguments is tried first, then the first entry with the
            // same name; the chosen entry is removed so it cannot be matched twice, and null means
            // nothing was queued for that name.
            var index = _pendingToolCalls.FindIndex(candidate =>
                string.Equals(candidate.Name, name, StringComparison.Ordinal) &&
                JsonElement.DeepEquals(candidate.Arguments, arguments));
            if (index < 0)
            {
                index = _pendingToolCalls.FindIndex(candidate =>
                    string.Equals(candidate.Name, name, StringComparison.Ordinal));
            }
            if (index < 0)
            {
                return null;
            }
            var pending = _pendingToolCalls[index];
            _pendingToolCalls.RemoveAt(index);
            return pending;
        }

        private IEnumerable<LlmAgentEvent> MapAssistantMessage(
            JsonElement root,
            string turnId,
            HashSet<string> completedMessages)
        {
            // Messages without a content array, or with an error field, produce no events.
            if (!root.TryGetProperty("message", out var message) ||
                message.ValueKind != JsonValueKind.Object ||
                !message.TryGetProperty("content", out var content) ||
                content.ValueKind != JsonValueKind.Array ||
                OptionalString(root, "error") is not null)
            {
                yield break;
            }
            var model = OptionalString(message, "model");
            if (model is not null)
            {
                ObserveModel(model);
            }
            // Without a message id the turn id is used, for example "message-" plus the turn id.
            var messageId = OptionalString(message, "id") ?? "message-" + turnId;
            var text = new List<string>();
            foreach (var part in content.EnumerateArray())
            {
                var type = OptionalString(part, "type") ?? string.Empty;
                if (string.Equals(type, "text", StringComparison.Ordinal) &&
                    OptionalString(part, "text") is { Length: > 0 } messageText)
                {
                    // Text parts are joined without a separator, so parts "Hel" and "lo" complete
                    // as "Hello".
                    text.Add(messageText);
                }
                else if (string.Equals(type, "tool_use", StringComparison.Ordinal))
                {
                    var name = LogicalToolName(OptionalString(part, "name") ?? string.Empty);
                    // A tool_use block missing an id gets a fresh one and missing input becomes an
                    // empty object. Entries are queued only as the caller enumerates this lazy
                    // iterator.
                    var callId = OptionalString(part, "id") ?? Guid.NewGuid().ToString("N");
                    var arguments = part.TryGetProperty("input", out var input)
                        ? input.Clone()
                        : JsonDocument.Parse("{}").RootElement.Clone();
                    _pendingToolCalls.Add(new PendingToolCall(callId, name, arguments));
                    yield return new LlmAgentToolEvent(
                        ThreadId,
                        turnId,
                        callId,
                        McpServerName,
                        name,
                        arguments,
                        null,
                        "inProgress",
                        null);
                }
            }
            // The set makes each message id complete at most once, even if the same message
            // arrives again.
            if (text.Count > 0 && completedMessages.Add(messageId))
            {
                yield return new LlmAgentMessageCompletedEvent(ThreadId, turnId, messageId, string.Concat(text));
            }
        }

        private IEnumerable<LlmAgentEvent> MapStreamEvent(
            JsonElement root,
            string turnId,
            bool reasoningText)
        {
            // Only content_block_delta events with a delta produce output; every other stream
            // event yields nothing.
            if (!root.TryGetProperty("event", out var @event) ||
                !string.Equals(OptionalString(@event, "type"), "content_block_delta", StringComparison.Ordinal) ||
                !@event.TryGetProperty("delta", out var delta))
            {
                yield break;
            }

            var deltaType = OptionalString(delta, "type") ?? string.Empty;
            // The block index names the channel, so index 2 becomes "content-2"; without an index
            // the turn id is used.
            var channelId = @event.TryGetProperty("index", out var index)
                ? "content-" + index.GetRawText()
                : "content-" + turnId;
            if (string.Equals(deltaType, "text_delta", StringComparison.Ordinal))
            {
                var text = OptionalString(delta, "text") ?? string.Empty;
                if (text.Length > 0)
                {
                    yield return new LlmAgentTextDeltaEvent(ThreadId, turnId, channelId, text);
                }
            }
            else if (reasoningText && string.Equals(deltaType, "thinking_delta", StringComparison.Ordinal))
            {
                var text = OptionalString(delta, "thinking") ?? string.Empty;
                if (text.Length > 0)
                {
                    yield return new LlmAgentReasoningDeltaEvent(ThreadId, turnId, channelId, text, true);
                }
            }
        }
    }
}
