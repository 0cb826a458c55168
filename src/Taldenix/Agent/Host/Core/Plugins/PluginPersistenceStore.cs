/*
 * Implements IPersist for one plugin by forwarding each call to an OsUserPersist rooted in that
 * plugin's "persist" folder. Every operation enters the data store with the plugin's generation,
 * reads the current root and builds a new provider. This means a changed root is picked up by the
 * next call. The entered scope lasts until the forwarded operation's task completes.
 */
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Routes one plugin's relative assets into its private persistence folder.</summary>
internal sealed class PluginPersistenceStore(
    DataStoreLocations dataStore,
    string pluginId,
    PluginGenerationLifetime? generation = null) : IPersist
{
    internal const string FolderName = "persist";
    private readonly DataStoreLocations dataStore = dataStore;
    /// <summary>
    /// The plugin id is passed through FeatureDataStore.Segment once, at construction, and every
    /// later path is built from that result.
    /// </summary>
    private readonly string pluginId = FeatureDataStore.Segment(pluginId);
    private PluginGenerationLifetime? generation = generation;

    public Task<bool> ExistsAsync(string storeName, string assetName, CancellationToken cancellationToken = default) =>
        UseAsync(provider => provider.ExistsAsync(storeName, assetName, cancellationToken), cancellationToken);

    public Task<Stream> OpenReadAsync(string storeName, string assetName, CancellationToken cancellationToken = default) =>
        UseAsync(provider => provider.OpenReadAsync(storeName, assetName, cancellationToken), cancellationToken);

    public Task SaveAsync(string storeName, string assetName, Stream content, CancellationToken cancellationToken = default) =>
        UseAsync(async provider => { await provider.SaveAsync(storeName, assetName, content, cancellationToken).ConfigureAwait(false); return true; }, cancellationToken);

    public Task DeleteAsync(string storeName, string assetName, CancellationToken cancellationToken = default) =>
        UseAsync(async provider => { await provider.DeleteAsync(storeName, assetName, cancellationToken).ConfigureAwait(false); return true; }, cancellationToken);

    public Task<IReadOnlyList<string>> EnumerateAsync(string storeName, string assetNamePrefix, CancellationToken cancellationToken = default) =>
        UseAsync(provider => provider.EnumerateAsync(storeName, assetNamePrefix, cancellationToken), cancellationToken);

    private async Task<T> UseAsync<T>(Func<IPersist, Task<T>> operation, CancellationToken cancellationToken)
    {
        // The scope is disposed once the awaited operation finishes; for OpenReadAsync that
        // happens before the caller reads the returned stream.
        using var scope = await dataStore.EnterAsync(generation, cancellationToken).ConfigureAwait(false);
        var root = await dataStore.ReadRootAsync(cancellationToken).ConfigureAwait(false);
        // The provider root is the plugin's user path under the current data store root plus
        // FolderName.
        return await operation(new OsUserPersist(Path.Combine(FeatureDataStore.UserPath(root, pluginId), FolderName))).ConfigureAwait(false);
    }
}
