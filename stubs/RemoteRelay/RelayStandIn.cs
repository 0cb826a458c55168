// Stand-in for the remote relay (a server that the program's peers meet through, which can't be had
// here). It listens on 127.0.0.1 and speaks the web-socket frames of the project's RelayClient at
// `{relay}/relay/v1`: clients that present the same broker session are one account, or, started with
// the broker stand-in's session lookup, clients whose sessions it granted to one account; each hello is
// welcomed with the account's other online clients, who hear it come and go; a sent payload is
// delivered to the named client of the account, or reported undeliverable. It closes with the
// relay's codes: 4403 without a (known) session, 4400 on a malformed frame, 4410 for a client replaced by a
// newer connection with its id, 4413 for a frame over 4 MiB.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.RemoteRelay.StandIn;

public sealed class RelayStandIn : IAsyncDisposable
{
    public const int ProtocolError = 4400;
    public const int AccountRefused = 4403;
    public const int Replaced = 4410;
    public const int TooLarge = 4413;
    public const int FrameBytes = 4 * 1024 * 1024;

    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<(string Account, string ClientId), Peer> peers = new();
    private readonly CancellationTokenSource stopping = new();
    private readonly Task serving;
    private readonly Func<string, string?>? accountOf;

    private RelayStandIn(int port, Func<string, string?>? accountOf)
    {
        this.accountOf = accountOf;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Url = new Uri($"http://127.0.0.1:{port}/");
        serving = Task.Run(ServeAsync);
    }

    /// <summary>The relay's base address, for the relay setting.</summary>
    public Uri Url { get; }

    /// <summary>Starts the stand-in on <paramref name="port"/>, or on a free port when it is 0; <paramref name="accountOf"/>
    /// names the account of a broker session (null: unknown), else the session itself is the account.</summary>
    public static RelayStandIn Start(int port = 0, Func<string, string?>? accountOf = null)
    {
        if (port != 0) return new RelayStandIn(port, accountOf);
        for (var attempt = 0; ; attempt++)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            try { return new RelayStandIn(free, accountOf); }
            catch (Exception error) when (error is HttpListenerException or System.Net.Sockets.SocketException && attempt < 20) { }
        }
    }

    private async Task ServeAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (stopping.IsCancellationRequested) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => AcceptAsync(context));
        }
    }

    private async Task AcceptAsync(HttpListenerContext context)
    {
        if (context.Request.Url?.AbsolutePath.TrimEnd('/') != "/relay/v1" || !context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        var authorization = context.Request.Headers["Authorization"] ?? "";
        var account = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..].Trim() : "";
        if (accountOf is not null && account.Length > 0) account = accountOf(account) ?? "";
        var socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
        try
        {
            if (account.Length == 0)
            {
                await CloseAsync(socket, AccountRefused, "no broker session").ConfigureAwait(false);
                return;
            }
            await RunAsync(account, socket).ConfigureAwait(false);
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            socket.Dispose();
        }
    }

    private async Task RunAsync(string account, WebSocket socket)
    {
        var (hello, status) = await ReceiveAsync(socket).ConfigureAwait(false);
        var info = hello?["hello"] as JsonObject;
        var clientId = (string?)info?["clientId"];
        if ((string?)hello?["type"] != "hello" || string.IsNullOrWhiteSpace(clientId))
        {
            await CloseAsync(socket, status ?? ProtocolError, "hello expected").ConfigureAwait(false);
            return;
        }
        var peer = new Peer(socket, info!.DeepClone().AsObject());
        var key = (account, clientId!);
        if (peers.TryGetValue(key, out var previous))
        {
            peers.TryRemove(KeyValuePair.Create(key, previous));
            await CloseAsync(previous.Socket, Replaced, "replaced").ConfigureAwait(false);
        }
        var others = Others(account, clientId!);
        peers[key] = peer;
        await peer.SendAsync(new JsonObject
        {
            ["type"] = "welcome",
            ["clients"] = new JsonArray([.. others.Select(other => (JsonNode)other.Info.DeepClone())]),
        }).ConfigureAwait(false);
        foreach (var other in others)
            await other.SendAsync(new JsonObject { ["type"] = "online", ["client"] = peer.Info.DeepClone() }).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var (frame, closeWith) = await ReceiveAsync(socket).ConfigureAwait(false);
                if (closeWith is { } code)
                {
                    await CloseAsync(socket, code, code == TooLarge ? "frame too large" : "malformed frame").ConfigureAwait(false);
                    break;
                }
                if (frame is null) break;
                if ((string?)frame["type"] != "send" || (string?)frame["to"] is not { Length: > 0 } to || frame["payload"] is null)
                {
                    await CloseAsync(socket, ProtocolError, "malformed frame").ConfigureAwait(false);
                    break;
                }
                if (peers.TryGetValue((account, to), out var target))
                    await target.SendAsync(new JsonObject { ["type"] = "deliver", ["from"] = clientId, ["payload"] = frame["payload"]!.DeepClone() }).ConfigureAwait(false);
                else
                    await peer.SendAsync(new JsonObject { ["type"] = "undeliverable", ["to"] = to }).ConfigureAwait(false);
            }
        }
        finally
        {
            if (peers.TryRemove(KeyValuePair.Create(key, peer)))
                foreach (var other in Others(account, clientId!))
                    await other.SendAsync(new JsonObject { ["type"] = "offline", ["clientId"] = clientId }).ConfigureAwait(false);
        }
    }

    private List<Peer> Others(string account, string clientId)
        => [.. peers.Where(entry => entry.Key.Account == account && entry.Key.ClientId != clientId).Select(entry => entry.Value)];

    /// <summary>Reads one frame: the JSON object, or a close code when it is too large or not JSON.</summary>
    private static async Task<(JsonObject? Frame, int? Close)> ReceiveAsync(WebSocket socket)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return (null, null);
            if (message.Length + result.Count > FrameBytes) return (null, TooLarge);
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            try { return JsonNode.Parse(message.ToArray()) is JsonObject frame ? (frame, null) : (null, ProtocolError); }
            catch (JsonException) { return (null, ProtocolError); }
        }
    }

    private static async Task CloseAsync(WebSocket socket, int code, string reason)
    {
        try
        {
            // Only the close frame is sent: the connection's own receive loop reads the answer.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None).ConfigureAwait(false);
        }
        catch (WebSocketException) { }
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        foreach (var peer in peers.Values) await CloseAsync(peer.Socket, 1001, "relay stopping").ConfigureAwait(false);
        // Close alone: after Stop, Close looks the endpoint up again and may try to bind the port anew.
        // Closing also closes the connections left open, whose streams may already be gone.
        try { listener.Close(); }
        catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or IOException) { }
        try { await serving.ConfigureAwait(false); }
        catch (ObjectDisposedException) { }
        stopping.Dispose();
    }

    private sealed class Peer(WebSocket socket, JsonObject info)
    {
        private readonly SemaphoreSlim sending = new(1, 1);

        public WebSocket Socket { get; } = socket;
        public JsonObject Info { get; } = info;

        public async Task SendAsync(JsonObject frame)
        {
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {
                if (Socket.State == WebSocketState.Open)
                    await Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException) { }
            finally { sending.Release(); }
        }
    }
}
