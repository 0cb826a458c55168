using System.Text.Json;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Carries binary replies in numbered pieces.
/// </summary>
internal sealed class RemoteTransfers(RemoteLink link) : IRemoteTransfers, IDisposable
{
    /// <summary>
    /// The requests that read or cancel an outstanding transfer rather than begin one.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "transfer.read",
        "transfer.cancel",
    };

    private readonly object gate = new();
    /// <summary>
    /// Keys pair the controller with the transfer id, so one controller can neither read nor cancel
    /// another's transfer even with the same id.
    /// </summary>
    private readonly Dictionary<(string Controller, Guid TransferId), Transfer> transfers = new();

    /// <summary>
    /// Whether the request type is one this handles.
    /// </summary>
    public static bool Handles(string type) => Types.Contains(type);

    /// <summary>
    /// Begins watching the link for controllers that stop being connected.
    /// </summary>
    public void Start() => link.ClientsChanged += OnClientsChanged;

    /// <summary>
    /// Stops watching the link and forgets the transfers.
    /// </summary>
    public void Dispose()
    {
        link.ClientsChanged -= OnClientsChanged;
        lock (gate)
        {
            transfers.Clear();
        }
    }

    /// <summary>
    /// How many transfers have not finished.
    /// </summary>
    internal int Count
    {
        get
        {
            lock (gate)
            {
                return transfers.Count;
            }
        }
    }

    /// <summary>
    /// Sends a reply that may be larger than one relay message.
    /// </summary>
    /// <param name="controller">The client the request came from.</param>
    /// <param name="request">The request being answered.</param>
    /// <param name="transferId">The id every later request names; chosen before <paramref name="produce" /> runs,
    /// since the size has to carry it.</param>
    /// <param name="produce">The answer, read when the transfer begins.</param>
    /// <param name="cancellationToken">Cancels the wait for the sends; an abandoned transfer is collected
    /// when its controller disconnects or asks to cancel.</param>
    public async Task SendAsync(
        string controller, RemoteMessage request, Guid transferId, Func<CancellationToken, Task<object>> produce,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(produce);
        // The empty id is refused because every later read and cancel has to name the transfer.
        if (transferId == Guid.Empty)
        {
            throw new ArgumentException("The request needs a transfer id.");
        }

        var transfer = new Transfer();
        // The entry is registered before the answer is produced, so a cancel arriving during
        // production finds it and can mark it.
        lock (gate)
        {
            // A duplicate id is refused rather than replacing the entry, which would leave the
            // first sender's reads served from the second answer.
            if (!transfers.TryAdd((controller, transferId), transfer))
            {
                throw new ArgumentException("That transfer id is already in use. Choose a new one.");
            }
        }

        byte[] bytes;
        try
        {
            var answer = await produce(cancellationToken).ConfigureAwait(false);
            // The runtime type is used so the whole answer is serialized, not just the members of
            // object.
            bytes = JsonSerializer.SerializeToUtf8Bytes(answer, answer.GetType(), RemoteJson.Options);
        }
        catch
        {
            // On failure only this transfer's entry is removed; Release leaves alone an entry that
            // a later request with the same id put in its place.
            Release(controller, transferId, transfer);
            throw;
        }

        bool cancelled;
        lock (gate)
        {
            // Checking the flag and storing the bytes under one lock means a cancel either lands
            // before the bytes exist, and is seen here, or after, and removes the entry.
            if (cancelled = transfer.Cancelled)
            {
                transfers.Remove((controller, transferId));
            }
            else
            {
                transfer.Bytes = bytes;
            }
        }

        if (cancelled)
        {
            await link.SendAsync(
                    controller, "error", new RemoteError("already_closed", "The transfer was cancelled."),
                    request.Id, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            // The first piece, index 0, is sent as the reply to the original request; later pieces
            // answer transfer.read requests.
            await SendChunkAsync(controller, request.Id, transferId, transfer, 0, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Answers a request to read or cancel a transfer.
    /// </summary>
    /// <param name="from">The controller the request came from.</param>
    /// <param name="message">The request.</param>
    /// <param name="cancellationToken">Cancels the send.</param>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case "transfer.read":
            {
                var read = message.Read<RemoteTransferRead>();
                Transfer transfer;
                lock (gate)
                {
                    // A missing entry and one whose bytes are not ready give the same error, so a
                    // reader cannot tell production from loss.
                    if (!transfers.TryGetValue((from, read.TransferId), out transfer!) || transfer.Bytes == null)
                    {
                        // Either the answer is still being produced or the transfer is already gone.
                        throw new KeyNotFoundException("That transfer is gone. Ask for it again.");
                    }

                    // Reads must come strictly in order: after piece 0, the only piece accepted is
                    // 1, then 2, and so on.
                    if (read.Index != transfer.Next)
                    {
                        // A gap would otherwise be served as data nobody asked for, or the reader would wait
                        // for a piece that had already gone.
                        throw new ArgumentException($"The next chunk of this transfer is {transfer.Next}.");
                    }
                }

                // The chunk is sent outside the lock; the reference taken inside stays usable even
                // if the entry is removed meanwhile.
                await SendChunkAsync(from, message.Id, read.TransferId, transfer, read.Index, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            case "transfer.cancel":
            {
                var cancel = message.Read<RemoteTransferCancel>();
                Cancel(from, cancel.TransferId);
                // The confirmation is sent whether or not a transfer was found.
                await link.SendAsync(from, "ok", RemoteEmpty.Value, message.Id, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            default:
                throw new ArgumentException("The request type " + message.Type + " is not a transfer request.");
        }
    }

    /// <summary>
    /// Discards a transfer the controller no longer wants. Already-sent pieces cannot be recalled; this stops
    /// the reader and stops a body that has not begun.
    /// </summary>
    /// <param name="controller">The client the transfer belongs to.</param>
    /// <param name="transferId">The transfer.</param>
    internal void Cancel(string controller, Guid transferId)
    {
        lock (gate)
        {
            if (!transfers.TryGetValue((controller, transferId), out var transfer))
            {
                // Cancelling a transfer that has finished or never existed says nothing to the reader; the
                // confirmation goes back all the same.
                return;
            }

            if (transfer.Bytes == null)
            {
                // Still being produced. SendAsync sees this when the answer is ready and sends
                // the closed error instead of opening a body the reader has given up on.
                transfer.Cancelled = true;
            }
            else
            {
                transfers.Remove((controller, transferId));
            }
        }
    }

    private async Task SendChunkAsync(
        string controller, Guid replyTo, Guid transferId, Transfer transfer, int index,
        CancellationToken cancellationToken)
    {
        // Bytes is only null before production finishes, and every caller reaches here after the
        // bytes were stored.
        var piece = RemoteFileData.Of(transfer.Bytes, index);
        lock (gate)
        {
            // The entry is removed before the last piece is sent, so a repeat read of the last
            // piece is answered as gone.
            if (piece.Last)
            {
                transfers.Remove((controller, transferId));
            }
            else
            {
                // Next is advanced before the send, so a piece whose send fails cannot be asked
                // for again.
                transfer.Next = index + 1;
            }
        }

        await link.SendAsync(
                controller, "transfer.data",
                new RemoteTransferData(transferId, piece.Index, piece.Last, piece.Length, piece.Data), replyTo,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Forgets a transfer that produced an error, unless it was already replaced.
    /// </summary>
    private void Release(string controller, Guid transferId, Transfer transfer)
    {
        lock (gate)
        {
            if (transfers.TryGetValue((controller, transferId), out var held) && ReferenceEquals(held, transfer))
            {
                transfers.Remove((controller, transferId));
            }
        }
    }

    /// <summary>
    /// Discards the transfers of controllers that are no longer connected, so an answer built for a peer
    /// that has gone does not stay in memory.
    /// </summary>
    private void OnClientsChanged()
    {
        // The connected set is built outside the lock to keep the lock short; transfers of
        // controllers missing from it are removed, including ones still being produced, whose
        // later store then goes to an entry no longer listed.
        var connected = new HashSet<string>(link.Clients.Select(client => client.ClientId));
        lock (gate)
        {
            // The keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (var key in transfers.Keys.Where(key => !connected.Contains(key.Controller)).ToArray())
            {
                transfers.Remove(key);
            }
        }
    }

    private sealed class Transfer
    {
        /// <summary>
        /// The encoded answer; <c>null</c> while it is still being produced.
        /// </summary>
        public byte[]? Bytes { get; set; }

        /// <summary>
        /// Whether the controller asked to stop before the answer was ready.
        /// </summary>
        public bool Cancelled { get; set; }

        /// <summary>
        /// The chunk that will be sent next, so a piece cannot be served at a number the controller
        /// did not ask for in order.
        /// </summary>
        public int Next { get; set; }
    }
}
