/*
 * Runs an MCP client connection over HTTP, in either Streamable HTTP or the legacy HTTP+SSE style,
 * and picks the style from how the server answers the first POST. SendAsync posts each message. A
 * JSON reply body, or every message event on an SSE reply or on the standalone GET stream, is
 * pushed into one small bounded channel that ReadAsync drains. Background stream readers are
 * started through StartStream and tracked in a set guarded by a lock. Any stream failure goes
 * through Fail, which faults the pending legacy endpoint and completes the channel with an error.
 * DisposeAsync cancels the shared lifetime token, ends a Streamable session with DELETE and then
 * waits for every tracked stream.
 */
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Sdk;
using Taldenix.Mcp.Contracts;

namespace Taldenix.Agent.Plugins.Mcp;

internal sealed class McpHttpTransport : IMcpTransport, IAsyncDisposable
{
    /// <summary>
    /// Extra check on a legacy endpoint announced by the server, applied after
    /// McpConfiguration.AllowedAddress; the constructor supplies a same-origin default when none is
    /// given.
    /// </summary>
    private readonly Func<Uri, bool> allowedEndpoint;
    private readonly IWebClient client;
    private readonly McpServerConfig config;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send;
    private readonly Func<string, string>? redact;
    private readonly Action<string>? log;
    /// <summary>
    /// When false, SendAsync sets Dispatched on the deadline itself before calling send.
    /// </summary>
    private readonly bool sendMarksDispatch;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Capacity 4: writers await when the channel is full, so a slow reader holds back stream
    /// parsing and JSON replies instead of buffering without limit.
    /// </summary>
    private readonly Channel<McpInbound> messages = Channel.CreateBounded<McpInbound>(4);
    private readonly object gate = new();
    /// <summary>
    /// Background receive tasks, guarded by gate. StartStream caps the set at 4, and DisposeAsync
    /// awaits a snapshot of it.
    /// </summary>
    private readonly HashSet<Task> streams = [];
    /// <summary>
    /// Completed by the legacy stream's endpoint event, or faulted by Fail. Continuations run
    /// asynchronously so a waiting SendAsync does not resume inline on the SSE reader.
    /// </summary>
    private readonly TaskCompletionSource<Uri> legacyEndpoint =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Holds a Mode as an int so Volatile and Interlocked can be used. It starts at Unknown and
    /// then moves to Streamable on the first accepted POST, or to Legacy on fallback.
    /// </summary>
    private int mode;
    private string? session;
    private string? version;
    /// <summary>
    /// 0/1 flag so the standalone GET stream is started at most once.
    /// </summary>
    private int getStarted;
    private int disposed;

    private McpHttpTransport(IWebClient client, McpServerConfig config,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        Func<Uri, bool>? allowedEndpoint, Func<string, string>? redact, bool sendMarksDispatch,
        Action<string>? log)
    {
        this.sendMarksDispatch = sendMarksDispatch;
        this.redact = redact;
        this.log = log;
        this.allowedEndpoint = allowedEndpoint ?? (endpoint =>
            endpoint.GetLeftPart(UriPartial.Authority) ==
            config.Url.GetLeftPart(UriPartial.Authority));
        this.client = client;
        this.config = config;
        this.send = send;
    }

