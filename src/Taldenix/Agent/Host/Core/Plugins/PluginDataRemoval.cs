using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Core.Session;
using SecureStore;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Responds to the catalog withdrawing a defunct plugin's ID by destroying the plugin's private keys, data, and participant membership.
/// </summary>
/// <remarks>
/// Removal may be invoked more than once for the same ID.
/// Each step is already safe to repeat — a deleted secret or directory is treated as if it never existed — so a partial removal
/// finishes on the next invocation rather than needing bookkeeping of its own.
/// </remarks>
/// <param name="credentials">The operating system's keyed secret store.</param>
/// <param name="sessions">The session graph, which owns participant membership and location records.</param>
/// <param name="dataStore">The stored location that anchors the user store and each recorded project store.</param>
/// <param name="encryption">The plugin encryption coordinator whose state must also go.</param>
/// <param name="logger">The diagnostics logger.</param>
public sealed class PluginDataRemoval(
    ICredentialStore credentials,
    ICoreSessions sessions,
    DataStoreLocations dataStore,
    PluginEncryptionCoordinator encryption,
    ILogger logger)
{
    /// <summary>
    /// Deletes the plugin's declared secrets, its user folder with its persistence store, its recorded project folders, its encryption
    /// state, and its participant membership, in that order.
    /// </summary>
    /// <param name="pluginId">The ID that is leaving the catalog.</param>
    /// <param name="declaredSecrets">The names the plugin declared, read from its manifest before its files left.</param>
    /// <param name="catalogRevision">The revision the withdrawing pass published; membership clearing is stale if the catalog moved on.</param>
    /// <param name="cancellationToken">Cancels the removal; no completed step is undone by it.</param>
    /// <returns>A task that has removed whatever remained.</returns>
    public async Task DeleteAsync(
        string pluginId,
        IReadOnlyCollection<string> declaredSecrets,
        long catalogRevision,
        CancellationToken cancellationToken = default)
    {
        // A blank ID is rejected before anything is touched, because a blank segment would resolve
        // folders outside any plugin's own area.
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(declaredSecrets);

        // Secrets first, so a removed plugin does not leave them behind even if the file deletions below are interrupted.
        var secrets = new PluginSecureStore(credentials, pluginId);
        // Only the declared names are deleted; a secret stored under a name that was never
        // declared is not reached by this loop.
        foreach (string declared in declaredSecrets)
        {
            await secrets.DeleteAsync(declared, cancellationToken).ConfigureAwait(false);
        }

        int folders = 0;
        // The folder list is rebuilt on every call, so a folder removed by an earlier, interrupted
        // call is simply counted as absent.
        foreach (string folder in await FoldersAsync(pluginId, cancellationToken).ConfigureAwait(false))
        {
            // The existence check lets a repeated removal pass quietly; a folder deleted between
            // this check and the delete still throws.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
                // Only folders actually deleted are counted, so the logged count can be lower than
                // the number of candidate paths.
                folders++;
            }
        }

        // Encryption state goes next, before membership clearing.
        await encryption.ForgetAsync(pluginId, cancellationToken).ConfigureAwait(false);

        // Membership clearing is the final step and is checked against the catalog revision.
        await sessions.ForgetClearParticipantAsync(pluginId, catalogRevision, cancellationToken).ConfigureAwait(false);

        // The secret count reports names that were declared, not secrets that were found and
        // deleted.
        logger.ForContext("PluginId", pluginId)
            .Information(
                "Deleted the removed plugin's data: {SecretCount} declared secrets, {FolderCount} data store folders, the user folder with its persistence store included",
                declaredSecrets.Count, folders);
    }

    /// <summary>
    /// The ID's folder inside the user store, inside every project folder under the stored location, and inside every project's working
    /// directory, whether or not the folder still exists.
    /// </summary>
    private async Task<IReadOnlyList<string>> FoldersAsync(string pluginId, CancellationToken cancellationToken)
    {
        // The segment is the same one `FeatureDataStore.PathFor` uses.
        string segment = FeatureDataStore.Segment(pluginId);
        // A null location means no project area is recorded, so only the user folder and the
        // working-directory stores are candidates.
        string? location = await dataStore.ReadLocationAsync(cancellationToken).ConfigureAwait(false);
        string root = await dataStore.ReadRootAsync(cancellationToken).ConfigureAwait(false);
        var folders = new List<string> { Path.Combine(root, "user", segment) };
        if (location is not null)
        {
            string area = Path.Combine(location, "projects");
            if (Directory.Exists(area))
            {
                // Every project folder under the location is included, whether or not that project
                // still exists in the session graph.
                folders.AddRange(Directory.EnumerateDirectories(area).Select(project => Path.Combine(project, segment)));
            }
        }

        // The flag passed here widens the listing so that every project the graph returns is
        // searched, not just a current one.
        foreach (var project in await sessions.ListProjectsAsync(true, cancellationToken).ConfigureAwait(false))
        {
            // A project whose working directory is not fully qualified has no store there to delete.
            if (Path.IsPathFullyQualified(project.WorkingDirectory))
            {
                folders.Add(FeatureDataStore.PathFor(project.WorkingDirectory, pluginId));
            }
        }

        return folders;
    }
}
