using System.Collections.Immutable;

using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Public control surface for the core's supported public integrations.
/// </summary>
public interface IPluginManager
{
    /// <summary>
    /// Reads the immutable current snapshot without side-effectful discovery.
    /// </summary>
    Task<PluginCatalogSnapshot> ReadCatalogAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delivers cold snapshots to the callback, including a later invitation.
    /// The registration is independent of scoped application settings watchers.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<PluginCatalogChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports a package as the request describes.
    /// </summary>
    Task<PluginImportResult> ImportAsync(
        PluginImportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes one plugin source.
    /// </summary>
    Task RemoveSourceAsync(
        PluginSourceRemoval request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops a candidate whose files are no longer present.
    /// </summary>
    Task ForgetMissingCandidateAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the stored feature profiles.
    /// </summary>
    Task<IReadOnlyList<FeatureProfile>> ListProfilesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one profile by its identifier.
    /// </summary>
    Task<FeatureProfile> ReadProfileAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new profile.
    /// </summary>
    Task<FeatureProfile> CreateProfileAsync(
        ProfileCreate request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes an existing profile.
    /// </summary>
    Task<FeatureProfile> UpdateProfileAsync(
        ProfileUpdate request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a profile only if its revision still equals expectedRevision.
    /// </summary>
    Task DeleteProfileAsync(
        Guid id,
        long expectedRevision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a profile only if its revision still equals expectedRevision, and reports the result
    /// for each entry.
    /// </summary>
    Task<ProfileApplyResult> ApplyProfileAsync(
        Guid id,
        long expectedRevision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Selects a candidate for the plugin and returns the activation results.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> SelectAsync(
        string pluginId,
        CandidateSelection selection,
        CancellationToken cancellationToken = default);

    /// <summary>Chooses one exact already-recorded candidate, including superseded history.</summary>
    Task<InstalledSelection> SelectInstalledAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enables the plugin with the selection and returns the activation results.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> EnableAsync(
        string pluginId,
        CandidateSelection selection,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Disables the plugin and returns the activation results.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> DisableAsync(
        string pluginId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks or unmarks a candidate as a fallback.
    /// </summary>
    Task SetFallbackCandidateAsync(
        CandidateKey candidate,
        bool fallback,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads currently discovered integration files before retiring their serving
    /// generation, then activates eligible roots in order.
    /// Preserved provider fences are retained for Retry; later Retry arrivals wait.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> ReloadAsync(
        string pluginId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the canonical candidate's currently discovered files before retiring
    /// the serving generation, ignoring silent development exports.
    /// Incompatible already-running management allows one immutable rollback;
    /// ordinary retry starts again from the final validated source set.
    /// </summary>
    Task<ImmutableArray<PluginActivationResult>> RetryAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Empties the untrusted load log and clears pending startup and bundled-fence state.
    /// </summary>
    Task ClearLoadLogAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases a candidate that was blocked from loading.
    /// </summary>
    Task ReleaseBlockedCandidateAsync(
        CandidateKey candidate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Selects a candidate for a core role; a returned identifier tracks the switch, and null means
    /// none was started.
    /// </summary>
    Task<Guid?> SelectCoreRoleAsync(
        string roleId,
        CandidateKey candidate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Switches the role back to its bundled core; a returned identifier tracks the switch, and
    /// null means none was started.
    /// </summary>
    Task<Guid?> UseBundledCoreRoleAsync(
        string roleId,
        CancellationToken cancellationToken = default);
}
