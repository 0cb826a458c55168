/*
 * Binds a handler in a local table and then registers it over JSON-RPC, returning a registration
 * whose disposal undoes both steps. The handler is added before the remote call, so any failure
 * removes it again. Disposal removes it locally first and then asks the remote side to release the
 * handle.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

internal sealed class RemoteRegistration(JsonRpc connection, Guid handleId, Action removed) : IPluginRegistration, IAsyncDisposable
{
    private JsonRpc? rpc = connection;
    private Guid handle = handleId;
    private Action? onRemoved = removed;
    private int disposed;

    public static async ValueTask<IPluginRegistration> RegisterAsync<T>(JsonRpc connection, HandlerTable<T> table, string method, object request, string id, T handler, CancellationToken cancellationToken) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(handler);
        // TryAdd refuses a second handler under the same id until the first is removed, which
        // happens on failed registration or on disposal.
        if (!table.TryAdd(id, handler))
        {
            throw new DuplicateRegistrationException("A declaration binds once per generation.");
        }

        try
        {
            var reference = await connection.InvokeWithParameterObjectAsync<HandleReference>(method, request, cancellationToken).ConfigureAwait(false);
            return new RemoteRegistration(connection, reference.HandleId, () => table.Remove(id, handler));
        }
        catch (RemoteRpcException exception) when (RemoteCalls.Translate(exception) is { } translated)
        {
            table.Remove(id, handler);
            throw translated;
        }
        catch
        {
            table.Remove(id, handler);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first DisposeAsync call do any work, even when calls overlap;
        // later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Removing locally first stops the handler from being reached even if the remote release
        // below fails.
        onRemoved!();
        try
        {
            // Lost or disposed connections and remote error code -32004 are swallowed, so disposal
            // does not throw in those cases.
            await rpc!.InvokeWithParameterObjectAsync("handles/dispose", new HandleReference(handle), CancellationToken.None).ConfigureAwait(false);
        }
        catch (ConnectionLostException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (RemoteInvocationException exception) when (exception.ErrorCode == -32004)
        {
        }
    }
}
