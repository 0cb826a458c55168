using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>Adapts Core's extracted model service for the hosting-owned catalog.</summary>
public sealed class InferenceModelCatalog(ICoreInference inference, IInferenceView view) : IModelCatalog,
    IChangeNotifier
{
    /// <summary>The public change publication delegated to the engine view.</summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
        view.Changes.SubscribeChangesAsync(callback, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ModelChoice>> ListAsync(CancellationToken cancellationToken = default) =>
        inference.ListModelsAsync(cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default) =>
        inference.ListConnectionsAsync(cancellationToken);
}
