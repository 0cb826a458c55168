using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core;

public sealed partial class DataStoreLocations
{
    /// <summary>The persistence store holding the location and the keys under it.</summary>
    internal const string Store = "agent-ds";

    /// <summary>
    /// An empty value here means the default root was chosen, unlike a missing value.
    /// </summary>
    internal const string LocationAsset = "data-store/location";

    /// <summary>Which project stores exist under the root: a project's folder then the plugin's id.</summary>
    /// <remarks>Recorded when each feature data store root is used, because
    /// the folder behind one can live anywhere and cannot be worked back
    /// from the layout.</remarks>
    internal const string ProjectStoresPrefix = "data-store/project-stores/";

    private async Task<string?> LoadAsync()
    {
        // The location is read from persistence; only when none was saved yet
        // is the setting adopted, and adopting it does not move the data.
        string? saved = await persistence.ReadStringAsync(Store, LocationAsset, CancellationToken.None).ConfigureAwait(false);
        if (saved is null)
        {
            // Adopted only once; from then on the saved value wins over later setting changes.
            saved = await settings.ReadDataStoreLocationAsync(CancellationToken.None).ConfigureAwait(false) ?? string.Empty;
            await persistence.SaveStringAsync(Store, LocationAsset, saved, CancellationToken.None).ConfigureAwait(false);
        }
        // Blank means the default; spaces are trimmed, so "  " also counts as none.
        return saved.Trim().Length == 0 ? null : Path.GetFullPath(saved.Trim());
    }

    /// <summary>Every store recorded so far, paired with its project.</summary>
    private async Task<List<(Guid Project, string PluginId, string Folder)>> ProjectStoresAsync(CancellationToken cancellationToken)
    {
        List<(Guid Project, string PluginId, string Folder)> stores = [];
        foreach (string key in await persistence.EnumerateAsync(Store, ProjectStoresPrefix, cancellationToken).ConfigureAwait(false))
        {
            string[] parts = key[ProjectStoresPrefix.Length..].Split('/');
            // Keys not shaped as a GUID and one plugin segment are skipped, not treated as errors.
            if (parts.Length != 2 || !Guid.TryParse(parts[0], out Guid project)) { continue; }
            string? folder = await persistence.ReadStringAsync(Store, key, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(folder)) { stores.Add((project, parts[1], folder)); }
        }
        return stores;
    }

}
