/*
 * Forwards every inference operation to the service held in the handle, sending each one through
 * CallAsync so that CoreServiceWait resolves the service, waiting on the publication notifier with
 * the given time provider when needed. Each public method wraps its service call in a delegate
 * that takes the resolved service and a token, and the service call uses that passed token rather
 * than the caller's token directly. Task results are wrapped in a ValueTask to match the shared
 * delegate shape, and void operations are adapted through async lambdas that return a bool.
 * Delegates that use only the service and token are static, while those that need method arguments
 * capture them in a closure. The client keeps no state of its own beyond the three constructor
 * values, which every call shares.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>Calls the inference role's service, waiting for it to be published.</summary>
public sealed class CoreInferenceClient(
    CoreServiceHandle<ICoreInference> inference, IChangeNotifier publication, TimeProvider time) : ICoreInference
{
    /// <summary>Lists provider-owned home folders.</summary>
    public async Task<IReadOnlyList<string>> ListProviderHomeFoldersAsync(
        CancellationToken cancellationToken = default) =>
        await CallAsync(
            static (service, token) =>
                new ValueTask<IReadOnlyList<string>>(service.ListProviderHomeFoldersAsync(token)),
            cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public Task<IReadOnlyList<ModelChoice>> ListModelsAsync(CancellationToken cancellationToken = default) =>
        CallAsync(static (service, token) =>
            new ValueTask<IReadOnlyList<ModelChoice>>(service.ListModelsAsync(token)), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default) =>
        CallAsync(static (service, token) =>
            new ValueTask<IReadOnlyList<ModelConnection>>(service.ListConnectionsAsync(token)), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ModelConnection>> ListEmbeddingEnginesAsync(
        CancellationToken cancellationToken = default) =>
        CallAsync(static (service, token) =>
            new ValueTask<IReadOnlyList<ModelConnection>>(service.ListEmbeddingEnginesAsync(token)),
            cancellationToken);

    /// <inheritdoc />
    public Task<PluginTurnResult> RunTurnAsync(
        InferenceCaller caller, string connectionId, PluginTurnRequest request,
        CancellationToken cancellationToken = default) =>
        CallAsync((service, token) =>
            new ValueTask<PluginTurnResult>(service.RunTurnAsync(caller, connectionId, request, token)),
            cancellationToken);

    /// <inheritdoc />
    public Task<EmbeddingModelInfo> GetEmbeddingModelAsync(CancellationToken cancellationToken = default) =>
        CallAsync(static (service, token) =>
            new ValueTask<EmbeddingModelInfo>(service.GetEmbeddingModelAsync(token)), cancellationToken);

    /// <inheritdoc />
    public Task<EmbeddingVectors> EmbedAsync(
        InferenceCaller caller, EmbeddingRequest request, EmbeddingModelInfo expectedModel,
        CancellationToken cancellationToken = default) =>
        CallAsync((service, token) =>
            new ValueTask<EmbeddingVectors>(service.EmbedAsync(caller, request, expectedModel, token)),
            cancellationToken);

    /// <inheritdoc />
    public Task RefreshAccountUsageAsync(
        string connectionId, bool afterCurrent = false, CancellationToken cancellationToken = default) =>
        CallAsync(async (service, token) =>
        {
            // The shared wait needs a result type, so void service calls return a throwaway true
            // that is discarded by the returned Task.
            await service.RefreshAccountUsageAsync(connectionId, afterCurrent, token).ConfigureAwait(false);
            // Because the service call is awaited before this line, a failure in the service
            // faults the returned task through CallAsync, and this value is reached only on
            // success. This lambda captures connectionId and afterCurrent, so unlike the list
            // calls it cannot be static.
            return true;
        }, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ConnectionProviderView>> ListProvidersAsync(
        CancellationToken cancellationToken = default) =>
        CallAsync(static (service, token) =>
            new ValueTask<IReadOnlyList<ConnectionProviderView>>(service.ListProvidersAsync(token)),
            cancellationToken);

    /// <inheritdoc />
    public Task<ConnectionDraftView> OpenDraftAsync(
        string providerId, string? connectionId, CancellationToken cancellationToken = default) =>
        CallAsync((service, token) =>
            new ValueTask<ConnectionDraftView>(service.OpenDraftAsync(providerId, connectionId, token)),
            cancellationToken);

    /// <inheritdoc />
    public Task<ConnectionDraftView> SetDraftFieldAsync(
        Guid draftId, ConnectionFieldValue value, CancellationToken cancellationToken = default) =>
        CallAsync((service, token) =>
            new ValueTask<ConnectionDraftView>(service.SetDraftFieldAsync(draftId, value, token)),
            cancellationToken);

    /// <inheritdoc />
    public Task<ConnectionDraftView> RunDraftActionAsync(
        Guid draftId, string actionId, CancellationToken cancellationToken = default) =>
        CallAsync((service, token) =>
            new ValueTask<ConnectionDraftView>(service.RunDraftActionAsync(draftId, actionId, token)),
            cancellationToken);

    /// <inheritdoc />
    public Task<ConnectionDraftView> ReadDraftAsync(
        Guid draftId, CancellationToken cancellationToken = default) =>
        CallAsync((service, token) =>
            new ValueTask<ConnectionDraftView>(service.ReadDraftAsync(draftId, token)), cancellationToken);

    /// <inheritdoc />
    public Task<string> SaveDraftAsync(Guid draftId, CancellationToken cancellationToken = default) =>
        CallAsync((service, token) =>
            new ValueTask<string>(service.SaveDraftAsync(draftId, token)), cancellationToken);

    /// <inheritdoc />
    public Task CloseDraftAsync(Guid draftId, CancellationToken cancellationToken = default) =>
        CallAsync(async (service, token) =>
        {
            // Same throwaway result as the other void calls; only completion or an exception
            // matters.
            await service.CloseDraftAsync(draftId, token).ConfigureAwait(false);
            // The lambda captures draftId, so each call allocates a closure. Cancellation reaches
            // the service through the token that the wait passes in.
            return true;
        }, cancellationToken);

    /// <inheritdoc />
    public Task RemoveConnectionAsync(string connectionId, CancellationToken cancellationToken = default) =>
        CallAsync(async (service, token) =>
        {
            // Same throwaway result as the other void calls; only completion or an exception
            // matters.
            await service.RemoveConnectionAsync(connectionId, token).ConfigureAwait(false);
            // Like the draft close, this captures its argument (connectionId). Any exception from
            // the service propagates to the caller through the shared wait instead of being
            // swallowed.
            return true;
        }, cancellationToken);

    /// <summary>
    /// Every call goes through the shared wait, so a call made before the inference service is
    /// published waits on the publication signal instead of failing at once.
    /// </summary>
    private Task<T> CallAsync<T>(
        Func<ICoreInference, CancellationToken, ValueTask<T>> call, CancellationToken cancellationToken) =>
        CoreServiceWait.InvokeAsync(inference, publication, time, call, cancellationToken);
}
