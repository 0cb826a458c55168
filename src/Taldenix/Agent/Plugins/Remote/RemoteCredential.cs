using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Encryption.Relay;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// This Harness's relay identity, kept in the plugin's secure store: a stable client id and the
/// key pair its peers seal messages to. The first read creates and saves both; later reads load
/// them, so the clients that know this Harness keep its id and key across restarts.
/// </summary>
internal sealed class RemoteCredential(IPluginSecureStore store, IRelayCipher cipher) : IDisposable
{
    internal const string Key = "relay.identity";

    readonly SemaphoreSlim gate = new(1, 1);
    RelayKeyPair? keyPair;
    string? clientId;

    public async ValueTask<(string ClientId, RelayKeyPair KeyPair)> ReadAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (keyPair is not null) return (clientId!, keyPair);
            Stored? stored = null;
            try
            {
                var bytes = await store.ReadAsync(Key, cancellationToken).ConfigureAwait(false);
                if (bytes is { Length: > 0 }) stored = JsonSerializer.Deserialize<Stored>(bytes);
            }
            catch (JsonException)
            {
                stored = null;
            }
            if (stored is null)
            {
                var created = cipher.CreateKeyPair();
                stored = new Stored(Guid.NewGuid().ToString("N"), created.PublicKey.ToArray(), created.PrivateKey.ToArray());
                created.Dispose();
                await store.SaveAsync(Key, JsonSerializer.SerializeToUtf8Bytes(stored), cancellationToken).ConfigureAwait(false);
            }
            clientId = stored.ClientId;
            keyPair = new RelayKeyPair(stored.PublicKey, stored.PrivateKey);
            return (clientId, keyPair);
        }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref keyPair, null)?.Dispose();
        gate.Dispose();
    }

    sealed record Stored(string ClientId, byte[] PublicKey, byte[] PrivateKey);
}
