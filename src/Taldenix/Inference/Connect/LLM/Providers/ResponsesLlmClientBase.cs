/*
 * Sends chat requests to a Responses-style HTTP endpoint and turns the reply into LlmStreamEvent
 * values that end in one LlmChatCompletionEvent. StreamAsync wraps StreamCoreAsync.
 * StreamCoreAsync prepares inline resources and hands the HTTP exchange to StreamResponseAsync,
 * which hands body parsing to ReadResponseBodyAsync. Each layer disposes what it owns in its own
 * finally block and reports any cleanup errors after the primary failure. BuildPayload is shared
 * by the local token estimate and the real send, so both see the same input, instructions, tools
 * and text sections. Tool names are rewritten to provider-safe names in the payload and mapped
 * back on every event that carries them.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Derived classes must implement ReasonsByDefault; every other hook has a default that either does
/// nothing or keeps the base behaviour.
/// </summary>
internal abstract class ResponsesLlmClientBase : LlmClientBase, ILlmContextEstimator, ILlmContinuationCodecSource
{
    private const string ResponseName = "OpenAI Responses";
    /// <summary>
    /// Selects how provider error bodies are read; both ThrowIfUnsuccessfulAsync and
    /// IsContextOverflow use it.
    /// </summary>
    protected override ProviderErrorReading ErrorReading => ProviderErrorReading.Responses;
    /// <summary>
    /// Null by default. It is passed to BuildInput when building the payload and to
    /// EncodeContinuationState when building the result.
    /// </summary>
    public virtual ILlmContinuationCodec? ContinuationCodec => null;
    /// <summary>
    /// The local estimate never carries a diagnostic message.
    /// </summary>
    public string? EstimateDiagnostic => null;
    protected ResponsesLlmClientBase(HttpClient http)
        : base(http)
    {
    }

    /// <summary>
    /// Defaults to zero. A derived class adds tokens for input items whose size the plain-text
    /// count cannot reflect. It receives the cloned input array, so it cannot change the payload.
    /// </summary>
    protected virtual long CountEncryptedState(JsonArray input) => 0;

    /// <summary>
    /// BuildPayload uses this to ask for a reasoning summary when the request sets no reasoning
    /// level.
    /// </summary>
    protected abstract bool ReasonsByDefault(LlmConnection connection, string modelId);

    /// <summary>
    /// When this returns false, BuildPayload writes no reasoning object at all, so neither effort
    /// nor summary is sent.
    /// </summary>
    protected virtual bool SendsReasoning(LlmProviderCapabilities capabilities) => true;

    /// <summary>
    /// Used as a fallback status only when the response resource has no "status" property.
    /// </summary>
    protected virtual string? TerminalStatusFromEvent(JsonElement eventRoot) => null;

    /// <summary>
    /// Completes synchronously with the local count and does not consult the cancellation token.
    /// </summary>
    public virtual ValueTask<ContextEstimate?> EstimateAsync(LlmConnection connection,
        LlmChatRequest request, IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources,
        CancellationToken cancellationToken) =>
        ValueTask.FromResult<ContextEstimate?>(LocalEstimate(connection, request, resources));

    /// <summary>
    /// Builds the same payload the send path would build and counts its text, then adds
    /// encrypted-state tokens and media tokens. Every addition is checked, so a sum that overflows
    /// long throws OverflowException instead of wrapping around.
    /// </summary>
    protected ContextEstimate LocalEstimate(LlmConnection connection, LlmChatRequest request,
        IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources)
    {
        var capabilities = GetCapabilities(connection, request.ModelId);
        // Validation runs first, so an invalid request throws here just as it would when sent.
        ValidateRequest(connection, request, capabilities);
        var enforcement = ResolveStructuredOutputEnforcement(connection, request, capabilities);
        var messages = request.Messages;
        // Clears Resources and strips media so BuildPayload writes no inline bytes. The untouched
        // messages stay in the local variable for media counting.
        request = request with
        {
            Resources = null,
            Messages = [.. messages.Select(WithoutMedia)]
        };
        // Takes the same arguments as the send path, without a resource preparation, so the
        // counted sections match what would be posted.
        var payload = BuildPayload(connection, request, enforcement,
            capabilities.SupportsStreaming != InferenceSupport.Supported);
        RequestJson.ApplyProviderOptions(payload, connection, request);
        // Media is sized from the original messages: attachments plus binary or data-carrying tool
        // output.
        var mediaTokens = messages.Sum(MediaTokens);
        // Tokens for referenced resources are added only when the helper returns a value.
        if (ResourceSizes.Tokens(messages, messages, resources) is { } messageResources)
        {
            mediaTokens = checked(mediaTokens + messageResources);
        }
        // Adapter-owned items such as encrypted state are counted by CountEncryptedState.
        var countable = new JsonObject
        {
            ["input"] = payload["input"]?.DeepClone(),
            ["instructions"] = payload["instructions"]?.DeepClone(),
            ["tools"] = payload["tools"]?.DeepClone(),
            ["text"] = payload["text"]?.DeepClone()
        };
        // The cast expects the cloned "input" node to be a JSON array.
        var encryptedState = CountEncryptedState((JsonArray)countable["input"]!);
        // Example: decoded text of 120 tokens, zero encrypted state and 85 media tokens give an
        // estimate of 205.
        return new(checked(LocalTokenCount.Count(DecodedText(countable)) + encryptedState + mediaTokens));
    }

    /// <summary>
    /// Flattens a JSON tree into space-separated text. Property names are kept, strings appear
    /// unquoted and other values appear as JSON text. Example: {"a":["x",1]} becomes "a x 1 ".
    /// </summary>
    internal static string DecodedText(JsonNode node)
    {
        var text = new StringBuilder();

        void Visit(JsonNode? current)
        {
            // A null node matches no case and adds nothing, so JSON nulls vanish from the count.
            switch (current)
            {
                case JsonObject obj:
                    foreach (var (name, value) in obj) { text.Append(name).Append(' '); Visit(value); }
                    break;
                case JsonArray arr:
                    foreach (var item in arr) { Visit(item); }
                    break;
                case JsonValue value:
                    // String values are written unescaped, so the count follows their characters
                    // rather than their JSON escaping.
                    text.Append(value.GetValueKind() == JsonValueKind.String
                            ? value.GetValue<string>()
                            : value.ToJsonString())
                       .Append(' ');
                    break;
            }
        }

        Visit(node);
        return text.ToString();
    }

    // Multimodal bytes are not tokenized as text; they are estimated separately.
    private static LlmChatMessage WithoutMedia(LlmChatMessage message) => message with
    {
        Attachments = [],
        ToolResults = [.. message.ToolResults.Select(result => result is LlmToolResult byValue ? byValue with
        {
            Output = byValue.Output with
            {
                Parts = [.. byValue.Output.Parts.Where(part => !IsMedia(part))]
            }
        } : result)]
    };

    /// <summary>
    /// A resource counts as media only when it carries inline Data. A session resource always
    /// counts as media.
    /// </summary>
    private static bool IsMedia(LlmToolOutputPart part) => part is LlmToolOutputBinary or
        LlmToolOutputResource { Data: not null } or LlmToolOutputSessionResource;

    /// <summary>
    /// Sums attachment-size estimates over a message's attachments and over the binary and
    /// data-carrying resource parts of its tool results. The resource branch reads BodyKind with a
    /// null-forgiving operator, so it requires BodyKind to be set whenever Data is.
    /// </summary>
    private static long MediaTokens(LlmChatMessage message)
    {
        long total = 0;
        foreach (var attachment in message.Attachments.OfType<LlmAttachment>())
        {
            total = checked(total + AttachmentTokens.Estimate(attachment.Kind, attachment.MediaType, attachment.Data.Span));
        }
        foreach (var part in message.ToolResults.OfType<LlmToolResult>().SelectMany(result => result.Output.Parts))
        {
            total = checked(part switch
            {
                LlmToolOutputBinary binary => total + AttachmentTokens.Estimate(binary.Kind, binary.MediaType, binary.Data.Span),
                LlmToolOutputResource { Data: { } data } resource => total + AttachmentTokens.Estimate(resource.BodyKind!.Value, resource.MediaType, data.Span),
                _ => total
            });
        }
        return total;
    }

    /// <summary>
    /// Wraps StreamCoreAsync and rewrites tool names in three event kinds: started, completed and
    /// the final completion result. A name with no logical mapping is passed through unchanged.
    /// </summary>
    public override async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmConnection connection,
        LlmChatRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The map is built once per call from the request's tools. BuildPayload builds it from the
        // same list, so Native and Logical share one mapping.
        var toolNames = ToolNames(request);
        await foreach (var streamEvent in StreamCoreAsync(connection, request, cancellationToken).ConfigureAwait(false))
        {
            // Provider-safe tool names are mapped back to the caller's names.
            yield return streamEvent switch
            {
                LlmToolCallStartedEvent started =>
                    started with { Name = toolNames.Logical(started.Name) ?? started.Name },
                LlmToolCallCompletedEvent completed =>
                    completed with
                    {
                        ToolCall = completed.ToolCall with { Name = toolNames.Logical(completed.ToolCall.Name) ?? completed.ToolCall.Name }
                    },
                LlmChatCompletionEvent completed =>
                    completed with
                    {
                        Result = completed.Result with
                        {
                            ToolCalls = [.. completed.Result.ToolCalls.Select(call => call switch
                            {
                                LlmToolCall value => value with
                                {
                                    Name = toolNames.Logical(value.Name) ?? value.Name
                                },
                                _ => call
                            })]
                        }
                    },
                _ => streamEvent
            };
        }
    }

    /// <summary>
    /// Only LlmToolDefinition entries take part, and IsValidFunctionName is the predicate handed to
    /// the map.
    /// </summary>
    private static LlmToolNames ToolNames(LlmChatRequest request) => LlmToolNames.Create(
        request.Tools.OfType<LlmToolDefinition>().Select(tool => tool.Name),
        IsValidFunctionName);

    /// <summary>
    /// Accepts 1 to 64 characters of ASCII letters, digits, '-' or '_'. For example, "get_weather"
    /// passes, while "get weather" and an empty name fail.
    /// </summary>
    private static bool IsValidFunctionName(string name) =>
        name.Length is > 0 and <= 64 && name.All(character =>
            char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_');

    /// <summary>
    /// Adds resource preparation, cancellation fencing and a held-back completion around
    /// StreamResponseAsync.
    /// </summary>
    private async IAsyncEnumerable<LlmStreamEvent> StreamCoreAsync(
        LlmConnection connection,
        LlmChatRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The operation is entered before any work and disposed when the iterator ends.
        using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
        // From here on every await uses the operation's token instead of the caller's.
        cancellationToken = consumption.Token;
        // Checks cancellation before and after the operation's own fence, so a cancel raised while
        // fencing is also seen.
        void Fence()
        {
            cancellationToken.ThrowIfCancellationRequested();
            consumption.Fence();
            cancellationToken.ThrowIfCancellationRequested();
        }
        Fence();

        request = ClientTools.Snapshot(request);

        var capabilities = GetCapabilities(connection, request.ModelId);
        ValidateRequest(connection, request, capabilities);
        var structuredEnforcement = ResolveStructuredOutputEnforcement(connection, request, capabilities);
        // Recorded before preparation replaces the request, so the fence after cleanup still knows
        // resources were involved.
        var resourceOwner = request.Resources is not null;
        LlmResourcePreparation? prepared = null;
        IAsyncEnumerator<LlmStreamEvent>? enumerator = null;
        Exception? failure = null;
        // Holds the completion event when resources are owned, so it can be released only after
        // cleanup.
        LlmChatCompletionEvent? deferredCompletion = null;
        try
        {
            try
            {
                if (request.Resources is not null)
                {
                    // Inline resources are prepared first. The prepared request is validated again
                    // because it differs from the one checked above.
                    prepared = await LlmResourcePreparation
                        .PrepareInlineAsync(request, Fence, cancellationToken, false)
                        .ConfigureAwait(false);
                    ValidateRequest(connection, prepared.Request, capabilities);
                    Fence();
                    request = prepared.Request;
                }
                var payload = BuildPayload(connection, request, structuredEnforcement,
                    capabilities.SupportsStreaming != InferenceSupport.Supported, prepared);
                RequestJson.ApplyProviderOptions(payload, connection, request);
                // The strings returned here travel down as payload secrets and are redacted from
                // errors and diagnostics along with the request headers.
                var hostedAuthorization = await RemoteMcpAuthorization.ApplyAsync(payload, request.HostedTools, cancellationToken).ConfigureAwait(false);
                Fence();
                // Creating the enumerator does not send anything; the HTTP request starts on the
                // first MoveNextAsync below.
                enumerator = StreamResponseAsync(connection, request, payload, capabilities,
                    structuredEnforcement, consumption, prepared is not null, hostedAuthorization,
                    cancellationToken).GetAsyncEnumerator(cancellationToken);
            }
            catch (Exception exception)
            {
                // The failure is stored so the finally block can list it first. With prepared
                // resources it is wrapped as a resource failure. The trailing throw never runs; it
                // only marks the end of the block for the language.
                failure = prepared is null ? exception : LlmResourcePreparation.AsResourceFailure(exception, cancellationToken);
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                throw;
            }

            // The enumerator is advanced by hand because C# does not allow yield return inside a
            // try block that has a catch clause.
            while (true)
            {
                bool moved;
                try
                {
                    moved = await enumerator.MoveNextAsync().ConfigureAwait(false);
                    // Fencing after every move makes a cancellation raised between events stop the
                    // stream at the next step.
                    Fence();
                }
                catch (Exception exception)
                {
                    failure = prepared is null ? exception : LlmResourcePreparation.AsResourceFailure(exception, cancellationToken);
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                    throw;
                }

                if (!moved)
                {
                    break;
                }

                // With owned resources, the completion is withheld until they are released.
                if (prepared is not null && enumerator.Current is LlmChatCompletionEvent completion)
                {
                    // The loop keeps draining after the completion, so the inner stream and its
                    // finally block run to the end before anything more is yielded.
                    deferredCompletion = completion;
                    continue;
                }

                yield return enumerator.Current;
            }
        }
        finally
        {
            // The inner enumerator is disposed first, which runs StreamResponseAsync's own
            // cleanup. The prepared resources are disposed next. Each step runs even if the one
            // before it failed.
            var cleanup = new List<Exception>();
            try
            {
                if (enumerator is not null)
                    await enumerator.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // With prepared resources the error is wrapped as a cleanup failure, with the
                // enumerator named as the object left behind.
                cleanup.Add(prepared is null ? exception : LlmResourcePreparation.AsCleanupFailure(exception, null, enumerator));
            }
            try
            {
                if (prepared is not null)
                    await prepared.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                cleanup.Add(LlmResourcePreparation.AsResourceFailure(exception, cancellationToken));
            }
            // If only the primary failure exists, nothing is thrown here and that exception
            // propagates on its own.
            if (cleanup.Count > 0)
            {
                if (failure is not null)
                    // The primary failure comes first.
                    cleanup.Insert(0, failure);
                // A single error is rethrown as it is. Two or more are raised together as an
                // AggregateException with the primary failure first.
                if (cleanup.Count == 1)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanup[0]).Throw();
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                    new AggregateException(cleanup)).Throw();
            }
        }

        // A final fence after cleanup. A cancellation here is reported as a resource failure only
        // when the request owned resources.
        try
        {
            Fence();
        }
        catch (Exception exception) when (resourceOwner)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                LlmResourcePreparation.AsResourceFailure(exception, cancellationToken)).Throw();
            throw;
        }

        // The held-back completion becomes the last event and is yielded only after cleanup and
        // the final fence succeed.
        if (deferredCompletion is not null)
        {
            yield return deferredCompletion;
        }
    }

    /// <summary>
    /// Performs one POST. It collects secrets for redaction, may publish an account-usage event,
    /// checks the status code, opens the body stream when streaming is supported, and then yields
    /// whatever ReadResponseBodyAsync produces.
    /// </summary>
    private async IAsyncEnumerable<LlmStreamEvent> StreamResponseAsync(
        LlmConnection connection,
        LlmChatRequest request, JsonObject payload, LlmProviderCapabilities capabilities,
        LlmStructuredOutputEnforcement? enforcement,
        SdkHttpConsumption.Operation consumption,
        bool resourceAdmitted,
        IReadOnlyList<string> payloadSecrets,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        HttpRequestMessage? message = null;
        HttpResponseMessage? response = null;
        Stream? stream = null;
        IAsyncEnumerator<LlmStreamEvent>? enumerator = null;
        Exception? failure = null;
        try
        {
            LlmCredential? credential;
            string[] secrets;
            LlmStreamEvent? usageEvent;
            try
            {
                // Message, response, stream and enumerator are assigned step by step, so the
                // finally block disposes only what was actually created.
                message = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri(connection, request))
                {
                    Content = RequestJson.Content(payload)
                };
                ApplyRequestHeaders(message, connection, request);
                // The parsed credential goes to every error and diagnostic path so it can be
                // redacted there.
                credential = LlmCredential.Parse(connection.Credential);
                // ResponseHeadersRead returns once the headers arrive, so the body can be read as
                // it streams in.
                response = await Http.SendAsync(
                        message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                var payloadValues = new List<string>();
                // Every request header value is treated as a secret, together with the payload
                // secrets from hosted-tool authorization.
                payloadValues.AddRange(message.Headers.SelectMany(header => header.Value));
                payloadValues.AddRange(payloadSecrets);
                secrets = payloadValues.ToArray();
                // Usage is read from the headers and yielded before ThrowIfUnsuccessfulAsync, so a
                // failing response still reports its usage.
                var accountUsageSnapshot = ObserveAccountUsage(response);
                usageEvent = accountUsageSnapshot is not null
                    ? consumption.Publish<LlmStreamEvent>(new AccountUsageObservedEvent(accountUsageSnapshot))
                    : null;
            }
            catch (Exception exception)
            {
                failure = exception;
                throw;
            }

            if (usageEvent is not null)
            {
                yield return usageEvent;
            }

            try
            {
                // An unsuccessful status throws here, before any body is read.
                await ThrowIfUnsuccessfulAsync(response, credential, secrets, cancellationToken)
                    .ConfigureAwait(false);
                // Without streaming support the stream stays null and ReadResponseBodyAsync reads
                // the content as one string instead.
                if (capabilities.SupportsStreaming == InferenceSupport.Supported)
                {
                    stream = await SdkHttpConsumption.ReadAsStreamAsync(response.Content, cancellationToken)
                        .ConfigureAwait(false);
                }
                enumerator = ReadResponseBodyAsync(connection, request, response, stream, capabilities,
                    enforcement, credential, consumption, secrets, cancellationToken).GetAsyncEnumerator(cancellationToken);
            }
            catch (Exception exception)
            {
                failure = exception;
                throw;
            }

            while (true)
            {
                bool moved;
                try
                {
                    // Advanced by hand for the same reason as in StreamCoreAsync, so a failure is
                    // recorded before it propagates.
                    moved = await enumerator.MoveNextAsync().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    failure = exception;
                    throw;
                }

                if (!moved)
                {
                    break;
                }

                yield return enumerator.Current;
            }
        }
        finally
        {
            var cleanup = new List<Exception>();
            // With admitted resources, each error is wrapped as a cleanup failure naming the
            // object left undisposed.
            void Record(Exception error, object? refusedOwner = null) =>
                cleanup.Add(resourceAdmitted ? LlmResourcePreparation.AsCleanupFailure(error, null, refusedOwner) : error);

            // A body whose close failed stays with the recorded failure instead of
            // being disposed underneath it.
            var enumeratorFailed = false;
            try
            {
                if (enumerator is not null)
                    await enumerator.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                enumeratorFailed = true;
                // The tuple names everything still open after the enumerator failed to close.
                Record(exception, (enumerator, stream, response));
            }
            var streamFailed = false;
            try
            {
                // The stream is skipped when the enumerator failed to close, so it stays with that
                // failure.
                if (!enumeratorFailed && stream is not null)
                    await stream.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                streamFailed = true;
                Record(exception, (stream, response));
            }
            // The response is disposed only when both earlier steps succeeded.
            if (!enumeratorFailed && !streamFailed)
            {
                try
                {
                    response?.Dispose();
                }
                catch (Exception exception)
                {
                    Record(exception, response);
                }
            }
            try
            {
                // The request message is disposed in every case.
                message?.Dispose();
            }
            catch (Exception exception)
            {
                Record(exception, message);
            }
            // Errors are merged in the same way as in StreamCoreAsync: the primary failure first,
            // and an AggregateException only when there are two or more.
            if (cleanup.Count > 0)
            {
                if (failure is not null)
                    cleanup.Insert(0, failure);
                if (cleanup.Count == 1)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanup[0]).Throw();
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                    new AggregateException(cleanup)).Throw();
            }
        }
    }

    /// <summary>
    /// Returning null disables the idle timer for this connection and model.
    /// </summary>
    protected virtual ResponsesStreamIdle? StreamIdle(LlmConnection connection, string modelId) => null;

    /// <summary>
    /// The clock that drives the idle timer; a derived class can supply another TimeProvider.
    /// </summary>
    protected virtual TimeProvider StreamClock => TimeProvider.System;

    /// <summary>
    /// A non-null result is thrown before the event is handled, but after the reported model has
    /// been read.
    /// </summary>
    protected virtual Exception? ObserveStreamEvent(string? type, JsonElement root, HttpResponseMessage response) => null;

    // Reads SSE payloads; the optional idle timer ends a read that stops producing data.
    private async IAsyncEnumerable<string> ReadResponseDataAsync(
        Stream stream, HttpResponseMessage response, ResponsesStreamIdle? idle,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The source starts with an infinite delay and is armed again before every read, so the
        // limit covers each gap between payloads, not the whole stream.
        using var timers = idle is null
            ? null
            : new CancellationTokenSource(Timeout.InfiniteTimeSpan, StreamClock);

        using var combined = timers is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timers.Token);
        // Reads stop when either the caller's token or the idle timer fires.
        var token = combined?.Token ?? cancellationToken;
        await using var reader = Sse.ReadDataPayloadsAsync(stream, token).GetAsyncEnumerator(token);
        while (true)
        {
            if (timers is not null)
            {
                // Example: with After set to 30 seconds, payloads every 20 seconds never trip the
                // timer, but a 31-second gap does.
                timers.CancelAfter(idle!.Value.After);
            }

            bool moved;
            try
            {
                moved = await reader.MoveNextAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timers?.IsCancellationRequested == true
                                                     && !cancellationToken.IsCancellationRequested)
            {
                // The message truncates seconds to an integer, so 90.5 seconds reads as "90s".
                // This failure is never retried.
                throw new LlmProviderException(
                    $"The model stopped responding after {(int)idle!.Value.After.TotalSeconds}s.",
                    Transport, response.StatusCode, idle.Value.ProviderCode) { ShouldRetry = false };
            }
            catch (IOException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new LlmProviderException("The model response stream was interrupted.",
                    Transport, response.StatusCode, innerException: exception, isResponseStreamInterrupted: true) { ShouldRetry = true };
            }

            if (!moved)
            {
                yield break;
            }

            yield return reader.Current;
        }
    }

    /// <summary>
    /// Turns the response body into events. A non-streaming body is parsed once. A streaming body
    /// is read event by event until a terminal event yields the completion.
    /// </summary>
    private async IAsyncEnumerable<LlmStreamEvent> ReadResponseBodyAsync(
        LlmConnection connection, LlmChatRequest request,
        HttpResponseMessage response, Stream? stream, LlmProviderCapabilities capabilities,
        LlmStructuredOutputEnforcement? enforcement, LlmCredential? credential,
        SdkHttpConsumption.Operation consumption,
        IReadOnlyList<string> secrets,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (capabilities.SupportsStreaming != InferenceSupport.Supported)
        {
            // The unstreamed response is parsed once and emitted as the events
            // the SSE path would have produced.
            var body = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken);
            // Reasoning items are read only when SupportsReasoningText is not Supported, the same
            // condition that gates reasoning deltas on the streaming path.
            var completeEvents = await ReadCompleteResponseAsync(body, response, request, enforcement, credential,
                connection, capabilities.SupportsReasoningText != InferenceSupport.Supported, secrets,
                cancellationToken).ConfigureAwait(false);
            foreach (var completeEvent in completeEvents)
            {
                yield return consumption.Publish(completeEvent);
            }

            yield break;
        }

        // Streamed text and refusal accumulate here and serve as fallbacks when the final resource
        // carries no output text.
        var contentBuilder = new StringBuilder();
        var refusalBuilder = new StringBuilder();
        var toolCalls = new OpenAiToolCallStream();
        var hostedTools = CreateHostedToolObserver(() => ProtocolException(
            "OpenAI Responses returned a malformed hosted-tool observation.",
            response, string.Empty, credential, null, secrets));
        // Keyed by output_index, so the rebuilt output follows index order even when done events
        // arrive out of order.
        var completedOutput = new SortedDictionary<int, JsonElement>();
        var completionReturned = false;
        string? observedModel = null;
        // The stream is non-null here because this path runs only when streaming is supported.
        await foreach (var data in ReadResponseDataAsync(stream!, response,
                StreamIdle(connection, request.ModelId), cancellationToken))
        {
            // The end-of-stream sentinel is not JSON and carries no event.
            if (data == "[DONE]")
            {
                continue;
            }

            JsonDocument document;
            try
            {
                // Malformed JSON becomes a protocol exception that includes the raw payload.
                document = JsonDocument.Parse(data);
            }
            catch (JsonException exception)
            {
                throw ProtocolException("OpenAI Responses returned a malformed stream event.",
                    response, data, credential, exception, secrets);
            }

            // Each document is disposed after its event, so anything kept beyond this block must
            // be cloned.
            using (document)
            {
                var root = document.RootElement;
                var type = LlmJson.GetString(root, "type");
                // Observe the reported model before a later provider error can throw.
                if (LlmJson.GetObject(root, "response") is { } observedResource)
                    observedModel = ObservedModel.Read(observedResource, "model", Transport,
                        connection, credential, response.RequestMessage, observedModel,
                        secrets);
                // Runs before the switch, so a derived class can reject an event type before it is
                // interpreted.
                if (ObserveStreamEvent(type, root, response) is { } typeFailure) throw typeFailure;
                // The hosted-tool observer sees every event, including unknown kinds.
                foreach (var observed in hostedTools.Observe(root))
                {
                    yield return consumption.Publish(observed);
                }

                // Event types not listed here are ignored apart from the hosted-tool observation
                // above.
                switch (type)
                {
                    case "response.text.delta":
                    case "response.output_text.delta":
                    {
                        // An empty or missing delta produces no event.
                        var delta = LlmJson.GetString(root, "delta") ?? string.Empty;
                        if (delta.Length > 0)
                        {
                            contentBuilder.Append(delta);
                            yield return consumption.Publish<LlmStreamEvent>(new LlmTextDeltaEvent(delta));
                        }

                        break;
                    }
                    case "response.reasoning_summary_text.delta":
                    case "response.reasoning_text.delta":
                        // No reasoning delta events are emitted when reasoning text is Supported.
                        if (capabilities.SupportsReasoningText == InferenceSupport.Supported)
                        {
                            break;
                        }

                        var reasoningDelta = LlmJson.GetString(root, "delta");
                        if (!string.IsNullOrEmpty(reasoningDelta))
                        {
                            // The flag marks summary deltas, as opposed to full reasoning text.
                            yield return consumption.Publish<LlmStreamEvent>(new LlmReasoningDeltaEvent(
                                reasoningDelta, type == "response.reasoning_summary_text.delta"));
                        }

                        break;
                    case "response.refusal.delta":
                    {
                        var delta = LlmJson.GetString(root, "delta") ?? string.Empty;
                        if (delta.Length > 0)
                        {
                            refusalBuilder.Append(delta);
                            yield return consumption.Publish<LlmStreamEvent>(new LlmRefusalDeltaEvent(delta));
                        }

                        break;
                    }
                    case "response.output_item.added":
                        // The tool-call tracker decides which events an added output item
                        // produces.
                        foreach (var started in toolCalls.ObserveAdded(root))
                        {
                            yield return consumption.Publish(started);
                        }

                        break;
                    case "response.function_call_arguments.delta":
                        foreach (var argumentsDelta in toolCalls.ObserveArgumentsDelta(root))
                        {
                            yield return consumption.Publish(argumentsDelta);
                        }

                        break;
                    case "response.output_item.done":
                        if (root.TryGetProperty("item", out var completedItem))
                        {
                            // A missing index falls back to the current count. For example, with
                            // two items stored the item takes key 2, which can overwrite an
                            // existing key when the indices are sparse.
                            var itemIndex = LlmJson.GetInt(root, "output_index") is { } parsedIndex
                                ? parsedIndex
                                : completedOutput.Count;
                            // Cloned because the document is disposed at the end of this event.
                            completedOutput[itemIndex] = completedItem.Clone();
                        }
                        foreach (var argumentsDone in toolCalls.ObserveDone(root))
                        {
                            yield return consumption.Publish(argumentsDone);
                        }

                        break;
                    case "response.incomplete":
                    case "response.completed":
                    case "response.cancelled":
                    case "response.failed":
                    {
                        // A derived class may turn any terminal event into a failure before a
                        // result is built.
                        if (ObserveTerminalResponse(root, response) is { } terminalFailure)
                            throw terminalFailure;
                        // Fills in the output array from the collected items when the terminal
                        // event carries none.
                        var completedRoot = CompleteOutput(root, completedOutput, Transport);
                        // Throws instead when the terminal resource reports a context overflow.
                        var result = BuildResult(completedRoot, response, data, contentBuilder.ToString(),
                            refusalBuilder.ToString(), request.StructuredOutput, enforcement, credential,
                            connection, request.ModelId, observedModel, secrets);
                        // The tool-call tracker receives the final tool calls and may emit further
                        // events for them before the completion.
                        foreach (var missing in toolCalls.CompleteMissing(result.ToolCalls, false))
                        {
                            yield return consumption.Publish(missing);
                        }
                        // Hosted-tool completion events come before the completion event, and the
                        // result is then decorated with them.
                        var completedHostedTools = await hostedTools.CompleteAsync(root, cancellationToken)
                            .ConfigureAwait(false);
                        foreach (var hostedEvent in completedHostedTools)
                        {
                            yield return consumption.Publish(hostedEvent);
                        }
                        result = hostedTools.Decorate(result);
                        // Setting this flag ends the loop after this event, so any later payloads
                        // are never read.
                        completionReturned = true;
                        yield return consumption.Publish<LlmStreamEvent>(new LlmChatCompletionEvent(result));
                        break;
                    }
                    case "error":
                        // A stream error becomes an exception; whether it is retryable comes from
                        // StreamError.
                        throw StreamError(root, response, data, credential, secrets);
                }
            }

            if (completionReturned)
            {
                yield break;
            }
        }

        // A stream that ends without any terminal event is treated as interrupted and retryable.
        if (!completionReturned)
        {
            throw new LlmProviderException("The model response stream was interrupted.",
                Transport, response.StatusCode, isResponseStreamInterrupted: true) { ShouldRetry = true };
        }
    }

    /// <summary>
    /// Turns a non-success status into an exception, redacting the credential and secrets from it.
    /// </summary>
    protected virtual Task ThrowIfUnsuccessfulAsync(
        HttpResponseMessage response, LlmCredential? credential,
        IReadOnlyList<string> secrets, CancellationToken cancellationToken) =>
        ProviderHttp.ThrowIfUnsuccessfulAsync(response, Transport, credential,
            "OpenAI Responses request", secrets, ErrorReading, cancellationToken);

    // Deployment seam: relocated Responses endpoints.
    protected virtual Uri BuildRequestUri(LlmConnection connection, LlmChatRequest request) =>
        ProviderHttp.BuildUri(connection, "responses");

    // Deployment seam: providers may name a terminal status that OpenAI does
    // not. Returning null keeps the established OpenAI mapping.
    protected virtual LlmCompletionStatus? MapCompletionStatus(string? status, string? incompleteReason) => null;

    // Deployment seam: observe account usage from the response headers; null
    // when nothing is observed.
    protected virtual LlmAccountUsageSnapshot? ObserveAccountUsage(HttpResponseMessage response) => null;

    /// <summary>
    /// The factory builds the exception that the observer throws on a malformed observation.
    /// </summary>
    protected virtual ResponsesHostedToolObserver CreateHostedToolObserver(Func<Exception> malformed) => new ResponsesHostedToolsObserver(malformed);

    /// <summary>
    /// Handles a non-streamed reply. It parses the body, builds the result with empty streamed
    /// fallbacks, decorates it with hosted-tool events, and produces the same event sequence the
    /// streaming path would.
    /// </summary>
    private async Task<IReadOnlyList<LlmStreamEvent>> ReadCompleteResponseAsync(
        string body,
        HttpResponseMessage response,
        LlmChatRequest request,
        LlmStructuredOutputEnforcement? enforcement,
        LlmCredential? credential,
        LlmConnection connection,
        bool reasoningText,
        IReadOnlyList<string> secrets,
        CancellationToken token)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException exception)
        {
            throw ProtocolException("OpenAI Responses returned a malformed response.", response, body, credential, exception, secrets);
        }

        using (document)
        {
            var root = document.RootElement;
            // A root that is not a JSON object, such as an array or a string, is treated as a
            // malformed response.
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw ProtocolException("OpenAI Responses returned a malformed response.", response, body, credential, null, secrets);
            }

            // No model was observed earlier, so the model is read only from this body.
            var result = BuildResult(
                root,
                response,
                body,
                string.Empty,
                string.Empty,
                request.StructuredOutput,
                enforcement,
                credential,
                connection, request.ModelId, null, secrets);
            // Each reply gets a fresh observer, because observer state is tied to one response.
            var hosted = CreateHostedToolObserver(() => ProtocolException(
                "OpenAI Responses returned a malformed hosted-tool observation.",
                response, string.Empty, credential, null, secrets));
            var hostedEvents = await hosted.CompleteAsync(root, token).ConfigureAwait(false);
            result = hosted.Decorate(result);
            var events = CompleteResponseEvents.From(result,
                reasoningText ? ReadReasoning(root) : []).ToList();
            // Hosted-tool events go just before the final element of the event list, so they
            // precede the completion in the same way as on the streaming path.
            events.InsertRange(events.Count - 1, hostedEvents);
            return events;
        }
    }

    /// <summary>
    /// Collects reasoning text in output order. For each item of type "reasoning", summary parts
    /// come before content parts.
    /// </summary>
    private static List<LlmReasoningText> ReadReasoning(JsonElement root)
    {
        var reasoning = new List<LlmReasoningText>();

        void AddReasoning(JsonElement item, string property, string partType, bool isSummary)
        {
            // A missing or non-array property adds nothing.
            if (!item.TryGetProperty(property, out var parts) || parts.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var part in parts.EnumerateArray())
            {
                // Only parts of the expected type that have a text string are kept; for example, a
                // summary part without "text" is skipped.
                if (LlmJson.GetString(part, "type") == partType &&
                    LlmJson.GetString(part, "text") is { } text)
                {
                    reasoning.Add(new(text, isSummary));
                }
            }
        }

        // A missing or non-array output yields an empty list.
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return reasoning;
        }

        foreach (var item in output.EnumerateArray())
        {
            if (LlmJson.GetString(item, "type") != "reasoning")
            {
                continue;
            }

            AddReasoning(item, "summary", "summary_text", true);
            AddReasoning(item, "content", "reasoning_text", false);
        }

        return reasoning;
    }

    /// <summary>
    /// Builds the request body. It projects messages into input items and copies the optional
    /// sampling, tier, reasoning, tool, format and cache settings only when they are set. It then
    /// rewrites function tool names to their native forms and appends hosted tools last.
    /// </summary>
    protected virtual JsonObject BuildPayload(
        LlmConnection connection,
        LlmChatRequest request,
        LlmStructuredOutputEnforcement? enforcement,
        bool stream,
        LlmResourcePreparation? resources = null)
    {
        // Tool outputs pass through ProjectToolOutput with the connection and model, and
        // continuation state through ContinuationCodec.
        var input = OpenAiResponsesTools.BuildInput(
            request,
            connection,
            OpenAiResponsesTools.BuildMessage,
            output => ProjectToolOutput(connection, request.ModelId, output),
            ContinuationCodec,
            null);

        var payload = new JsonObject
        {
            ["model"] = request.ModelId,
            ["input"] = input,
            ["stream"] = stream,
            // Conversation state owns replay. Encrypted reasoning is supplementary continuity.
            ["store"] = false
        };

        // Blank or whitespace-only instructions are left out.
        if (!string.IsNullOrWhiteSpace(request.Instructions))
        {
            payload["instructions"] = request.Instructions;
        }

        if (request.Temperature is { } temperature)
        {
            payload["temperature"] = temperature;
        }

        if (request.TopP is { } topP)
        {
            payload["top_p"] = topP;
        }

        if (request.MaxOutputTokens is { } maxOutputTokens)
        {
            payload["max_output_tokens"] = maxOutputTokens;
        }

        // Values mirror the OpenAI Responses enum; null (omit) defers to the account.
        var serviceTier = request.ServiceTier switch
        {
            LlmServiceTier.Economy => "flex",
            LlmServiceTier.Standard => "default",
            LlmServiceTier.Fast => "priority",
            _ => null
        };
        if (serviceTier is not null)
        {
            payload["service_tier"] = serviceTier;
        }

        var capabilities = GetCapabilities(connection, request.ModelId);
        // The effort is sent only when the request names a reasoning level.
        if (SendsReasoning(capabilities))
        {
            if (request.ReasoningLevel is { } reasoningLevel)
            {
                payload["reasoning"] = new JsonObject { ["effort"] = LlmReasoningEffort.OpenAiWord(reasoningLevel) };
            }

            // A summary is requested when reasoning text is not Supported, the level is not None,
            // and either a level was given or the model reasons by default. Example: with no level
            // and ReasonsByDefault true, the payload gets reasoning {summary: "auto"} and no
            // effort.
            if (capabilities.SupportsReasoningText != InferenceSupport.Supported &&
                request.ReasoningLevel != LlmReasoningLevel.None &&
                (request.ReasoningLevel is not null || ReasonsByDefault(connection, request.ModelId)))
            {
                // Reuses the effort object when one was written, instead of replacing it.
                payload["reasoning"] ??= new JsonObject();
                payload["reasoning"]!["summary"] = "auto";
            }
        }

        // Encrypted reasoning is always requested, followed by the includes for any hosted tools.
        payload["include"] = new JsonArray(
            new List<JsonNode?> { "reasoning.encrypted_content" }.Concat(
                HostedIncludes(request.HostedTools).Select(entry => (JsonNode?)entry)).ToArray());

        if (request.Tools.Count > 0)
        {
            payload["tools"] = OpenAiResponsesTools.BuildTools(request.Tools);
        }

        if (request.ToolChoice is { } toolChoice)
        {
            payload["tool_choice"] = OpenAiResponsesTools.BuildToolChoice(toolChoice);
        }

        if (request.AllowParallelToolCalls is { } allowParallelToolCalls)
        {
            payload["parallel_tool_calls"] = allowParallelToolCalls;
        }

        // Local-only validation sends no response format; the reply is checked after it arrives.
        if (request.StructuredOutput is not null && enforcement != LlmStructuredOutputEnforcement.LocalValidationOnly)
        {
            payload["text"] = BuildStructuredText(request.StructuredOutput, enforcement!.Value);
        }

        // The conversation key becomes the prompt cache key whenever it is set, whatever the cache
        // settings.
        if (request.ConversationKey is not null)
            payload["prompt_cache_key"] = request.ConversationKey;
        var cache = request.PromptCache;
        // Cache options apply only when the model's caching kind matches. Only Extended retention
        // writes a time-to-live.
        if (cache is not null && capabilities.PromptCache == PromptCaching.OpenAi)
        {
            PromptCaching.RejectRawOption(connection, request, "prompt_cache_options");
            if (cache.Retention == LlmPromptCacheRetention.Extended)
                payload["prompt_cache_options"] = new JsonObject { ["ttl"] = "30m" };
        }

        // Function tools, a named tool choice and earlier function_call input items are all
        // renamed, so the provider sees one consistent set of native names.
        var toolNames = ToolNames(request);
        foreach (var tool in (payload["tools"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().Where(tool => tool["type"]?.GetValue<string>() == "function"))
            tool["name"] = toolNames.Native(tool["name"]!.GetValue<string>());
        if (payload["tool_choice"] is JsonObject { } choice && choice["name"] is { } choiceName)
            choice["name"] = toolNames.Native(choiceName.GetValue<string>());
        foreach (var call in ((JsonArray)payload["input"]!).OfType<JsonObject>()
                .Where(item => item["type"]?.GetValue<string>() == "function_call"))
            call["name"] = toolNames.Native(call["name"]!.GetValue<string>());
        // Hosted tools are appended after the renaming, and a tools array is created when the
        // request had no function tools.
        foreach (var hostedTool in request.HostedTools)
        {
            ((payload["tools"] as JsonArray) ?? (payload["tools"] = new JsonArray()).AsArray()).Add(WriteHostedTool(hostedTool));
        }

        return payload;
    }

    /// <summary>
    /// Writes the JSON entry for one hosted tool. Any other tool kind throws NotSupportedException.
    /// </summary>
    protected virtual JsonObject WriteHostedTool(LlmHostedTool tool)
    {
        switch (tool)
        {
            case LlmImageGenerationTool image:
            {
                var node = new JsonObject { ["type"] = "image_generation" };
                // Auto leaves out the action, so the provider chooses.
                if (image.Action != LlmImageGenerationAction.Auto)
                {
                    node["action"] = image.Action == LlmImageGenerationAction.Edit ? "edit" : "generate";
                }

                return node;
            }
            case LlmWebSearchTool web:
            {
                var node = new JsonObject { ["type"] = "web_search" };
                // A domain filter is written only for a non-empty list.
                if (web.AllowedDomains is { Count: > 0 } domains)
                {
                    node["filters"] = new JsonObject { ["allowed_domains"] = Strings(domains) };
                }

                return node;
            }
            case LlmCodeExecutionTool:
                return new JsonObject { ["type"] = "code_interpreter", ["container"] = new JsonObject { ["type"] = "auto" } };
            case LlmDocumentSearchTool search:
            {
                var node = new JsonObject { ["type"] = "file_search", ["vector_store_ids"] = Strings(search.CollectionIds) };
                if (search.MaxResults is { } maxResults)
                {
                    node["max_num_results"] = maxResults;
                }

                return node;
            }
            case LlmRemoteMcpTool mcp:
            {
                var node = new JsonObject { ["type"] = "mcp", ["server_label"] = mcp.ServerLabel, ["server_url"] = mcp.ServerUrl };
                if (mcp.AllowedTools is { } tools)
                {
                    node["allowed_tools"] = Strings(tools);
                }

                if (mcp.Headers is { } headers)
                {
                    // Header pairs are copied as string properties into the tool entry.
                    node["headers"] = new JsonObject(headers.Select(pair => KeyValuePair.Create<string, JsonNode?>(pair.Key, pair.Value)));
                }

                // Remote tool calls are always sent without a request for approval.
                node["require_approval"] = "never";
                return node;
            }
            default:
                throw new NotSupportedException("This route does not implement " + HostedTools.Name(tool.Kind) + ".");
        }
    }

    /// <summary>
    /// Adds one extra include per hosted tool kind present; repeated tools of the same kind add it
    /// only once.
    /// </summary>
    protected virtual IReadOnlyList<string> HostedIncludes(IReadOnlyList<LlmHostedTool> tools)
    {
        var includes = new List<string>();
        if (tools.OfType<LlmWebSearchTool>().Any()) includes.Add("web_search_call.action.sources");
        if (tools.OfType<LlmDocumentSearchTool>().Any()) includes.Add("file_search_call.results");
        if (tools.OfType<LlmCodeExecutionTool>().Any()) includes.Add("code_interpreter_call.outputs");
        return includes;
    }

    protected static JsonArray Strings(IEnumerable<string> values)=>new(values.Select(value=>(JsonNode?)value).ToArray());

    /// <summary>
    /// Returns null when no structured output is requested; otherwise the shared resolver decides
    /// from the capabilities.
    /// </summary>
    protected virtual LlmStructuredOutputEnforcement? ResolveStructuredOutputEnforcement(
        LlmConnection connection,
        LlmChatRequest request,
        LlmProviderCapabilities capabilities)
    {
        if (request.StructuredOutput is null)
        {
            return null;
        }

        return StructuredOutput.ResolveEnforcement(request.StructuredOutput, capabilities);
    }

    /// <summary>
    /// Returns the root unchanged when no items were collected or the terminal resource already has
    /// a non-empty output array. Otherwise it rebuilds the root with the collected items in index
    /// order.
    /// </summary>
    private static JsonElement CompleteOutput(
        JsonElement root, SortedDictionary<int, JsonElement> completedOutput, LlmTransport transport)
    {
        // Streams nest the resource under "response"; a bare resource is used as it is.
        var responseRoot = root.TryGetProperty("response", out var resource) ? resource : root;
        if (completedOutput.Count == 0 ||
            responseRoot.TryGetProperty("output", out var output) &&
            output.ValueKind == JsonValueKind.Array && output.GetArrayLength() > 0)
        {
            return root;
        }

        // JsonElement cannot be edited, so the root goes through a mutable node and is parsed
        // back.
        var completeRoot = JsonNode.Parse(root.GetRawText())!.AsObject();
        (completeRoot["response"] as JsonObject ?? completeRoot)["output"] = new JsonArray(
            completedOutput.Values.Select(item => JsonNode.Parse(item.GetRawText()))
                .ToArray());
        return JsonElement.Parse(completeRoot.ToJsonString());
    }

    /// <summary>
    /// Applies the connection's headers to the outgoing request.
    /// </summary>
    protected virtual void ApplyRequestHeaders(HttpRequestMessage message,
        LlmConnection connection, LlmChatRequest request) =>
        ProviderHttp.ApplyHeaders(message, connection, true);

    // Providers that speak the JSON schema format receive {type: "json_schema", strict: false};
    // providers using the simpler JSON object format receive {type: "json_object"}.
    private static JsonObject BuildStructuredText(
        LlmStructuredOutputRequest structured,
        LlmStructuredOutputEnforcement enforcement)
    {
        var format = enforcement switch
        {
            LlmStructuredOutputEnforcement.ProviderJsonSchema => new JsonObject
            {
                ["type"] = "json_schema",
                ["name"] = structured.Name,
                ["strict"] = false,
                ["schema"] = JsonNode.Parse(structured.Schema.GetRawText())
            },
            LlmStructuredOutputEnforcement.ProviderJsonObject => new JsonObject
            {
                ["type"] = "json_object"
            },
            LlmStructuredOutputEnforcement.LocalValidationOnly => throw new ArgumentException(
                "Local validation does not add a provider response format.", nameof(enforcement)),
            _ => throw new ArgumentOutOfRangeException(nameof(enforcement))
        };

        // A description is added only to a JSON schema format.
        if (!string.IsNullOrWhiteSpace(structured.Description) &&
            enforcement == LlmStructuredOutputEnforcement.ProviderJsonSchema)
        {
            format["description"] = structured.Description;
        }

        return new JsonObject { ["format"] = format };
    }

    /// <summary>
    /// Checks for a context overflow before building anything, so an overflow raises a stream error
    /// instead of producing a result.
    /// </summary>
    private LlmChatResult BuildResult(JsonElement eventRoot, HttpResponseMessage response, string rawEvent,
        string streamedText, string streamedRefusal, LlmStructuredOutputRequest? structuredRequest,
        LlmStructuredOutputEnforcement? enforcement, LlmCredential? credential, LlmConnection connection,
        string modelId, string? observedModel = null, IEnumerable<string>? extraSecrets = null)
    {
        var root = LlmJson.GetObject(eventRoot, "response") ?? eventRoot;

        if (IsContextOverflow(root))
        {
            throw StreamError(root, response, rawEvent, credential, extraSecrets);
        }

        return BuildResultCore(eventRoot, response, rawEvent, streamedText, streamedRefusal,
            structuredRequest, enforcement, credential, connection, modelId, observedModel, extraSecrets);
    }

    /// <summary>
    /// Assembles the result. Output text wins over streamed text, and a refusal wins over every
    /// status. Example: status "completed" with two tool calls gives RequiresAction and finish
    /// reason "tool_calls".
    /// </summary>
    private LlmChatResult BuildResultCore(JsonElement eventRoot, HttpResponseMessage response, string rawEvent,
        string streamedText, string streamedRefusal, LlmStructuredOutputRequest? structuredRequest,
        LlmStructuredOutputEnforcement? enforcement, LlmCredential? credential, LlmConnection connection,
        string modelId, string? observedModel, IEnumerable<string>? extraSecrets)
    {
        // Streams may nest the resource under "response".
        var root = eventRoot.TryGetProperty("response", out var nestedResponse) && nestedResponse.ValueKind == JsonValueKind.Object
            ? nestedResponse
            : eventRoot;

        // Output text and refusal come from the final resource; the streamed builders serve only
        // as fallbacks when these are empty.
        var (content, refusal) = ReadOutput(root, connection.Transport);
        content = content.Length > 0 ? content : streamedText;
        refusal = refusal.Length > 0 ? refusal : streamedRefusal;
        var toolCalls = OpenAiResponsesTools.ReadToolCalls(root, connection.Transport);
        var providerStatus = LlmJson.GetString(root, "status")
            ?? TerminalStatusFromEvent(eventRoot);
        var incompleteReason = LlmJson.GetObject(root, "incomplete_details") is { } details
            ? LlmJson.GetString(details, "reason") : null;
        // A derived status mapping is tried first. Any status neither it nor the built-in table
        // knows becomes Unknown.
        var status = refusal.Length > 0 ? LlmCompletionStatus.Refused
            : (providerStatus is null ? null : MapCompletionStatus(providerStatus, incompleteReason))
            ?? providerStatus switch
            {
                "incomplete" or "cancelled" => LlmCompletionStatus.Incomplete,
                "failed" => LlmCompletionStatus.Failed,
                "completed" when toolCalls.Length == 0 => LlmCompletionStatus.Completed,
                "completed" => LlmCompletionStatus.RequiresAction,
                _ => LlmCompletionStatus.Unknown
            };

        LlmStructuredOutputValidation? structuredOutputValidation = null;
        // Structured output is not validated while tool calls are pending. After a refusal it is
        // marked as not evaluated.
        if (structuredRequest is not null && enforcement is not null && status != LlmCompletionStatus.RequiresAction)
        {
            structuredOutputValidation = refusal.Length > 0
                ? new LlmStructuredOutputValidation(
                    enforcement.Value,
                    false,
                    false,
                    ["Structured output was not evaluated because the provider refused the request."])
                : StructuredOutput.Validate(content, structuredRequest, enforcement.Value);
        }

        // Usage is read once and shared by the result and the continuation state.
        var usage = ReadUsage(root);
        var result = new LlmChatResult
        {
            Text = content,
            ModelId = ObservedModel.Read(root, "model", Transport,
                connection, credential, response.RequestMessage, observedModel, extraSecrets),
            Refusal = refusal.Length == 0 ? null : refusal,
            Status = status,
            FinishReason = status == LlmCompletionStatus.RequiresAction ? "tool_calls" : providerStatus,
            IncompleteReason = incompleteReason,
            Usage = usage,
            ProviderResponseId = LlmJson.GetString(root, "id"),
            ToolCalls = toolCalls,
            ContinuationState = status is LlmCompletionStatus.Incomplete or LlmCompletionStatus.Failed or
                LlmCompletionStatus.Unknown
                    ? null
                    : OpenAiResponsesTools.EncodeContinuationState(root, connection, modelId, ContinuationCodec) is
                    { } state ? state with
                    {
                        InputTokens = usage?.InputTokens is { } inputTokens ? inputTokens : null,
                        OutputTokens = usage?.OutputTokens is { } outputTokens ? outputTokens : null
                    } : null,
            StructuredOutput = structuredOutputValidation,
            Diagnostics = new LlmProviderDiagnostics(
                (int)response.StatusCode,
                ProviderHttp.ReadRequestId(response, credential, extraSecrets),
                SecretRedactor.Sanitize(rawEvent, credential, extraSecrets ?? []))
        };
        return result;
    }

    /// <summary>
    /// Concatenates every output_text part and every refusal part across all output items, in
    /// order. Other part types are ignored.
    /// </summary>
    private static (string Content, string Refusal) ReadOutput(JsonElement root, LlmTransport transport)
    {
        var content = new StringBuilder();
        var refusal = new StringBuilder();
        // A missing or non-array output gives two empty strings.
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return (string.Empty, string.Empty);
        }

        foreach (var item in output.EnumerateArray())
        {
            if (!item.TryGetProperty("content", out var parts) || parts.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var part in parts.EnumerateArray())
            {
                switch (LlmJson.GetString(part, "type"))
                {
                    case "output_text":
                        content.Append(LlmJson.GetString(part, "text"));
                        break;
                    case "refusal":
                        refusal.Append(LlmJson.GetString(part, "refusal"));
                        break;
                }
            }
        }

        return (content.ToString(), refusal.ToString());
    }

    /// <summary>
    /// Returns null when there is no usage object. Detail objects, when present, add cached input
    /// tokens and reasoning output tokens.
    /// </summary>
    protected virtual LlmUsage? ReadUsage(JsonElement root)
    {
        if (LlmJson.GetObject(root, "usage") is not { } usageRoot)
        {
            return null;
        }

        var usage = new LlmUsage(
            LlmJson.GetInt(usageRoot, "input_tokens"),
            LlmJson.GetInt(usageRoot, "output_tokens"),
            LlmJson.GetInt(usageRoot, "total_tokens"));

        if (LlmJson.GetObject(usageRoot, "input_tokens_details") is { } inputDetails)
        {
            usage = usage with { CachedInputTokens = LlmJson.GetInt(inputDetails, "cached_tokens") };
        }

        if (LlmJson.GetObject(usageRoot, "output_tokens_details") is { } outputDetails)
        {
            usage = usage with { ReasoningOutputTokens = LlmJson.GetInt(outputDetails, "reasoning_tokens") };
        }

        return usage;
    }

    /// <summary>
    /// Builds the exception for an error event or an overflowing resource. Both the raw event and
    /// the parsed error are sanitized before use.
    /// </summary>
    private LlmProviderException StreamError(JsonElement root, HttpResponseMessage response, string rawEvent,
        LlmCredential? credential, IEnumerable<string>? extraSecrets = null)
    {
        var sanitized = SecretRedactor.Sanitize(rawEvent, credential, extraSecrets);
        var (code, message, _, _) =
            ProviderHttp.ReadProviderError(SecretRedactor.Sanitize(root.GetRawText(), credential, extraSecrets));
        // A fallback message is used when the error body has none.
        message ??= "The provider returned a stream error.";
        // A context overflow is never retried; other errors retry only when RetriesStreamError
        // allows it.
        return new LlmProviderException(
            message,
            Transport,
            response.StatusCode, code, ProviderHttp.ReadRequestId(response, credential, extraSecrets),
            isContextOverflow: IsContextOverflow(root), sanitizedResponseBody: sanitized)
        {
            ShouldRetry = !IsContextOverflow(root) && RetriesStreamError(root),
            Usage = ReadUsage(root)
        };
    }

    // Derived providers may mark specific stream errors as retryable.
    protected virtual bool RetriesStreamError(JsonElement errorEvent) => false;

    // Deployment hook: a derived provider may turn a terminal event into a failure.
    protected virtual Exception? ObserveTerminalResponse(JsonElement terminalEvent,
        HttpResponseMessage response) => null;

    /// <summary>
    /// An incomplete reason of context_length_exceeded counts as an overflow immediately. Otherwise
    /// the error object, or the root when there is none, goes to the error-reading classifier.
    /// </summary>
    private bool IsContextOverflow(JsonElement root)
    {
        if (LlmJson.GetObject(root, "incomplete_details") is { } details &&
            LlmJson.GetString(details, "reason") == "context_length_exceeded")
        {
            return true;
        }

        var errorRoot = LlmJson.GetObject(root, "error") ?? root;
        var error = new ProviderError(
            LlmJson.GetString(errorRoot, "code"),
            LlmJson.GetString(errorRoot, "type"),
            LlmJson.GetString(errorRoot, "message"),
            LlmJson.GetString(errorRoot, "param"));
        return ErrorReading.IsContextOverflow(error);
    }

    /// <summary>
    /// Starts from the managed agent capabilities and marks five further capabilities as supported.
    /// </summary>
    protected static LlmAgentCapabilities ManagedAbilities { get; } = ManagedAgentPolicy.Capabilities with
    {
        SupportsShellTools = InferenceSupport.Supported,
        SupportsNativeResume = InferenceSupport.Supported,
        SupportsExternalToolHandoff = InferenceSupport.Supported,
        SupportsFallbackModels = InferenceSupport.Supported,
        SupportsTurnCap = InferenceSupport.Supported,
    };
}
