/*
 * Implements IPersist for an extension by turning each store-and-asset operation into one JSON-RPC
 * call. Content travels as whole byte arrays: a read is wrapped in a read-only memory stream, and
 * a save buffers the caller's stream first. Results come back inside small reply records that are
 * unwrapped before they are returned.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Persist;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// The host-side persistence method-table operations.
/// </summary>
internal sealed class RemotePersistence : IPersist
{
    private JsonRpc connection;

    public RemotePersistence(JsonRpc connection)
    {
        this.connection = connection;
    }

    public async Task<bool> ExistsAsync(string storeName, string assetName, CancellationToken cancellationToken = default)
    {
        // The boolean comes back wrapped in ExistsResult and is unwrapped here.
        ExistsResult response = await RemoteCalls.InvokeAsync<ExistsResult>(connection, "persistence/exists", new PersistenceAsset(storeName, assetName), cancellationToken).ConfigureAwait(false);
        return response.Exists;
    }

    public async Task<Stream?> OpenReadAsync(string storeName, string assetName, CancellationToken cancellationToken = default)
    {
        DataResult response = await RemoteCalls.InvokeAsync<DataResult>(connection, "persistence/openRead", new PersistenceAsset(storeName, assetName), cancellationToken).ConfigureAwait(false);
        // Null data means no asset, and this yields a null stream. RemoteFileScope.OpenReadAsync
        // instead turns missing data into an empty stream.
        return response.Data != null ? new MemoryStream(response.Data, false) : null;
    }

    public async Task SaveAsync(string storeName, string assetName, Stream content, CancellationToken cancellationToken = default)
    {
        // A null content stream fails before any copy or call.
        ArgumentNullException.ThrowIfNull(content);
        using MemoryStream copy = new ();
        // The stream is buffered in full from its current position, so the whole asset must fit in
        // memory. The caller keeps ownership, and the stream is not disposed here.
        await content.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
        await RemoteCalls.InvokeAsync<EmptyResult>(connection, "persistence/save", new PersistenceSave(storeName, assetName, copy.ToArray()), cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(string storeName, string assetName, CancellationToken cancellationToken = default)
    {
        return RemoteCalls.InvokeAsync<EmptyResult>(connection, "persistence/delete", new PersistenceAsset(storeName, assetName), cancellationToken);
    }

    public async Task<IReadOnlyList<string>> EnumerateAsync(string storeName, string? assetNamePrefix, CancellationToken cancellationToken = default)
    {
        AssetNamesResult response = await RemoteCalls.InvokeAsync<AssetNamesResult>(connection, "persistence/enumerate", new PersistenceQuery(storeName, assetNamePrefix), cancellationToken).ConfigureAwait(false);
        // The asset names are returned as the reply lists them.
        return response.AssetNames;
    }
}
