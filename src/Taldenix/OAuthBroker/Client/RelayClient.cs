/*
 * Keeps one client's JSON conversation with a relay over a web socket. ConnectAsync opens the
 * socket with the broker session as a bearer header, sends hello, reads the reply and, only after
 * a welcome, starts a background receive loop that turns each frame into an event. From then on
 * only that loop reads the socket, while sends from any thread are serialized by a semaphore.
 * Closed is completed once, by a refused connection, by the end of the loop or by DisposeAsync,
 * whichever comes first.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.OAuthBroker.Client;

/// <summary>
/// What a relay client says of itself when it connects. ClientId is the client's own stable id:
/// a second connection with the same id replaces the first (close code Replaced).
/// </summary>
public sealed record RelayHello(string ClientId, string Kind, string Name, string Version,
    string OperatingSystem, string PublicKey)
{
    public bool Headless { get; init; }
    public int Contract { get; init; }
    public int ContractFrom { get; init; }
}

/// <summary>
/// One client's connection to the relay: a web socket, opened with the broker session, that
/// carries JSON frames. The relay answers the hello with the account's other online clients, then
/// reports clients coming and going, delivers payloads sent to this client and says when a payload
/// found nobody. Closed completes with the relay's close code, or null when the socket ended
/// without one.
/// </summary>
public sealed class RelayClient : IAsyncDisposable
{
    /// <summary>The relay's path under its base address.</summary>
    public const string Path = "relay/v1";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null fields are left out, so
    /// a frame carries only the fields its Type uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Uri relay;
    private readonly RelaySocketFactory socketFactory;
    /// <summary>
    /// Allows one send in flight at a time, because a web socket accepts only one outstanding send.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Closed does not run inline on the receive
    /// loop when the result is set.
    /// </summary>
    private readonly TaskCompletionSource<int?> closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled by DisposeAsync to stop the receive loop; it also marks the client as disposed.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private WebSocket? socket;
    private Task? receiving;

    /// <param name="relay">The relay's base address, for example the broker's; the relay path is added to it.</param>
    /// <param name="socketFactory">Opens the socket; by default a client web socket with the given headers.</param>
    public RelayClient(Uri relay, RelaySocketFactory? socketFactory = null)
    {
        ArgumentNullException.ThrowIfNull(relay);
        this.relay = relay;
        this.socketFactory = socketFactory ?? ConnectWebSocketAsync;
    }

    public Task<int?> Closed => closed.Task;

    public event Func<RelayClientInfo, Task>? Online;
    public event Func<string, Task>? Offline;
    public event Func<string, byte[], Task>? Delivered;
    public event Func<string, Task>? Undeliverable;

    /// <summary>Connects, says hello and returns the clients already online.</summary>
    public async Task<IReadOnlyList<RelayClientInfo>> ConnectAsync(string brokerSession, RelayHello hello,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(brokerSession);
        ArgumentNullException.ThrowIfNull(hello);
        // The socket is never set back to null, so an instance connects at most once.
        if (socket is not null) throw new InvalidOperationException("The relay client is already connected.");
        // A trailing slash is added before Path is combined: a base path /broker would otherwise
        // resolve to /relay/v1, while /broker/ gives /broker/relay/v1.
        var address = new Uri(relay.AbsoluteUri.EndsWith('/') ? relay : new Uri(relay.AbsoluteUri + "/"), Path);
        // https becomes wss and http becomes ws; any other scheme is kept as given.
        var scheme = address.Scheme == Uri.UriSchemeHttps ? "wss" : address.Scheme == Uri.UriSchemeHttp ? "ws" : address.Scheme;
        address = new UriBuilder(address) { Scheme = scheme }.Uri;
        socket = await socketFactory(address,
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + brokerSession },
            cancellationToken).ConfigureAwait(false);
        await SendFrameAsync(new RelayFrame { Type = "hello", Hello = hello }, cancellationToken).ConfigureAwait(false);
        // A close frame, an oversized frame, a JSON null or any frame type other than welcome all
        // count as a refusal.
        var welcome = await ReceiveFrameAsync(cancellationToken).ConfigureAwait(false);
        if (welcome?.Type != "welcome")
        {
            // Closed gets the relay's close code, or null when none arrived; the socket stays
            // assigned for DisposeAsync to close and dispose.
            var code = socket.CloseStatus is { } status ? (int?)(int)status : null;
            closed.TrySetResult(code);
            throw new InvalidOperationException(code is { } refused
                ? $"The relay refused the connection ({refused}: {socket.CloseStatusDescription})."
                : "The relay did not welcome the connection.");
        }
        // The loop starts only after the welcome is read, so ReceiveFrameAsync never runs twice at
        // once; events may fire before the caller sees the returned list.
        receiving = Task.Run(ReceiveLoopAsync);
        // A welcome without a client list yields an empty list.
        return welcome.Clients ?? [];
    }

    /// <summary>Sends a payload to one client; a frame over the relay's limit is refused here.</summary>
    public Task SendAsync(string to, byte[] payload, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        ArgumentNullException.ThrowIfNull(payload);
        return SendFrameAsync(new RelayFrame { Type = "send", To = to, Payload = payload }, cancellationToken);
    }

    private async Task SendFrameAsync(RelayFrame frame, CancellationToken cancellationToken)
    {
        var current = socket ?? throw new InvalidOperationException("The relay client is not connected.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
        // The limit is checked on the serialized JSON before taking the semaphore; payload bytes
        // travel as base64, so a 3000-byte payload takes 4000 characters plus the other fields.
        if (bytes.Length > RelayLimits.FrameBytes) throw new RelayFrameTooLargeException();
        await sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await current.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false); }
        finally { sending.Release(); }
    }

    private async Task<RelayFrame?> ReceiveFrameAsync(CancellationToken cancellationToken)
    {
        // Only called after ConnectAsync has set the socket.
        var current = socket!;
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var result = await current.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // The limit covers the whole message across fragments: every read adds at most 16 KiB,
            // and the total is checked before it is appended. Going over closes the output with
            // TooLarge and returns null, which ends the loop or fails the welcome.
            if (message.Length + result.Count > RelayLimits.FrameBytes)
            {
                await current.CloseOutputAsync((WebSocketCloseStatus)RelayCloseCodes.TooLarge, "frame too large", cancellationToken).ConfigureAwait(false);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            // A message holding the JSON literal null deserializes to null and ends the loop like
            // a close.
            if (result.EndOfMessage) return JsonSerializer.Deserialize<RelayFrame>(message.ToArray(), Json);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        int? code = null;
        try
        {
            while (await ReceiveFrameAsync(stopping.Token).ConfigureAwait(false) is { } frame)
            {
                // Unknown types and frames without the fields their case needs are skipped without
                // an error.
                switch (frame.Type)
                {
                    case "online" when frame.Client is not null:
                        // Handlers are awaited one after another, so a slow handler delays every
                        // later frame.
                        await RaiseAsync(Online, handler => handler(frame.Client)).ConfigureAwait(false);
                        break;
                    case "offline" when frame.ClientId is not null:
                        await RaiseAsync(Offline, handler => handler(frame.ClientId)).ConfigureAwait(false);
                        break;
                    case "deliver" when frame.From is not null && frame.Payload is not null:
                        await RaiseAsync(Delivered, handler => handler(frame.From, frame.Payload)).ConfigureAwait(false);
                        break;
                    case "undeliverable" when frame.To is not null:
                        await RaiseAsync(Undeliverable, handler => handler(frame.To)).ConfigureAwait(false);
                        break;
                }
            }
            // The code is null when the socket ended without a close status.
            code = socket!.CloseStatus is { } status ? (int)status : null;
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or JsonException)
        {
            code = socket!.CloseStatus is { } status ? (int)status : null;
        }
        finally
        {
            closed.TrySetResult(code);
        }
    }

    private static async Task RaiseAsync<T>(T? handlers, Func<T, Task> call) where T : Delegate
    {
        if (handlers is null) return;
        // Each handler is invoked and awaited separately; invoking the multicast delegate directly
        // would return only the last handler's task.
        foreach (T handler in handlers.GetInvocationList().Cast<T>())
            await call(handler).ConfigureAwait(false);
    }

    private static async Task<WebSocket> ConnectWebSocketAsync(Uri uri, IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        // Headers must be set before ConnectAsync, since the socket options are fixed once the
        // connection is made.
        foreach (var (name, value) in headers) socket.Options.SetRequestHeader(name, value);
        try
        {
            await socket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // A failed connect disposes the socket before rethrowing, so the factory returns
            // either an open socket or nothing.
            socket.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, because the first one cancelled stopping.
        if (stopping.IsCancellationRequested) return;
        var current = socket;
        // A close is sent only while the socket can still send; CloseOutputAsync does not wait for
        // the relay's reply, and a socket that breaks meanwhile is ignored.
        if (current is { State: WebSocketState.Open or WebSocketState.CloseReceived })
        {
            try { await current.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false); }
            catch (WebSocketException) { }
        }
        // Cancelling after the close request interrupts the loop's pending receive, so the await
        // below does not wait for the relay.
        stopping.Cancel();
        if (receiving is not null)
        {
            try { await receiving.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // This has no effect when the loop or a refused connect already completed Closed.
        closed.TrySetResult(current?.CloseStatus is { } status ? (int)status : null);
        current?.Dispose();
        stopping.Dispose();
        sending.Dispose();
    }

    /// <summary>One relay frame; Type picks the fields that apply.</summary>
    private sealed class RelayFrame
    {
        public string Type { get; set; } = "";
        public RelayHello? Hello { get; set; }
        public IReadOnlyList<RelayClientInfo>? Clients { get; set; }
        public RelayClientInfo? Client { get; set; }
        public string? ClientId { get; set; }
        public string? To { get; set; }
        public string? From { get; set; }
        /// <summary>
        /// Serialized as a base64 string in the JSON.
        /// </summary>
        public byte[]? Payload { get; set; }
    }
}
