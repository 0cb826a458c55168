/*
 * Runs one JSON-RPC session with an MCP server over a transport. ConnectAsync starts a background
 * reader before sending initialize, records the agreed version, server info and capabilities, and
 * sends the initialized notification before returning the connection. Each request gets a fresh
 * numeric id, a pending reply slot and a deadline. The reader completes slots as replies arrive,
 * answers the server's own requests through the client request dispatcher, and turns notifications
 * into events, progress and log lines. When the stream ends or fails, or on dispose, every pending
 * request fails with one IOException and Disconnected is raised once.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// One initialized MCP session over a transport: JSON-RPC requests with their replies, the server's own
/// requests answered through <see cref="McpClientRequests"/>, and its notifications raised as events.
/// </summary>
internal sealed class McpConnection : IAsyncDisposable
{
    internal const string LatestProtocolVersion = "2025-06-18";

    private readonly IMcpTransport transport;
    private readonly McpTimeouts timeouts;
    private readonly string server;
    private readonly McpClientRequests requests;
    private readonly McpDiagnostics diagnostics;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Reply slots keyed by request id. Complete, the request's own cleanup or EndAsync removes a
    /// slot, and whichever does so first completes it, so each slot completes at most once.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> pending = new();
    /// <summary>
    /// Deadlines of requests in flight, keyed by id, so that a server request blocking one of them
    /// can pause its clock in AnswerAsync.
    /// </summary>
    private readonly ConcurrentDictionary<long, McpRequestDeadline> deadlines = new();
    /// <summary>
    /// Tool calls under way, keyed by the progress token sent with them. The map routes progress
    /// notifications and picks the operation a server request belongs to.
    /// </summary>
    private readonly ConcurrentDictionary<string, McpOperation> operations = new(StringComparer.Ordinal);
    private Task reader = Task.CompletedTask;
    /// <summary>
    /// The last request id handed out. Interlocked.Increment makes ids start at 1 and stay unique
    /// across concurrent callers.
    /// </summary>
    private long nextId;
    /// <summary>
    /// EndAsync sets this to 1 once; from then on RequestAsync refuses new requests.
    /// </summary>
    private int disconnected;
    /// <summary>
    /// Lets only the first DisposeAsync call do any work.
    /// </summary>
    private int disposed;

    private McpConnection(IMcpTransport transport, McpTimeouts timeouts, string server, McpClientRequests requests, McpDiagnostics diagnostics)
    {
        this.transport = transport;
        this.timeouts = timeouts;
        this.server = server;
        this.requests = requests;
        this.diagnostics = diagnostics;
    }

    internal event Func<McpCatalogKind, Task>? CatalogChanged;
    internal event Func<Task>? Disconnected;
    internal event Func<string, Task>? ResourceUpdated;

    internal bool CarriesOrigin => transport.CarriesOrigin;
    /// <summary>
    /// Holds the latest version until ConnectAsync replaces it with the version the server answers.
    /// </summary>
    internal string ProtocolVersion { get; private set; } = LatestProtocolVersion;
    internal string? ServerInfoName { get; private set; }
    internal string? ServerInfoVersion { get; private set; }
    internal McpServerCapabilities Capabilities { get; private set; } = McpServerCapabilities.None;
    internal bool IsDisconnected => Volatile.Read(ref disconnected) != 0;

    /// <summary>
    /// Starts reading, then runs the initialize handshake within the connect timeout. On failure the
    /// transport is disposed and the error propagates.
    /// </summary>
    internal static async Task<McpConnection> ConnectAsync(IMcpTransport transport, McpTimeouts timeouts, string clientVersion,
        CancellationToken cancellationToken, string server, McpClientRequests requests, McpDiagnostics diagnostics)
    {
        McpConnection connection = new(transport, timeouts, server, requests, diagnostics);
        try
        {
            // The reader must run before initialize is sent, since only the reader can complete
            // the reply. CancellationToken.None keeps Task.Run from skipping it; the loop stops
            // through the lifetime token instead.
            connection.reader = Task.Run(connection.ReadAsync, CancellationToken.None);
            JsonElement initialized = await connection.RequestAsync("initialize", new
            {
                protocolVersion = LatestProtocolVersion,
                capabilities = requests.Capabilities.ToInitialize(),
                clientInfo = new { name = "Taldenix", version = clientVersion }
            }, timeouts.ConnectSeconds, cancellationToken).ConfigureAwait(false);
            // A result without a string protocolVersion is refused. The exception reaches the
            // catch below, which disposes the connection and rethrows.
            string version = initialized.TryGetProperty("protocolVersion", out JsonElement agreed) && agreed.ValueKind == JsonValueKind.String
                ? agreed.GetString()!
                : throw new InvalidDataException("The initialize result names no protocol version.");
            connection.ProtocolVersion = version;
            if (initialized.TryGetProperty("serverInfo", out JsonElement info) && info.ValueKind == JsonValueKind.Object)
            {
                // These are read only when serverInfo is an object; a missing member leaves the
                // property null.
                connection.ServerInfoName = info.TryGetProperty("name", out JsonElement name) ? name.GetString() : null;
                connection.ServerInfoVersion = info.TryGetProperty("version", out JsonElement number) ? number.GetString() : null;
            }
            connection.Capabilities = McpServerCapabilities.Parse(initialized, version);
            // The transport learns the agreed version before the initialized notification goes
            // out.
            transport.SetProtocolVersion(version);
            await connection.NotifyAsync("notifications/initialized", null, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // Disposing cancels the reader and fails anything still pending; the original
            // exception is then rethrown unchanged.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal Task<JsonElement> RequestAsync(string method, object? parameters, int timeoutSeconds, CancellationToken cancellationToken) =>
        RequestAsync(method, parameters, timeoutSeconds, null, cancellationToken);

    /// <summary>
    /// A server that did not declare tools is never asked. A tool without inputSchema gets
    /// {"type":"object"}, and outputSchema is kept only when it is an object. Elements are cloned
    /// so they stay valid apart from the page they came from.
    /// </summary>
    internal async Task<IReadOnlyList<McpTool>> ListToolsAsync(CancellationToken cancellationToken) =>
        !Capabilities.Tools ? [] : await ListAsync("tools/list", "tools", tool => new McpTool(
            tool.GetProperty("name").GetString()!,
            Text(tool, "description") ?? string.Empty,
            tool.TryGetProperty("inputSchema", out JsonElement input) ? input.Clone() : JsonDocument.Parse("{\"type\":\"object\"}").RootElement,
            tool.TryGetProperty("outputSchema", out JsonElement output) && output.ValueKind == JsonValueKind.Object ? output.Clone() : null),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// size is kept only when it is a number that fits in a long. The whole resource element is
    /// cloned and kept next to the parsed fields.
    /// </summary>
    internal async Task<IReadOnlyList<McpResource>> ListResourcesAsync(CancellationToken cancellationToken) =>
        !Capabilities.Resources ? [] : await ListAsync("resources/list", "resources", resource => new McpResource(
            resource.GetProperty("uri").GetString()!, Text(resource, "name") ?? string.Empty, Text(resource, "title"),
            Text(resource, "description"), Text(resource, "mimeType"),
            resource.TryGetProperty("size", out JsonElement size) && size.TryGetInt64(out long bytes) ? bytes : null, resource.Clone()),
            cancellationToken).ConfigureAwait(false);

    internal async Task<IReadOnlyList<McpResourceTemplate>> ListResourceTemplatesAsync(CancellationToken cancellationToken) =>
        !Capabilities.Resources ? [] : await ListAsync("resources/templates/list", "resourceTemplates", template => new McpResourceTemplate(
            template.GetProperty("uriTemplate").GetString()!, Text(template, "name") ?? string.Empty, Text(template, "title"),
            Text(template, "description"), Text(template, "mimeType"), template.Clone()),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// An argument counts as required only when its required member is the JSON literal true. A
    /// prompt whose arguments member is missing or not an array gets an empty list.
    /// </summary>
    internal async Task<IReadOnlyList<McpPrompt>> ListPromptsAsync(CancellationToken cancellationToken) =>
        !Capabilities.Prompts ? [] : await ListAsync("prompts/list", "prompts", prompt => new McpPrompt(
            prompt.GetProperty("name").GetString()!, Text(prompt, "title"), Text(prompt, "description"),
            prompt.TryGetProperty("arguments", out JsonElement arguments) && arguments.ValueKind == JsonValueKind.Array
                ? [.. arguments.EnumerateArray().Select(argument => new McpPromptArgument(argument.GetProperty("name").GetString()!,
                    Text(argument, "title"), Text(argument, "description"),
                    argument.TryGetProperty("required", out JsonElement required) && required.ValueKind == JsonValueKind.True))]
                : [],
            prompt.Clone()),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Calls a tool under the tool timeout. The call is an operation the server's sampling and elicitation
    /// requests may block on, and its progress notifications are reported against it.
    /// </summary>
    internal async Task<JsonElement> CallAsync(string name, JsonElement input, CancellationToken cancellationToken, AgentToolExecutionContext? context = null)
    {
        // Without an execution context no operation is recorded, so progress for this call is
        // dropped and server requests cannot be tied to it. A progress token is still sent.
        McpOperation? operation = context is null ? null : new McpOperation("tools/call", context);
        // A fresh token of 32 hex digits per call; it keys the operations map for as long as the
        // call runs.
        string token = Guid.NewGuid().ToString("N");
        if (operation is not null) operations[token] = operation;
        try
        {
            return await RequestAsync("tools/call", new { name, arguments = input, _meta = new { progressToken = token } },
                timeouts.ToolSeconds, operation, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Removing and ending the operation in finally means a failed or timed-out call stops
            // receiving progress and server requests.
            operations.TryRemove(token, out _);
            operation?.End();
        }
    }

    internal Task<JsonElement> ReadResourceAsync(string uri, CancellationToken cancellationToken) =>
        RequestAsync("resources/read", new { uri }, timeouts.RequestSeconds, cancellationToken);

    internal Task SubscribeResourceAsync(string uri, CancellationToken cancellationToken) =>
        RequestAsync("resources/subscribe", new { uri }, timeouts.RequestSeconds, cancellationToken);

    internal Task UnsubscribeResourceAsync(string uri, CancellationToken cancellationToken) =>
        RequestAsync("resources/unsubscribe", new { uri }, timeouts.RequestSeconds, cancellationToken);

    /// <summary>
    /// With no arguments the params object holds only name, so the arguments member is left out
    /// rather than sent as null.
    /// </summary>
    internal Task<JsonElement> GetPromptAsync(string name, IReadOnlyDictionary<string, string>? arguments, CancellationToken cancellationToken) =>
        RequestAsync("prompts/get", arguments is null ? new { name } : new { name, arguments }, timeouts.RequestSeconds, cancellationToken);

    /// <summary>
    /// Sent only when the client advertised roots in initialize.
    /// </summary>
    internal Task NotifyRootsChangedAsync(CancellationToken cancellationToken) =>
        requests.Capabilities.Roots ? NotifyAsync("notifications/roots/list_changed", null, cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Follows nextCursor until a page has none, sending no params for the first page. A protocol
    /// error becomes a McpCatalogException naming the method, and so does a page whose member is
    /// missing or not an array; either way the whole listing fails, so callers never get a partial
    /// list. Timeouts and cancellation pass through unchanged.
    /// </summary>
    private async Task<IReadOnlyList<T>> ListAsync<T>(string method, string member, Func<JsonElement, T> read, CancellationToken cancellationToken)
    {
        List<T> items = [];
        string? cursor = null;
        do
        {
            JsonElement page;
            try
            {
                page = await RequestAsync(method, cursor is null ? null : new { cursor }, timeouts.RequestSeconds, cancellationToken).ConfigureAwait(false);
            }
            catch (McpProtocolException refused)
            {
                throw new McpCatalogException(method, refused.Describe());
            }
            if (!page.TryGetProperty(member, out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            {
                throw new McpCatalogException(method, $"The reply has no {member} list.");
            }
            items.AddRange(list.EnumerateArray().Select(read));
            // Example: pages answering nextCursor "a", then "b", then "b" again stop after the
            // third page, because the repeat equals the cursor just sent.
            string? next = Text(page, "nextCursor");
            // A server that repeats the cursor it was given would page forever.
            cursor = next == cursor ? null : next;
        }
        while (cursor is not null);
        return items;
    }

    private async Task<JsonElement> RequestAsync(string method, object? parameters, int timeoutSeconds, McpOperation? operation, CancellationToken cancellationToken)
    {
        // Checked before any state is added, so a closed connection fails at once with
        // IOException.
        if (IsDisconnected) throw new IOException($"The connection to {server} is closed.");
        long id = Interlocked.Increment(ref nextId);
        // RunContinuationsAsynchronously keeps the caller's continuation off the reader loop that
        // completes the slot, so a slow caller cannot stall reading.
        TaskCompletionSource<JsonElement> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The slot is registered before sending so that a fast reply is never left unclaimed. The
        // deadline on the next line caps the wait at the smaller of the timeout and
        // MaxOperationSeconds: a 600-second tool timeout under a 300-second cap waits 300 seconds.
        pending[id] = reply;
        using McpRequestDeadline deadline = new(TimeSpan.FromSeconds(Math.Min(timeoutSeconds, timeouts.MaxOperationSeconds)), cancellationToken);
        deadlines[id] = deadline;
        // Binding the call's operation to this id lets AnswerAsync match server requests by origin
        // and find this deadline to pause.
        operation?.Bind(id);
        try
        {
            await transport.SendAsync(McpFraming.Encode(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["method"] = method,
                ["params"] = parameters is null ? null : JsonSerializer.SerializeToNode(parameters)
            }), id, deadline.Token, deadline).ConfigureAwait(false);
            // The wait ends when the deadline token fires, on timeout or on the caller's
            // cancellation. A disconnect instead faults the slot with EndAsync's IOException,
            // which the filter below lets pass.
            return await reply.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadline.Token.IsCancellationRequested && !IsDisconnected)
        {
            // Only deadline or caller cancellation reaches here, and only while the connection is
            // still up. The cancelled notification is sent only for a request that was dispatched;
            // it is awaited for at most two seconds, and its send failures are ignored.
            if (deadline.Dispatched)
            {
                // The server is told to stop work whose answer nobody waits for any more.
                try
                {
                    await NotifyAsync("notifications/cancelled", new { requestId = id, reason = deadline.Expired ? "timeout" : "cancelled" }, CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
                catch (Exception failure) when (failure is IOException or TimeoutException or ObjectDisposedException or InvalidOperationException)
                {
                }
            }
            // An expired deadline surfaces as a TimeoutException naming the server, the method and
            // the limit. A caller's cancellation rethrows the OperationCanceledException as it is.
            if (deadline.Expired) throw new TimeoutException($"{server} did not answer {method} within {deadline.Limit.TotalSeconds:0} seconds.");
            throw;
        }
        finally
        {
            // Runs on every path. Unbinding with 0 and dropping the id from both maps means a late
            // reply finds no slot, and Complete ignores it.
            operation?.Bind(0);
            pending.TryRemove(id, out _);
            deadlines.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Notifications carry no id and get no reply, so the transport is given a null id.
    /// </summary>
    private Task NotifyAsync(string method, object? parameters, CancellationToken cancellationToken) =>
        transport.SendAsync(McpFraming.Encode(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method,
            ["params"] = parameters is null ? null : JsonSerializer.SerializeToNode(parameters)
        }), null, cancellationToken);

    private async Task ReadAsync()
    {
        // This default reason applies when the stream simply ends; a failure replaces it with its
        // own message.
        string reason = $"{server} closed the connection.";
        try
        {
            await foreach (McpInbound inbound in transport.ReadAsync(lifetime.Token).ConfigureAwait(false))
            {
                JsonElement message;
                try
                {
                    // An unparsable message is logged and skipped, so one bad line does not end
                    // the session.
                    message = JsonDocument.Parse(inbound.Message).RootElement;
                }
                catch (JsonException malformed)
                {
                    diagnostics.Log("client", ToolSourceLogLevel.Warning, "A message from the server is not JSON: " + malformed.Message);
                    continue;
                }
                // Non-object JSON is skipped. A message with a method and an id is a server
                // request, one with only an id is a reply, and one with only a method is a
                // notification; anything else is ignored.
                if (message.ValueKind != JsonValueKind.Object) continue;
                bool hasMethod = message.TryGetProperty("method", out JsonElement method) && method.ValueKind == JsonValueKind.String;
                bool hasId = message.TryGetProperty("id", out JsonElement id) && id.ValueKind is JsonValueKind.Number or JsonValueKind.String;
                if (!hasMethod && hasId)
                {
                    Complete(id, message);
                }
                else if (hasMethod && hasId)
                {
                    // Not awaited, so the reader keeps delivering replies while the dispatcher
                    // waits, for example on the user. The id is cloned so it no longer depends on
                    // the parsed message.
                    _ = AnswerAsync(method.GetString()!, id.Clone(), Parameters(message), inbound.Origin);
                }
                else if (hasMethod)
                {
                    // Awaited, so notifications are handled one at a time in arrival order, and
                    // reading pauses while each runs.
                    await OnNotificationAsync(method.GetString()!, Parameters(message)).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // Any other failure ends the connection with a reason that carries the failure
            // message. Cancellation through lifetime, which DisposeAsync triggers, is silent.
            reason = $"The connection to {server} failed: {failure.Message}";
            diagnostics.Log("client", ToolSourceLogLevel.Warning, reason);
        }
        // Runs on every exit from the loop, so no pending request waits past the end of the
        // stream.
        await EndAsync(new IOException(reason)).ConfigureAwait(false);
    }

    private void Complete(JsonElement id, JsonElement message)
    {
        // Only numeric ids can match, since requests are sent with numbers. A reply whose id is a
        // string, or names no pending request, is dropped.
        if (!id.TryGetInt64(out long key) || !pending.TryRemove(key, out TaskCompletionSource<JsonElement>? reply)) return;
        if (message.TryGetProperty("error", out JsonElement error) && error.ValueKind == JsonValueKind.Object)
        {
            // A missing or non-integer code becomes 0 and a missing message becomes "Unknown
            // error"; data is kept when present.
            int code = error.TryGetProperty("code", out JsonElement number) && number.TryGetInt32(out int value) ? value : 0;
            reply.TrySetException(new McpProtocolException(code, Text(error, "message") ?? "Unknown error",
                error.TryGetProperty("data", out JsonElement data) ? data.Clone() : null));
        }
        else
        {
            // A reply without result completes with a default JsonElement, whose ValueKind is
            // Undefined.
            reply.TrySetResult(message.TryGetProperty("result", out JsonElement result) ? result.Clone() : default);
        }
    }

    private async Task AnswerAsync(string method, JsonElement id, JsonElement parameters, long? origin)
    {
        // Where the transport says which request a server request belongs to, that request's operation
        // takes it; otherwise the single tool call under way does.
        McpOperation? operation = origin is { } related
            ? operations.Values.FirstOrDefault(candidate => candidate.RequestId == related)
            : operations.Count == 1 ? operations.Values.FirstOrDefault() : null;
        // With no operation, or no deadline for it, the using below holds null and nothing is
        // paused; otherwise the pause ends when dispatch returns or throws.
        McpServerReply reply;
        // Time spent waiting on the user does not count against the blocked request's deadline.
        using (operation is not null && deadlines.TryGetValue(operation.RequestId, out McpRequestDeadline? deadline) ? deadline.Pause() : null)
        {
            try
            {
                reply = await requests.DispatchAsync(new McpServerRequest(method, parameters, operation, ProtocolVersion), lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A dispatch cancelled by the lifetime token means the connection is closing, so
                // no answer is sent.
                return;
            }
        }
        // A local failure is only logged; the reply itself still decides between error and result
        // below.
        if (reply.LocalFailure is not null)
        {
            diagnostics.Log("client", ToolSourceLogLevel.Warning, $"Answering {method} failed {reply.LocalFailure}");
        }
        JsonObject answer = new() { ["jsonrpc"] = "2.0", ["id"] = JsonSerializer.SerializeToNode(id) };
        // A failed reply becomes a JSON-RPC error with its code and message. A successful reply
        // whose result serializes to null is sent as an empty object.
        if (reply.Failed) answer["error"] = new JsonObject { ["code"] = reply.Code, ["message"] = reply.Message };
        else answer["result"] = JsonSerializer.SerializeToNode(reply.Result) ?? new JsonObject();
        try
        {
            // Send failures are ignored here, because the connection may already be closing.
            await transport.SendAsync(McpFraming.Encode(answer), null, lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async Task OnNotificationAsync(string method, JsonElement parameters)
    {
        switch (method)
        {
            case "notifications/tools/list_changed":
                await RaiseAsync(CatalogChanged, McpCatalogKind.Tools).ConfigureAwait(false);
                break;
            case "notifications/resources/list_changed":
                await RaiseAsync(CatalogChanged, McpCatalogKind.Resources).ConfigureAwait(false);
                break;
            case "notifications/prompts/list_changed":
                await RaiseAsync(CatalogChanged, McpCatalogKind.Prompts).ConfigureAwait(false);
                break;
            // A resources/updated notification without a string uri fails this guard and falls
            // through to default, which hands it to the dispatcher's Notify.
            case "notifications/resources/updated" when Text(parameters, "uri") is { } uri:
                await RaiseAsync(ResourceUpdated, uri).ConfigureAwait(false);
                break;
            case "notifications/progress":
                // The token is read with ToString, so a numeric token 7 is looked up as "7".
                // Progress is dropped when the token matches no running call or progress is not a
                // number.
                string? token = parameters.TryGetProperty("progressToken", out JsonElement value) ? value.ToString() : null;
                if (token is not null && operations.TryGetValue(token, out McpOperation? operation)
                    && parameters.TryGetProperty("progress", out JsonElement progress) && progress.TryGetDouble(out double done))
                {
                    // total is optional; it is passed as null when absent or not a number.
                    ToolProgress report = new(done,
                        parameters.TryGetProperty("total", out JsonElement total) && total.TryGetDouble(out double all) ? all : null,
                        Text(parameters, "message"));
                    diagnostics.Progress(operation, report);
                }
                break;
            case "notifications/message":
                // Eight level names map onto four log levels, and an unknown or missing level logs
                // as Trace. String data is logged as its text, other data as raw JSON, and missing
                // data as an empty line.
                diagnostics.Log("server", Text(parameters, "level") switch
                {
                    "debug" => ToolSourceLogLevel.Debug,
                    "info" or "notice" => ToolSourceLogLevel.Information,
                    "warning" => ToolSourceLogLevel.Warning,
                    "error" or "critical" or "alert" or "emergency" => ToolSourceLogLevel.Error,
                    _ => ToolSourceLogLevel.Trace
                }, parameters.TryGetProperty("data", out JsonElement data)
                    ? data.ValueKind == JsonValueKind.String ? data.GetString()! : data.GetRawText()
                    : string.Empty);
                break;
            default:
                try
                {
                    // Every other notification goes to the client request handler. Its exceptions
                    // are logged here so they cannot end the reader.
                    requests.Notify(method, parameters);
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                    diagnostics.Log("client", ToolSourceLogLevel.Warning, $"Handling {method} failed: {failure.Message}");
                }
                break;
        }
    }

    /// <summary>
    /// Handlers run one after another in subscription order, each awaited before the next. An
    /// exception from one stops the rest and propagates to the caller.
    /// </summary>
    private static async Task RaiseAsync<T>(Func<T, Task>? handlers, T value)
    {
        if (handlers is null) return;
        foreach (Func<T, Task> handler in handlers.GetInvocationList().Cast<Func<T, Task>>())
        {
            await handler(value).ConfigureAwait(false);
        }
    }

    private async Task EndAsync(Exception reason)
    {
        // Exchange makes this run once. Whichever of the reader and DisposeAsync arrives first
        // fixes the reason every pending request fails with.
        if (Interlocked.Exchange(ref disconnected, 1) != 0) return;
        // TryRemove copes with a slot that Complete or a request's cleanup takes at the same
        // moment.
        foreach (long id in pending.Keys)
        {
            if (pending.TryRemove(id, out TaskCompletionSource<JsonElement>? reply)) reply.TrySetException(reason);
        }
        // Disconnected handlers are awaited in turn, in the same way RaiseAsync runs handlers.
        if (Disconnected is { } handlers)
        {
            foreach (Func<Task> handler in handlers.GetInvocationList().Cast<Func<Task>>())
            {
                await handler().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Missing params become an empty object, so handlers can probe for members without first
    /// checking the kind.
    /// </summary>
    private static JsonElement Parameters(JsonElement message) =>
        message.TryGetProperty("params", out JsonElement parameters) ? parameters.Clone() : JsonDocument.Parse("{}").RootElement;

    /// <summary>
    /// Returns null unless value is an object and the member is a JSON string, so absent, null and
    /// non-string members all read as null.
    /// </summary>
    private static string? Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement text) && text.ValueKind == JsonValueKind.String
            ? text.GetString()
            : null;

    /// <summary>
    /// The order matters. Cancelling lifetime stops the reader and any dispatch, disposing the
    /// transport ends its stream, and awaiting the reader lets it finish before EndAsync runs and
    /// the token source is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        await lifetime.CancelAsync().ConfigureAwait(false);
        await transport.DisposeAsync().ConfigureAwait(false);
        try
        {
            await reader.ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        await EndAsync(new IOException($"The connection to {server} is closed.")).ConfigureAwait(false);
        lifetime.Dispose();
    }
}
