/*
 * Exchanges sealed JSON messages with other clients over a relay connection. A lock-guarded map of
 * online clients, fed by the relay's online and offline events, supplies each recipient's public
 * key for sealing. Incoming payloads are opened with this peer's key pair and then either complete
 * a pending request whose id matches ReplyTo or are queued for Received handlers. All handler
 * calls pass through a single-reader channel drained by one background loop, so they run one at a
 * time in posting order. ConnectAsync must run first, since sends only reach known clients.
 */
using Taldenix.Encryption.Relay;
using Taldenix.OAuthBroker.Client;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace Taldenix.Agent.Remote;

public sealed class RemotePeer : IAsyncDisposable
{
    /// <summary>
    /// After this, WaitAsync in RequestAsync throws TimeoutException.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly RelayClient relay;
    private readonly IRelayCipher cipher;
    private readonly RelayKeyPair keyPair;
    /// <summary>
    /// Guards clients only; pending is a concurrent dictionary and is used without it.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, RelayClientInfo> clients = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the id of the sent message; RequestAsync removes its entry in every outcome.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingRequest> pending = new();
    /// <summary>
    /// Unbounded, so TryWrite fails only after the writer is completed; SingleReader matches the
    /// one DispatchAsync loop.
    /// </summary>
    private readonly Channel<Func<Task>> work = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task dispatching;
    private int disposed;

