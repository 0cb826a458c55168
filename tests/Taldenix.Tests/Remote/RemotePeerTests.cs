/*
 * Drives RemotePeer clients against a relay started in process by RelayStandIn.Start. Each peer
 * connects with its own ECDH P-256 key pair, whose public key travels in the hello. ConnectAsync
 * builds the key pair, RelayClient and RemotePeer, connects them, and wraps all three in
 * Connected, which disposes the peer and then the keys exactly once. The first test covers clients
 * of one session seeing each other, a sealed request and reply, a client of another session being
 * refused, and the harness leaving. The second covers a duplicate client id, a blank session and
 * an oversized frame.
 */
using Taldenix.Agent.Remote;
using Taldenix.Encryption.Relay;
using Taldenix.OAuthBroker.Client;
using Taldenix.RemoteRelay.StandIn;
using Xunit;

namespace Taldenix.Tests.Remote;

public sealed class RemotePeerTests
{
    /// <summary>
    /// A harness and a phone of one account meet through the relay: each sees the other, a
    /// request sealed for the harness is answered with a reply only the phone can open, a client of
    /// another account is out of reach, and the harness leaving fails what waits on it.
    /// </summary>
    [Fact]
    public async Task PeersMeetThroughTheRelayAndExchangeSealedMessages()
    {
        await using var relay = RelayStandIn.Start();
        var cipher = new EcdhP256RelayCipher();
        await using var harness = await ConnectAsync(relay, cipher, "session-a", "harness-1", RelayClientKinds.Harness);
        // The harness answers every message by sending "echo" back to its sender with the text
        // upper-cased, passing message.Id so the reply is tied to the request. "sealed hello"
        // comes back as "SEALED HELLO".
        harness.Peer.Received += (from, message) =>
            harness.Peer.SendAsync(from, "echo", new { Text = message.Read<Note>().Text.ToUpperInvariant() }, message.Id, CancellationToken.None);
        await using var phone = await ConnectAsync(relay, cipher, "session-a", "phone-1", RelayClientKinds.Phone);
        await using var stranger = await ConnectAsync(relay, cipher, "session-b", "phone-2", RelayClientKinds.Phone);

        // The phone joins after the harness, so it sees the harness at once. The harness learns of
        // the phone later, so that side is polled.
        Assert.Equal("harness-1", Assert.Single(phone.Peer.Clients).ClientId);
        await Eventually(() => harness.Peer.Clients.Any(client => client.ClientId == "phone-1"));
        // The stranger is on session-b, so it sees no one, and its request to harness-1 below
        // fails with RemoteUnavailableException.
        Assert.Empty(stranger.Peer.Clients);

        var reply = await phone.Peer.RequestAsync("harness-1", "note", new Note("sealed hello"), CancellationToken.None);
        Assert.Equal(("echo", "SEALED HELLO"), (reply.Type, reply.Read<Note>().Text));
        await Assert.ThrowsAsync<RemoteUnavailableException>(
            () => stranger.Peer.RequestAsync("harness-1", "note", new Note("no"), CancellationToken.None));

        // The harness is disposed here. When await using runs at the end, it finds the disposed
        // flag already set and does nothing.
        await harness.DisposeAsync();
        // Once the harness leaves, the phone's client list empties and further requests to it
        // fail.
        await Eventually(() => phone.Peer.Clients.Count == 0);
        await Assert.ThrowsAsync<RemoteUnavailableException>(
            () => phone.Peer.RequestAsync("harness-1", "note", new Note("gone"), CancellationToken.None));
    }

    [Fact]
    public async Task RelayRefusesAConnectionWithoutASessionAndReplacesADuplicateClient()
    {
        await using var relay = RelayStandIn.Start();
        var cipher = new EcdhP256RelayCipher();
        await using var first = await ConnectAsync(relay, cipher, "session-a", "phone-1", RelayClientKinds.Phone);
        await using var second = await ConnectAsync(relay, cipher, "session-a", "phone-1", RelayClientKinds.Phone);
        // Connecting the same client id again on the same session closes the first connection with
        // RelayCloseCodes.Replaced. The wait is capped at ten seconds.
        Assert.Equal(RelayCloseCodes.Replaced, await first.Peer.Closed.WaitAsync(TimeSpan.FromSeconds(10)));

        await using var refused = new RelayClient(relay.Url);
        // A whitespace-only session is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => refused.ConnectAsync(" ", Hello("x", RelayClientKinds.Phone, "AA=="), CancellationToken.None));
        // A payload of RelayLimits.FrameBytes bytes is refused with RelayFrameTooLargeException.
        await Assert.ThrowsAsync<RelayFrameTooLargeException>(
            () => second.Relay.SendAsync("phone-9", new byte[RelayLimits.FrameBytes], CancellationToken.None));
    }

    private sealed record Note(string Text);

    internal sealed class Connected(RemotePeer peer, RelayClient relay, RelayKeyPair keys) : IAsyncDisposable
    {
        public RemotePeer Peer { get; } = peer;
        public RelayClient Relay { get; } = relay;
        /// <summary>
        /// 0 until the first DisposeAsync, then 1.
        /// </summary>
        private int disposed;

        public async ValueTask DisposeAsync()
        {
            // Interlocked.Exchange lets only the first call get past this line, even when two
            // calls race.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            await Peer.DisposeAsync();
            keys.Dispose();
        }
    }

    internal static async Task<Connected> ConnectAsync(RelayStandIn relay, EcdhP256RelayCipher cipher, string session, string clientId, string kind, string? name = null)
    {
        var keys = cipher.CreateKeyPair();
        var client = new RelayClient(relay.Url);
        var peer = new RemotePeer(client, cipher, keys);
        // The public key goes out Base64-encoded. Name falls back to the client id when none is
        // given.
        await peer.ConnectAsync(session, Hello(clientId, kind, Convert.ToBase64String(keys.PublicKey.Span)) with { Name = name ?? clientId }, CancellationToken.None);
        return new Connected(peer, client, keys);
    }

    private static RelayHello Hello(string clientId, string kind, string publicKey)
        => new(clientId, kind, clientId, "1.0", "Linux", publicKey) { Contract = 1, ContractFrom = 1 };

    internal static async Task Eventually(Func<bool> condition)
    {
        // Polls every 50 ms and fails after 200 tries, about ten seconds.
        for (var wait = 0; !condition(); wait++)
        {
            Assert.True(wait < 200, "The condition did not come true.");
            await Task.Delay(50);
        }
    }
}
