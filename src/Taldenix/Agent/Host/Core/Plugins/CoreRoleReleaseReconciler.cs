using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Once per host release, gives roles that were pinned to a bundled package of an earlier release
/// back to the bundled default, so a new host runs the packages it ships. The release last
/// reconciled is saved in plugins/core-release.txt.
/// </summary>
public sealed class CoreRoleReleaseReconciler(IPersist persist, CoreRolePreferences preferences, string release)
{
    private const string AssetName = "core-release.txt";

    /// <summary>Returns the preferences that were released (empty when this release was already reconciled).</summary>
    internal async Task<ImmutableArray<CoreRolePreference>> ReconcileAsync(CancellationToken cancellationToken)
    {
        var saved = await persist.ReadStringAsync(PluginJournal.StoreName, AssetName, cancellationToken).ConfigureAwait(false);
        // The preferences are loaded either way: the core's startup resolves them right after this.
        var snapshot = await preferences.InitializeAsync(cancellationToken).ConfigureAwait(false);
        if (saved == release) return [];
        ImmutableArray<CoreRolePreference> released = [.. snapshot.Preferences.Where(preference =>
            preference is { Choice: CoreRoleChoice.Explicit, Candidate: { } pinned }
            && preferences.Policies.Find(preference.RoleId)?.BundledDefault is { } bundled
            && pinned.PluginId == bundled.PluginId && pinned != bundled
            && Path.GetDirectoryName(pinned.SourceLocation) == Path.GetDirectoryName(bundled.SourceLocation))];
        if (!released.IsEmpty)
            await preferences.SetAsync(snapshot.Revision, [.. released.Select(preference =>
                new CoreRolePreference(preference.RoleId, CoreRoleChoice.Bundled))], cancellationToken).ConfigureAwait(false);
        await persist.SaveStringAsync(PluginJournal.StoreName, AssetName, release, cancellationToken).ConfigureAwait(false);
        return released;
    }
}
