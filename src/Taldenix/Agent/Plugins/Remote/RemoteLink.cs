/*
 * Keeps one current RemotePeer and lets the rest of the plugin use it without holding the peer
 * itself. Attach hooks the peer's events to handlers here, which pass them on to this class's own
 * events, and then makes the peer current. Detach unhooks them and clears the peer only if it is
 * still the current one. Client lists are read from the current peer and are empty when none is
 * attached. Sends and requests go through the current peer and throw when none is attached.
 */
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

public sealed class RemoteLink(ILogger? logger)
{
    private readonly ILogger? log = logger;
    private RemotePeer? peer;

    /// <summary>
    /// The volatile read pairs with the write in Attach, so other threads see the newly attached
    /// peer.
    /// </summary>
    public RemotePeer? Peer => Volatile.Read(in peer);

    public IReadOnlyCollection<RelayClientInfo> Clients
        => Peer?.Clients ?? Array.Empty<RelayClientInfo>();

    public IReadOnlyList<RelayClientInfo> Destinations
    {
        get
        {
            List<RelayClientInfo> destinations = [];

            // Only "harness" clients are kept, sorted by name in the current culture; clients with
            // equal names are then ordered by ordinal client id, so the order stays stable.
            destinations.AddRange(Clients
                .Where(client => client.Kind == "harness")
                .OrderBy(client => client.Name, StringComparer.CurrentCulture)
                .ThenBy(client => client.ClientId, StringComparer.Ordinal));

            return destinations.AsReadOnly();
        }
    }

    public event Func<string, RemoteMessage, Task>? Received;

    public event Func<RelayClientInfo, Task>? ClientOnline;

    public event Action? ClientsChanged;

    public event Func<Task>? Connected;

    public void Attach(RemotePeer attached)
    {
        attached.Received += OnReceived;
        attached.ClientOnline += OnClientOnline;
        attached.ClientsChanged += OnClientsChanged;
        attached.Failed += OnFailed;
        // The peer becomes current only after all four of its events are wired.
        Volatile.Write(ref peer, attached);
    }

    public async Task ConnectedAsync()
    {
        // Listeners refresh the client list before any reconnect handler runs.
        ClientsChanged?.Invoke();
        Func<Task>? handler = Connected;
        if (handler is null)
            return;

        // Handlers are awaited one at a time; a failing handler is logged and the later ones still
        // run, but OutOfMemoryException propagates.
        foreach (Func<Task> item in handler.GetInvocationList().Cast<Func<Task>>())
        {
            try
            {
                await item().ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                RemoteLog.Warning(log, "A Remote reconnect handler failed", error);
            }
        }
    }

    public void Detach(RemotePeer detached)
    {
        detached.Received -= OnReceived;
        detached.ClientOnline -= OnClientOnline;
        detached.ClientsChanged -= OnClientsChanged;
        detached.Failed -= OnFailed;
        // The peer is cleared only if it is still the current one, so detaching an old peer after
        // a newer Attach leaves the new peer in place and raises no change.
        if (Interlocked.CompareExchange(ref peer, null, detached) == detached)
            ClientsChanged?.Invoke();
    }

    public RelayClientInfo? Find(string clientId)
        => Clients.FirstOrDefault(client => client.ClientId == clientId);

    public Task<RemoteMessage> RequestAsync(string to, string type, object body, CancellationToken cancellationToken = default)
    {
        // The contract check runs only for request types in RemoteContract.Requests sent to a
        // known client; unknown destinations go straight to the peer.
        if (RemoteContract.Requests.Contains(type) && Find(to) is { } destination)
        {
            string? reason = RemoteContract.Refusal(destination.Contract, destination.ContractFrom);
            if (reason is not null)
                throw new RemoteErrorException("invalid", reason);
        }

        return Current().RequestAsync(to, type, body, cancellationToken);
    }

    public Task SendAsync(string to, string type, object body, Guid? replyTo = null, CancellationToken cancellationToken = default)
        => Current().SendAsync(to, type, body, replyTo, cancellationToken);

    private RemotePeer Current()
        => Peer ?? throw new RemoteUnavailableException("This Harness is not connected to the relay.");

    private async Task OnReceived(string from, RemoteMessage message)
    {
        Func<string, RemoteMessage, Task>? handler = Received;
        if (handler is null)
            return;

        // Unlike ConnectedAsync, a handler's exception propagates here and stops the handlers
        // after it.
        foreach (Func<string, RemoteMessage, Task> item in handler.GetInvocationList().Cast<Func<string, RemoteMessage, Task>>())
            await item(from, message).ConfigureAwait(false);
    }

    private async Task OnClientOnline(RelayClientInfo client)
    {
        Func<RelayClientInfo, Task>? handler = ClientOnline;
        if (handler is null)
            return;

        foreach (Func<RelayClientInfo, Task> item in handler.GetInvocationList().Cast<Func<RelayClientInfo, Task>>())
            await item(client).ConfigureAwait(false);
    }

    private void OnClientsChanged()
        => ClientsChanged?.Invoke();

    private void OnFailed(string clientId, string? type, string kind)
    {
        ILogger? target = log;
        // An empty client id is shown as "this Harness", and a null type as "unknown type".
        RemoteLog.Warning(target, $"A Remote message from {(clientId.Length == 0 ? "this Harness" : clientId)} failed: {type ?? "unknown type"}, {kind}");
    }
}
