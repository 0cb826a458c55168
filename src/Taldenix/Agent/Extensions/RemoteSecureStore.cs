/*
 * Reads, saves and deletes secrets for an extension by sending each key to the other side of the
 * JSON-RPC connection. Values travel as byte arrays. A read returns whatever value the reply
 * holds, and a save copies the caller's memory into the request before sending.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// The host-side secure-store method-table operations. This side only transports
/// keys and values as parameters; it does no namespace checks of its own.
/// </summary>
internal sealed class RemoteSecureStore : IPluginSecureStore
{
    private JsonRpc connection;

    public RemoteSecureStore(JsonRpc connection)
    {
        this.connection = connection;
    }

    public async ValueTask<byte[]?> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretValue response = await RemoteCalls.InvokeAsync<SecretValue>(connection, "secureStore/read", new SecretKey(key), cancellationToken).ConfigureAwait(false);
        // A null value in the reply is returned as null, and the array goes straight to the
        // caller.
        return response.Value;
    }

    public async ValueTask SaveAsync(string key, ReadOnlyMemory<byte> value, CancellationToken cancellationToken = default)
    {
        // ToArray copies the value, so the request owns its bytes apart from the caller's memory.
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "secureStore/save", new SecretSave(key, value.ToArray()), cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "secureStore/delete", new SecretKey(key), cancellationToken).ConfigureAwait(false);
    }
}
