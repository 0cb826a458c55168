/*
 * Exposes the core plugin management service as an IPluginManager. Catalog reads and
 * catalog-change subscriptions are answered from the shared PluginManagerRunState without touching
 * the service. Every other operation is a single forward. It hands a lambda to the handle's
 * InvokeAsync, and the lambda calls the matching IPluginManagement method with the token it
 * receives. The service's Task is wrapped in a ValueTask for InvokeAsync, and the result is turned
 * back into a Task with AsTask for the caller.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using Taldenix.Agent.Plugin;
using System.Collections.Immutable;

/// <summary>UI-neutral plugin management client over the core management service.</summary>
public sealed class PluginManagerClient : IPluginManager
{
    /// <summary>
    /// This handle is the route by which profile, source, selection and activation calls reach the
    /// management service; the client keeps no copy of their results.
    /// </summary>
    private CoreServiceHandle<IPluginManagement> manager;
    /// <summary>
    /// The run state supplies the catalog snapshot and catalog-change subscriptions, so those two
    /// members never go through the service handle.
    /// </summary>
    private PluginManagerRunState state;
    public PluginManagerClient(CoreServiceHandle<IPluginManagement> manager, PluginManagerRunState state)
    { this.manager = manager; this.state = state; }

    public Task<PluginCatalogSnapshot> ReadCatalogAsync(CancellationToken cancellationToken = default)
    {
        // A cancelled token throws OperationCanceledException right here, before the snapshot is
        // read, instead of producing a cancelled task.
        cancellationToken.ThrowIfCancellationRequested();
        // Returns whatever snapshot the run state holds at this moment as an already completed
        // task; later changes reach callers only through SubscribeAsync.
        return Task.FromResult(state.Catalog);
    }
    /// <summary>
    /// Registration is delegated entirely to the run state, so catalog change callbacks come from
    /// there rather than from the management service.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<PluginCatalogChanged, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        state.SubscribeCatalogAsync(callback, cancellationToken);
    /// <summary>
    /// The forwarding pattern is the same in every method below. Request arguments are captured by
    /// the lambda, while the token given to the service is the one InvokeAsync supplies, not
    /// cancellationToken itself.
    /// </summary>
    public Task<PluginImportResult> ImportAsync(PluginImportRequest request,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<PluginImportResult>(service.ImportAsync(request, token)), cancellationToken).AsTask();
    public Task RemoveSourceAsync(PluginSourceRemoval request,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask(service.RemoveSourceAsync(request, token)), cancellationToken).AsTask();
    public Task ForgetMissingCandidateAsync(Taldenix.Agent.Plugin.CandidateKey candidate,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask(service.ForgetMissingCandidateAsync(candidate, token)),
        cancellationToken).AsTask();
    /// <summary>
    /// The lambda is static because it captures nothing; the service call needs only the token.
    /// </summary>
    public Task<IReadOnlyList<FeatureProfile>> ListProfilesAsync(CancellationToken cancellationToken = default) =>
        manager.InvokeAsync(static (service, token) => new ValueTask<IReadOnlyList<FeatureProfile>>(service.ListProfilesAsync(token)),
            cancellationToken).AsTask();
    public Task<FeatureProfile> ReadProfileAsync(Guid id, CancellationToken cancellationToken = default) =>
        manager.InvokeAsync((service, token) => new ValueTask<FeatureProfile>(service.ReadProfileAsync(id, token)),
            cancellationToken).AsTask();
    public Task<FeatureProfile> CreateProfileAsync(ProfileCreate request, CancellationToken cancellationToken = default) =>
        manager.InvokeAsync((service, token) => new ValueTask<FeatureProfile>(service.CreateProfileAsync(request, token)),
            cancellationToken).AsTask();
    public Task<FeatureProfile> UpdateProfileAsync(ProfileUpdate request, CancellationToken cancellationToken = default) =>
        manager.InvokeAsync((service, token) => new ValueTask<FeatureProfile>(service.UpdateProfileAsync(request, token)),
            cancellationToken).AsTask();
    /// <summary>
    /// The client does not check expectedRevision; it is handed to the service as given, together
    /// with the id.
    /// </summary>
    public Task DeleteProfileAsync(Guid id, long expectedRevision, CancellationToken cancellationToken = default) =>
        manager.InvokeAsync((service, token) => new ValueTask(service.DeleteProfileAsync(id, expectedRevision, token)),
            cancellationToken).AsTask();
    /// <summary>
    /// As with delete, the revision goes to the service unchecked, and the ProfileApplyResult is
    /// returned exactly as the service produced it.
    /// </summary>
    public Task<ProfileApplyResult> ApplyProfileAsync(Guid id, long expectedRevision,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<ProfileApplyResult>(service.ApplyProfileAsync(id, expectedRevision, token)),
        cancellationToken).AsTask();

    /// <summary>
    /// Select, enable, disable, reload and retry all return the service's activation results as an
    /// ImmutableArray without inspecting or filtering them.
    /// </summary>
    public Task<ImmutableArray<PluginActivationResult>> SelectAsync(string pluginId,
        CandidateSelection selection, CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<ImmutableArray<PluginActivationResult>>(service.SelectAsync(pluginId, selection, token)), cancellationToken).AsTask();
    /// <summary>
    /// The InstalledSelection comes straight back from the service for the given candidate key.
    /// </summary>
    public Task<InstalledSelection> SelectInstalledAsync(Taldenix.Agent.Plugin.CandidateKey candidate,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<InstalledSelection>(service.SelectInstalledAsync(candidate, token)), cancellationToken).AsTask();
    public Task<ImmutableArray<PluginActivationResult>> EnableAsync(string pluginId,
        CandidateSelection selection, CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<ImmutableArray<PluginActivationResult>>(service.EnableAsync(pluginId, selection, token)), cancellationToken).AsTask();
    public Task<ImmutableArray<PluginActivationResult>> DisableAsync(string pluginId,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<ImmutableArray<PluginActivationResult>>(service.DisableAsync(pluginId, token)), cancellationToken).AsTask();
    /// <summary>
    /// Both true and false for fallback go through this same service call unchanged.
    /// </summary>
    public Task SetFallbackCandidateAsync(Taldenix.Agent.Plugin.CandidateKey candidate, bool fallback,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask(service.SetFallbackCandidateAsync(candidate, fallback, token)),
        cancellationToken).AsTask();
    public Task<ImmutableArray<PluginActivationResult>> ReloadAsync(string pluginId,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<ImmutableArray<PluginActivationResult>>(service.ReloadAsync(pluginId, token)), cancellationToken).AsTask();
    public Task<ImmutableArray<PluginActivationResult>> RetryAsync(Taldenix.Agent.Plugin.CandidateKey candidate,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<ImmutableArray<PluginActivationResult>>(service.RetryAsync(candidate, token)), cancellationToken).AsTask();
    /// <summary>
    /// Nothing local is cleared; the request is forwarded to the service alone, and the lambda is
    /// static since only the token is passed.
    /// </summary>
    public Task ClearLoadLogAsync(CancellationToken cancellationToken = default) => manager.InvokeAsync(
        static (service, token) => new ValueTask(service.ClearLoadLogAsync(token)), cancellationToken).AsTask();
    /// <summary>
    /// The candidate key is captured and passed through; the completed task carries no value beyond
    /// success or the service's exception.
    /// </summary>
    public Task ReleaseBlockedCandidateAsync(Taldenix.Agent.Plugin.CandidateKey candidate,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask(service.ReleaseBlockedCandidateAsync(candidate, token)), cancellationToken).AsTask();
    /// <summary>
    /// The nullable Guid comes straight from the service, and the client attaches no meaning of its
    /// own to a null result.
    /// </summary>
    public Task<Guid?> SelectCoreRoleAsync(string roleId, Taldenix.Agent.Plugin.CandidateKey candidate,
        CancellationToken cancellationToken = default) => manager.InvokeAsync(
        (service, token) => new ValueTask<Guid?>(service.SelectCoreRoleAsync(roleId, candidate, token)),
        cancellationToken).AsTask();
    /// <summary>
    /// This works like SelectCoreRoleAsync but takes only the role id, and it also returns the
    /// service's nullable Guid unchanged.
    /// </summary>
    public Task<Guid?> UseBundledCoreRoleAsync(string roleId, CancellationToken cancellationToken = default) =>
        manager.InvokeAsync(
            (service, token) => new ValueTask<Guid?>(service.UseBundledCoreRoleAsync(roleId, token)),
            cancellationToken).AsTask();
}
