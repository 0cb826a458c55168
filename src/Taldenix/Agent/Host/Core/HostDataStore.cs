#nullable enable
using System.IO;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Creates feature-owned user data directories below the canonical root.
/// </summary>
public static class HostDataStore
{
    /// <param name="locations">Loaded data-location service.</param>
    /// <param name="feature">Stable feature owner segment.</param>
    /// <param name="cancellationToken">Cancellation observed before filesystem access.</param>
    public static async Task<string> GetUserDirectoryAsync(
        DataStoreLocations locations,
        string feature,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(locations);
        // The feature segment is computed before any await, so an invalid feature fails without
        // touching the filesystem.
        string segment = FeatureDataStore.Segment(feature);
        string user = FeatureDataStore.EnsureUser(await locations.ReadRootAsync(cancellationToken).ConfigureAwait(false), "agent-ds.core");
        string directory = Path.Combine(user, segment);
        // CreateDirectory also creates missing parents and succeeds when the folder already
        // exists.
        _ = Directory.CreateDirectory(directory);
        return directory;
    }
}