    public RemotePeer(RelayClient relay, IRelayCipher cipher, RelayKeyPair keyPair)
    {
        ArgumentNullException.ThrowIfNull(relay);
        ArgumentNullException.ThrowIfNull(cipher);
        ArgumentNullException.ThrowIfNull(keyPair);
        this.relay = relay;
        this.cipher = cipher;
        this.keyPair = keyPair;
        relay.Online += OnOnline;
        relay.Offline += OnOffline;
        relay.Delivered += OnDelivered;
        relay.Undeliverable += OnUndeliverable;
        dispatching = Task.Run(DispatchAsync);
        // When the relay closes, every pending request fails at once, on the completing thread.
        relay.Closed.ContinueWith(_ => FailAll(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    public IReadOnlyCollection<RelayClientInfo> Clients
    {
        // Returns a copy taken under the lock, so callers can enumerate it while the map changes.
        get { lock (gate) return [.. clients.Values]; }
    }

    public Task<int?> Closed => relay.Closed;
    public event Action? ClientsChanged;
    public event Func<RelayClientInfo, Task>? ClientOnline;
    public event Func<string, RemoteMessage, Task>? Received;
    public event Action<string, string?, string>? Failed;

    public async Task ConnectAsync(string brokerSession, RelayHello hello, CancellationToken cancellationToken)
    {
        var initial = await relay.ConnectAsync(brokerSession, hello, cancellationToken).ConfigureAwait(false);
        lock (gate)
            foreach (var client in initial)
                clients.TryAdd(client.ClientId, client);
        Post(RaiseClientsChanged);
    }

    public async Task<RemoteMessage> RequestAsync(string to, string type, object body, CancellationToken cancellationToken)
    {
        // This id is both the pending key and the message id; a reply echoes it in ReplyTo, which
        // lets OnDelivered route it here.
        var id = Guid.NewGuid();
        var request = new PendingRequest(to);
        // Registered before sending so a fast reply still finds its entry.
        pending[id] = request;
        try
        {
            await SendMessageAsync(to, new RemoteMessage(type, id, null, Serialize(body)), cancellationToken).ConfigureAwait(false);
            // Ends with the reply, with RemoteUnavailableException from Fail or FailAll, with
            // TimeoutException after 30 seconds, or on cancellation.
            return await request.Reply.Task.WaitAsync(RequestTimeout, cancellationToken).ConfigureAwait(false);
        }
        finally { pending.TryRemove(id, out _); }
    }

    /// <summary>
    /// One-way send; the fresh id is not registered, so no reply is awaited. replyTo marks the
    /// message as an answer to a received id.
    /// </summary>
    public Task SendAsync(string to, string type, object body, Guid? replyTo, CancellationToken cancellationToken)
        => SendMessageAsync(to, new RemoteMessage(type, Guid.NewGuid(), replyTo, Serialize(body)), cancellationToken);

    private async Task SendMessageAsync(string to, RemoteMessage message, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        string publicKey;
        lock (gate)
        {
            // An id not in the map fails with RemoteUnavailableException before anything reaches
            // the relay.
            if (!clients.TryGetValue(to, out var client))
                throw new RemoteUnavailableException($"The client {to} is not connected.");
            publicKey = client.PublicKey;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, RemoteJson.Options);
        byte[] sealedBytes;
        // The key is stored as Base64, so a malformed one throws FormatException; the clear bytes
        // are zeroed even if sealing fails.
        try { sealedBytes = cipher.Seal(Convert.FromBase64String(publicKey), bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        await relay.SendAsync(to, sealedBytes, cancellationToken).ConfigureAwait(false);
    }

    private static JsonElement Serialize(object body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Uses the runtime type so properties of a derived type are serialized, not just those of
        // object.
        return JsonSerializer.SerializeToElement(body, body.GetType(), RemoteJson.Options);
    }

    private Task OnOnline(RelayClientInfo client)
    {
        // The indexer replaces an existing entry, so a returning client's new key overrides the
        // old one.
        lock (gate) clients[client.ClientId] = client;
        // One queued item, so ClientsChanged listeners see the updated list before ClientOnline
        // handlers run.
        Post(() => { RaiseClientsChanged(); return RaiseAsync(ClientOnline, client, client.ClientId, null); });
        return Task.CompletedTask;
    }

    private Task OnOffline(string clientId)
    {
        lock (gate) clients.Remove(clientId);
        // Pending requests to this client fail immediately, not through the queue.
        Fail(clientId);
        Post(RaiseClientsChanged);
        return Task.CompletedTask;
    }

    private Task OnUndeliverable(string to)
    {
        Fail(to);
        return Task.CompletedTask;
    }

    private Task OnDelivered(string from, byte[] payload)
    {
        RemoteMessage message;
        try
        {
            // The decrypted bytes are zeroed after parsing whether it succeeded or not.
            var plain = cipher.Open(keyPair, payload);
            try { message = JsonSerializer.Deserialize<RemoteMessage>(plain, RemoteJson.Options)!; }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (CryptographicException)
        {
            // The payload is dropped and reported with a null type and a reason code.
            Failed?.Invoke(from, null, "open-failed");
            return Task.CompletedTask;
        }
        catch (JsonException)
        {
            Failed?.Invoke(from, null, "invalid-message");
            return Task.CompletedTask;
        }
        // A JSON null deserializes to null; a message with no type is rejected as well.
        if (message is null || string.IsNullOrEmpty(message.Type))
        {
            Failed?.Invoke(from, null, "invalid-message");
            return Task.CompletedTask;
        }
        // A matched reply never reaches Received; a ReplyTo with no pending entry, say after a
        // timeout, falls through to Received.
        if (message.ReplyTo is { } id && pending.TryGetValue(id, out var request))
        {
            // Only the addressed client may complete the request; TrySetResult ignores any second
            // reply.
            if (request.To == from) request.Reply.TrySetResult(message);
            else Failed?.Invoke(from, message.Type, "reply-from-another-client");
            return Task.CompletedTask;
        }
        Post(() => RaiseAsync(Received, from, message));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The TryWrite result is ignored, so items posted after disposal are silently dropped.
    /// </summary>
    private void Post(Func<Task> item) => work.Writer.TryWrite(item);

    private static string HandlerFailed(Exception error)
        => $"handler-failed: {error.GetType().Name}: {error.Message}";

    private Task RaiseClientsChanged()
    {
        // A throwing subscriber stops the multicast invocation, so later ClientsChanged
        // subscribers are skipped; the error is reported with an empty client id.
        try { ClientsChanged?.Invoke(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Failed?.Invoke(string.Empty, null, HandlerFailed(error));
        }
        return Task.CompletedTask;
    }

    private async Task RaiseAsync<T>(Func<T, Task>? handlers, T value, string clientId, string? type)
    {
        if (handlers is null) return;
        // Each handler is awaited separately, so one failing does not stop the rest;
        // OutOfMemoryException propagates out of the dispatch loop.
        foreach (Func<T, Task> handler in handlers.GetInvocationList())
        {
            try { await handler(value).ConfigureAwait(false); }
            catch (Exception error) when (error is not OutOfMemoryException)
            { Failed?.Invoke(clientId, type, HandlerFailed(error)); }
        }
    }

    private async Task RaiseAsync(Func<string, RemoteMessage, Task>? handlers, string from, RemoteMessage message)
    {
        if (handlers is null) return;
        foreach (Func<string, RemoteMessage, Task> handler in handlers.GetInvocationList())
        {
            try { await handler(from, message).ConfigureAwait(false); }
            catch (Exception error) when (error is not OutOfMemoryException)
            { Failed?.Invoke(from, message.Type, HandlerFailed(error)); }
        }
    }

    private async Task DispatchAsync()
    {
        // Items run strictly in sequence, so a slow handler delays everything queued behind it;
        // the loop ends once the writer is completed and the queue is empty.
        await foreach (var item in work.Reader.ReadAllAsync().ConfigureAwait(false))
            await item().ConfigureAwait(false);
    }

    private void Fail(string clientId)
    {
        foreach (var request in pending.Values)
            if (request.To == clientId)
                request.Reply.TrySetException(new RemoteUnavailableException($"The client {clientId} is not connected."));
    }

    private void FailAll()
    {
        // Reached from both the Closed continuation and DisposeAsync; the second call changes
        // nothing.
        foreach (var request in pending.Values)
            request.Reply.TrySetException(new RemoteUnavailableException("The relay connection ended."));
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return without waiting for teardown.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        relay.Online -= OnOnline;
        relay.Offline -= OnOffline;
        relay.Delivered -= OnDelivered;
        relay.Undeliverable -= OnUndeliverable;
        // Lets DispatchAsync finish the items already queued and then exit.
        work.Writer.TryComplete();
        FailAll();
        await relay.DisposeAsync().ConfigureAwait(false);
        // Waits until queued handler calls have finished.
        await dispatching.ConfigureAwait(false);
    }

    private sealed class PendingRequest
    {
        public PendingRequest(string to)
        {
            To = to;
            // Keeps the awaiting caller's continuation off the relay's event thread that sets the
            // result in OnDelivered or Fail.
            Reply = new TaskCompletionSource<RemoteMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public string To { get; }
        public TaskCompletionSource<RemoteMessage> Reply { get; }
    }
}
