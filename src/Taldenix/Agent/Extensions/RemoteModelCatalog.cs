/*
 * Lists the model choices and model connections open to an extension by asking the other side of
 * the JSON-RPC connection, sending no parameters. Nothing is cached here, so each call is a fresh
 * round trip, and the other side's lists are returned unchanged.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>The host-side method table for IModelCatalog.</summary>
internal sealed class RemoteModelCatalog : IModelCatalog
{
    private JsonRpc connection;

    public RemoteModelCatalog(JsonRpc connection)
    {
        this.connection = connection;
    }

    public Task<IReadOnlyList<ModelChoice>> ListAsync(CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<IReadOnlyList<ModelChoice>>(connection, "models/list", RemoteCalls.NoParameters, cancellationToken);
    }

    public Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<IReadOnlyList<ModelConnection>>(connection, "models/listConnections", RemoteCalls.NoParameters, cancellationToken);
    }
}