    /// <summary>
    /// Does no network I/O: the transport style is only discovered on the first SendAsync.
    /// </summary>
    internal static Task<McpHttpTransport> CreateAsync(IWebClient client, McpServerConfig config,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        CancellationToken cancellationToken, Func<Uri, bool>? allowedEndpoint = null,
        Func<string, string>? redact = null, bool sendMarksDispatch = false, Action<string>? log = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new McpHttpTransport(client, config, send, allowedEndpoint, redact,
            sendMarksDispatch, log));
    }

    private Mode Current => (Mode)Volatile.Read(ref mode);
    public bool CarriesOrigin => Current == Mode.Streamable;

    public void SetProtocolVersion(string version)
    {
        // A non-null version also adds the protocol header in Request and allows SendAsync to open
        // the standalone GET stream.
        this.version = version;
    }

    public async IAsyncEnumerable<McpInbound> ReadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var message in messages.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return message;
        }
    }

    public async Task SendAsync(ReadOnlyMemory<byte> message, long? requestId,
        CancellationToken cancellationToken, McpRequestDeadline? deadline = null)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // In legacy mode posts wait until the endpoint event has arrived; in Unknown and
        // Streamable modes they go to the configured Url.
        var destination = Current == Mode.Legacy
            ? await legacyEndpoint.Task.WaitAsync(cancellationToken).ConfigureAwait(false)
            : config.Url;
        using HttpRequestMessage request = Request(HttpMethod.Post, destination);
        request.Content = new ReadOnlyMemoryContent(message);
        request.Content.Headers.ContentType = new("application/json");
        if (deadline is not null)
        {
            request.Options.Set(McpRequestDeadline.Option, deadline);
            if (!sendMarksDispatch)
            {
                // No policy pipeline owns this send: mark it dispatched
                // directly so the overall deadline keeps bounding the
                // response (custom senders, tests).
                deadline.Dispatched = true;
            }
        }
        HttpResponseMessage response = await send(request, cancellationToken).ConfigureAwait(false);
        // A session id is accepted only as exactly one header value of 1 to 4096 visible ASCII
        // characters (0x21 to 0x7E). It is then sent on every later request built by Request.
        if (response.Headers.TryGetValues("MCP-Session-Id", out var values))
        {
            var found = values.ToArray();
            var value = found.Length == 1 ? found[0] : null;
            if (value is null or [] || value.Length > 4096 || value.Any(c => c is < (char)0x21 or > (char)0x7E))
            {
                response.Dispose();
                throw new InvalidDataException("Invalid MCP session identifier.");
            }
            session = value;
        }
        // Fallback is possible only while the mode is still Unknown. A 400, 404 or 405 switches to
        // Legacy and resends the same message once, this time to the announced endpoint.
        if (Current == Mode.Unknown && response.StatusCode is HttpStatusCode.BadRequest or
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            var refused = response.StatusCode;
            response.Dispose();
            await FallBackAsync(refused, cancellationToken).ConfigureAwait(false);
            await SendAsync(message, requestId, cancellationToken, deadline).ConfigureAwait(false);
            return;
        }
        // Once the mode is known, a 404 means the session is gone: Fail ends ReadAsync with an
        // error and the caller gets its own exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            Fail(new IOException("The MCP session expired."));
            throw new IOException("The MCP session expired.");
        }
        if (!response.IsSuccessStatusCode)
        {
            using (response)
            {
                throw await RejectedAsync(response, cancellationToken).ConfigureAwait(false);
            }
        }
        // Only promotes Unknown, so a connection already in Legacy stays there.
        Interlocked.CompareExchange(ref mode, (int)Mode.Streamable, (int)Mode.Unknown);
        // 202 carries no body, so there is nothing to enqueue.
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            response.Dispose();
        }
        else if (response.Content.Headers.ContentType?.MediaType == "text/event-stream")
        {
            try
            {
                // The background task takes ownership of the response. If StartStream refuses
                // (limit reached or disposed), no task owns it, so it is disposed here.
                StartStream(() => ReceivePostAsync(response, requestId));
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
        else
        {
            using (response)
            {
                if (response.Content.Headers.ContentType?.MediaType != "application/json")
                {
                    throw new InvalidDataException("Unsupported MCP response content type.");
                }
                var body = await response.Content.ReadAsStreamAsync(cancellationToken)
                    .ConfigureAwait(false);
                await using (body)
                {
                    using var buffer = new MemoryStream();
                    var chunk = new byte[8192];
                    // Reading the body is bounded by the caller's token, by disposal and by
                    // RequestSeconds; for example RequestSeconds 30 aborts a stalled body after 30
                    // s.
                    using var reading = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
                    reading.CancelAfter(TimeSpan.FromSeconds(config.Timeouts.RequestSeconds));
                    int read;
                    while ((read = await body.ReadAsync(chunk, reading.Token).ConfigureAwait(false)) != 0)
                    {
                        // Checked before writing, so the buffer never grows past 16 MiB
                        // (16,777,216 bytes).
                        if (buffer.Length + read > 16L * 1024L * 1024L)
                        {
                            throw new InvalidDataException("MCP response size limit exceeded.");
                        }
                        buffer.Write(chunk, 0, read);
                    }
                    // The whole JSON body becomes one inbound message tagged with the request id.
                    await EnqueueAsync(buffer.ToArray(), requestId, reading.Token).ConfigureAwait(false);
                }
            }
        }
        // The standalone server-to-client GET stream opens after the first successful Streamable
        // send that happens once a protocol version is set.
        if (version is not null && Current == Mode.Streamable &&
            Interlocked.Exchange(ref getStarted, 1) == 0)
        {
            StartStream(() => GetAsync(null, null, false, lifetime.Token));
        }
    }

    private async Task FallBackAsync(HttpStatusCode refused, CancellationToken cancellationToken)
    {
        // Failures surface as IOException from Fail; they are rewrapped with this reason so the
        // caller sees why legacy mode was tried.
        var reason = $"The server answered the Streamable HTTP initialize request with HTTP {(int)refused}";
        log?.Invoke(reason + ", so the connection uses the legacy HTTP+SSE transport.");
        Volatile.Write(ref mode, (int)Mode.Legacy);
        StartStream(() => GetAsync(null, null, true, lifetime.Token));
        try
        {
            await legacyEndpoint.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (IOException error)
        {
            throw new IOException(reason + ", and its legacy HTTP+SSE stream failed: " + error.Message, error);
        }
    }

    private async Task<McpHttpRejectedException> RejectedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var message = new StringBuilder($"The MCP HTTP request was rejected: HTTP {(int)response.StatusCode}");
        if (!string.IsNullOrWhiteSpace(response.ReasonPhrase))
        {
            message.Append(' ').Append(response.ReasonPhrase!.Trim());
        }
        message.Append('.');
        var retryHeader = response.Headers.RetryAfter;
        // Retry-After may be a delta or a date; a date is turned into time from now and clamped at
        // zero. A date 4.2 s ahead gives "Retry-After: 5 s." after rounding up.
        var delay = retryHeader is null ? null
            : retryHeader.Delta ?? (retryHeader.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);
        if (delay is { } wait)
        {
            delay = wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
            message.Append(CultureInfo.InvariantCulture, $" Retry-After: {(int)Math.Ceiling(delay.Value.TotalSeconds)} s.");
        }
        // A body excerpt is added only when a redaction function was supplied.
        var excerpt = redact is null ? null : await BodyExcerptAsync(response, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(excerpt))
        {
            message.Append(" Body: ").Append(excerpt);
        }
        return new(message.ToString(), response.StatusCode, delay);
    }

    private async Task<string?> BodyExcerptAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var type = response.Content.Headers.ContentType?.MediaType;
        // Only textual media types are read, so binary bodies never reach the message.
        if (type is null || (!type.StartsWith("text/", StringComparison.OrdinalIgnoreCase) &&
            !type.Equals("application/json", StringComparison.OrdinalIgnoreCase) &&
            !type.EndsWith("+json", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        // Reads at most 800 bytes within 2 s. Read errors are swallowed and whatever arrived so
        // far is still used.
        var buffer = new byte[800];
        var length = 0;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            await using var body = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            int read;
            while (length < buffer.Length && (read = await body.ReadAsync(buffer.AsMemory(length), deadline.Token).ConfigureAwait(false)) != 0)
            {
                length += read;
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or HttpRequestException)
        {
        }
        if (length == 0)
        {
            return null;
        }
        // Decoding does not throw, so invalid or cut-off UTF-8 becomes replacement characters. The
        // redacted text has its whitespace runs collapsed to single spaces and is cut at 200
        // characters plus "...".
        var excerpt = string.Join(' ', redact!(new UTF8Encoding(false, false).GetString(buffer, 0, length))
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return excerpt.Length <= 200 ? excerpt : excerpt[..200] + "...";
    }

    private HttpRequestMessage Request(HttpMethod method, Uri destination)
    {
        var request = new HttpRequestMessage(method, destination);
        // Both JSON and SSE are accepted on every request, because a POST may be answered either
        // way.
        request.Headers.Accept.Add(new("application/json"));
        request.Headers.Accept.Add(new("text/event-stream"));
        if (session is not null)
        {
            request.Headers.Add("MCP-Session-Id", session);
        }
        // Legacy servers get no protocol version header.
        if (version is not null && Current != Mode.Legacy)
        {
            request.Headers.Add("MCP-Protocol-Version", version);
        }
        return request;
    }

    /// <summary>
    /// Opens a GET event stream. Errors thrown here reach Run in StartStream, which passes them to
    /// Fail.
    /// </summary>
    private async Task GetAsync(string? cursor, StreamCursor? state, bool legacy, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = Request(HttpMethod.Get, config.Url);
        if (cursor is not null)
        {
            request.Headers.Add("Last-Event-ID", cursor);
        }
        HttpResponseMessage response = await send(request, cancellationToken).ConfigureAwait(false);
        // A 405 on a fresh Streamable GET means the server offers no standalone stream; that is
        // not an error, so the task just ends.
        if (!legacy && cursor is null && response.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            response.Dispose();
            return;
        }
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "text/event-stream")
        {
            var reason = response.IsSuccessStatusCode
                ? "content type " + (response.Content.Headers.ContentType?.MediaType ?? "none")
                : "HTTP " + ((int)response.StatusCode);
            response.Dispose();
            throw new IOException("The MCP event stream could not connect (" + reason + ").");
        }
        await ReceiveSseAsync(response, state ?? new(), legacy, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the SSE reply to one POST; requestId tags its messages so the reader can match them.
    /// </summary>
    private async Task ReceivePostAsync(HttpResponseMessage response, long? requestId)
    {
        try
        {
            await ReceiveSseAsync(response, new(), false, lifetime.Token, post: true, origin: requestId)
                .ConfigureAwait(false);
        }
        catch (IOException error) when (!lifetime.IsCancellationRequested)
        {
            // A stream that ends before answering would strand the correlated
            // request: convert its origin into a bounded transport failure.
            if (requestId is not { } origin)
            {
                return;
            }
            // -32603 is the JSON-RPC internal error code. Enqueuing this error answers the waiting
            // request instead of leaving it open.
            var failure = McpFraming.Encode(new
            {
                jsonrpc = "2.0",
                id = origin,
                error = new { code = -32603, message = "The MCP response stream ended early: " + error.Message },
            });
            await EnqueueAsync(failure.ToArray(), origin, lifetime.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Parses server-sent events line by line. When a stream ends, it reconnects with GET and
    /// Last-Event-ID if the stream is resumable.
    /// </summary>
    private async Task ReceiveSseAsync(HttpResponseMessage initial, StreamCursor cursor, bool legacy,
        CancellationToken cancellationToken, bool post = false, long? origin = null)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (post)
        {
            // A POST reply stream is bounded by MaxOperationSeconds overall; standalone streams
            // are bounded only by the caller's token.
            operation.CancelAfter(TimeSpan.FromSeconds(config.Timeouts.MaxOperationSeconds));
        }
        cancellationToken = operation.Token;
        var response = initial;
        // Set once a message has an id and no method, which is a JSON-RPC response; that is what
        // lets a POST stream finish.
        var receivedResponse = false;
        while (true)
        {
            try
            {
                using var current = response;
                var body = await current.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using (body)
                {
                    var kind = "message";
                    string? eventId = null;
                    var data = new StringBuilder();
                    var bytes = 0;
                    await foreach (var rawLine in McpFraming.LinesAsync(body, cancellationToken).ConfigureAwait(false))
                    {
                        // A blank line dispatches the event that has been collected.
                        if (rawLine.Length == 0)
                        {
                            if (eventId is not null)
                            {
                                // An id field updates the cursor even when the event has no data;
                                // an empty id clears the cursor.
                                cursor.LastId = eventId.Length == 0 ? null : eventId;
                            }
                            if (data.Length != 0 &&
                                (eventId is null || eventId.Length == 0 || cursor.Accept(eventId)))
                            {
                                // Drops the newline added after the last data line: data lines "a"
                                // and "b" collect as "a\nb\n" and yield "a\nb".
                                var payload = data.ToString(0, data.Length - 1);
                                if (legacy && kind == "endpoint")
                                {
                                    // The endpoint is resolved against the configured Url, so a
                                    // relative path such as "/messages?x=1" works. It must pass
                                    // both address checks before send may use it.
                                    if (!Uri.TryCreate(config.Url, payload, out var endpoint) ||
                                        !McpConfiguration.AllowedAddress(endpoint) || !allowedEndpoint(endpoint))
                                    {
                                        throw new InvalidDataException("The legacy MCP endpoint is outside its configured origin.");
                                    }
                                    legacyEndpoint.TrySetResult(endpoint);
                                }
                                else if (kind == "message")
                                {
                                    // Validates the JSON with a depth limit of 64 before
                                    // enqueueing. A JsonException is not caught in this method and
                                    // ends the stream through Fail.
                                    using var parsed = JsonDocument.Parse(payload, new()
                                    {
                                        MaxDepth = 64,
                                    });
                                    receivedResponse |= !parsed.RootElement.TryGetProperty("method", out _) &&
                                        parsed.RootElement.TryGetProperty("id", out _);
                                    await EnqueueAsync(Encoding.UTF8.GetBytes(payload), origin, cancellationToken)
                                        .ConfigureAwait(false);
                                }
                            }
                            // Resets per-event state; events of other kinds are dropped silently.
                            data.Clear();
                            bytes = 0;
                            kind = "message";
                            eventId = null;
                            continue;
                        }
                        if (rawLine[0] == ':')
                        {
                            continue;
                        }
                        // A line with no colon is a field name with an empty value, and one space
                        // after the colon is removed.
                        var separator = rawLine.IndexOf(':');
                        var field = separator < 0 ? rawLine : rawLine[..separator];
                        var value = separator < 0 ? "" : rawLine[(separator + 1)..];
                        if (value.StartsWith(' '))
                        {
                            value = value[1..];
                        }
                        if (field == "data")
                        {
                            // The +1 counts the newline joined to each data line, so one event is
                            // capped at 16 MiB.
                            var added = Encoding.UTF8.GetByteCount(value) + 1;
                            if (bytes + added > 16 * 1024 * 1024)
                            {
                                throw new InvalidDataException("MCP event size limit exceeded.");
                            }
                            bytes += added;
                            data.Append(value).Append('\n');
                        }
                        else if (field == "event")
                        {
                            kind = value;
                        }
                        else if (field == "id")
                        {
                            if (value.Length > 4096)
                            {
                                throw new InvalidDataException("MCP event identifier limit exceeded.");
                            }
                            // Ids containing NUL are ignored, leaving the previous id in place.
                            if (!value.Contains('\0'))
                            {
                                eventId = value;
                            }
                        }
                        else if (field == "retry" && int.TryParse(value, out var retry) && retry >= 0)
                        {
                            // The retry value is clamped to 100..30000 ms: "retry: 50" gives 100,
                            // and "retry: 60000" gives 30000.
                            cursor.RetryMilliseconds = Math.Clamp(retry, 100, 30_000);
                        }
                    }
                }
            }
            catch (IOException) when (!cancellationToken.IsCancellationRequested && cursor.LastId is not null && !legacy)
            {
            }
            // A POST stream is finished once its response has arrived, whether or not the
            // connection closed cleanly.
            if (post && receivedResponse)
            {
                return;
            }
            // Legacy streams and POST streams without an id cannot be resumed.
            if (legacy || (post && cursor.LastId is null))
            {
                throw new EndOfStreamException("The MCP event stream ended without a resumable cursor.");
            }
            // Waits the server-suggested delay and then resumes. The new response is disposed by
            // the using at the top of the next pass.
            await Task.Delay(cursor.RetryMilliseconds, cancellationToken).ConfigureAwait(false);
            using HttpRequestMessage request = Request(HttpMethod.Get, config.Url);
            if (cursor.LastId is not null)
            {
                request.Headers.Add("Last-Event-ID", cursor.LastId);
            }
            response = await send(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "text/event-stream")
            {
                response.Dispose();
                throw new IOException("The MCP event stream could not resume.");
            }
        }
    }

    private async Task EnqueueAsync(byte[] message, long? origin, CancellationToken cancellationToken)
    {
        // Awaits while the channel is full, which is what makes every producer share the
        // backpressure.
        await messages.Writer.WriteAsync(new(message, origin), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a receive task in the background and tracks it until it completes. It refuses new work
    /// after disposal begins or when 4 streams are already live.
    /// </summary>
    private void StartStream(Func<Task> receive)
    {
        lock (gate)
        {
            if (lifetime.IsCancellationRequested)
            {
                throw new OperationCanceledException(lifetime.Token);
            }
            if (streams.Count >= 4)
            {
                throw new InvalidDataException("MCP concurrent stream limit exceeded.");
            }
            Task task = Run();
            streams.Add(task);
            // Runs synchronously on completion; if Run finished before this point, the removal
            // still happens on the same thread, which already holds the lock.
            task.ContinueWith(done =>
            {
                lock (gate)
                {
                    streams.Remove(done);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        async Task Run()
        {
            try
            {
                await receive().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }
    }

    private void Fail(Exception error)
    {
        // Faults a still-pending endpoint so legacy sends stop waiting. Reading Exception marks
        // the fault observed in case no one awaits it.
        if (legacyEndpoint.TrySetException(new IOException("The legacy MCP stream failed: " + error.Message, error)))
        {
            _ = legacyEndpoint.Task.Exception;
        }
        // ReadAsync still yields messages already buffered, then throws this error. If the channel
        // was already completed, this does nothing.
        messages.Writer.TryComplete(new IOException("The MCP HTTP transport disconnected.", error));
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does any work; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        // Cancelling first stops the stream readers and blocks new StartStream calls.
        await lifetime.CancelAsync().ConfigureAwait(false);
        // A Streamable session is ended with DELETE, allowing 2 s. Listed errors are ignored so
        // that disposal always continues.
        if (session is not null && Current == Mode.Streamable)
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using HttpRequestMessage deletion = Request(HttpMethod.Delete, config.Url);
            try
            {
                using HttpResponseMessage response = await send(deletion, deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ignored) when (
                ignored is HttpRequestException or OperationCanceledException or IOException or McpAuthenticationRequiredException)
            {
            }
        }
        await client.DisposeAsync().ConfigureAwait(false);
        Task[] tasks;
        lock (gate)
        {
            // Snapshot under the lock because completed tasks remove themselves from the set
            // concurrently.
            tasks = [.. streams];
        }
        await Task.WhenAll(tasks).ConfigureAwait(false);
        // Completes normally only if Fail has not already completed the channel with an error.
        messages.Writer.TryComplete();
        lifetime.Dispose();
    }

    private enum Mode
    {
        Unknown,
        Streamable,
        Legacy
    }

    /// <summary>
    /// Tracks SSE resume state: the last event id, the retry delay, and a first-in, first-out
    /// window of the last 1024 ids for dropping duplicates.
    /// </summary>
    private sealed class StreamCursor
    {
        private readonly HashSet<string> seen = new(StringComparer.Ordinal);
        private readonly Queue<string> order = new();
        internal string? LastId { get; set; }
        internal int RetryMilliseconds { get; set; } = 1000;

        internal bool Accept(string id)
        {
            if (!seen.Add(id))
            {
                return false;
            }
            order.Enqueue(id);
            // The 1025th id evicts the oldest one, and an evicted id would be accepted again.
            if (order.Count > 1024)
            {
                seen.Remove(order.Dequeue());
            }
            return true;
        }
    }
}
