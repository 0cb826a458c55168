namespace Taldenix.Persist;

/// <summary>Named asset stores that keep whole byte contents.</summary>
public interface IPersist
{
    Task<bool> ExistsAsync(string storeName, string assetName, CancellationToken cancellationToken = default);

    /// <summary>Opens an asset for reading, or null when it does not exist.</summary>
    Task<Stream?> OpenReadAsync(string storeName, string assetName, CancellationToken cancellationToken = default);

    Task SaveAsync(string storeName, string assetName, Stream content, CancellationToken cancellationToken = default);

    Task DeleteAsync(string storeName, string assetName, CancellationToken cancellationToken = default);

    /// <summary>Lists the asset names in a store, optionally only those that start with a prefix.</summary>
    Task<IReadOnlyList<string>> EnumerateAsync(string storeName, string? assetNamePrefix, CancellationToken cancellationToken = default);
}
