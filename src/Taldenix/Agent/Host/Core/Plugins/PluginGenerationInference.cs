using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A plugin generation's view of core inference: calls go out as that generation, run as its
/// operations, and their token use is counted under the plugin in InferenceUsage.
/// </summary>
internal sealed class PluginGenerationInference(
    ICoreInference inference,
    PluginGenerationLifetime generation,
    InferenceUsage usage,
    EmbeddingModelChanges embeddingChanges) : IPluginInference
{
    private InferenceCaller Caller => new(generation.PluginId, generation.GenerationId);

    public async Task<PluginTurnResult> RunTurnAsync(string connectionId, PluginTurnRequest request,
        CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var result = await inference.RunTurnAsync(Caller, connectionId, request, operation.Token).ConfigureAwait(false);
        usage.Record(new InferenceUsageKey(generation.PluginId, connectionId, result.ModelId), result.Usage);
        return result;
    }

    public async Task<EmbeddingModelInfo> GetEmbeddingModelAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await inference.GetEmbeddingModelAsync(operation.Token).ConfigureAwait(false);
    }

    public async Task<EmbeddingVectors> EmbedAsync(Taldenix.Agent.Sdk.Inference.EmbeddingRequest request,
        EmbeddingModelInfo expectedModel, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        var vectors = await inference.EmbedAsync(Caller, request, expectedModel, operation.Token).ConfigureAwait(false);
        usage.Record(new InferenceUsageKey(generation.PluginId, expectedModel.Route.ConnectionId, expectedModel.Route.ModelId), vectors.InputTokens);
        return vectors;
    }

    public ValueTask<IPluginRegistration> SubscribeEmbeddingModelChangedAsync(Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => PluginSubscription<bool>.SubscribeAsync(generation, "EmbeddingModelChanged", nameof(EmbeddingModelChanges),
            async (relay, token) => await embeddingChanges.SubscribeChangesAsync(change => relay(true, change), token).ConfigureAwait(false),
            (_, token) => callback(token), cancellationToken);
}
