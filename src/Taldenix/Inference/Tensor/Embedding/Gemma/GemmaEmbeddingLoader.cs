/*
 * Loads an embedding model off the caller's thread by running GemmaOnnxModel.Load inside Task.Run.
 * GemmaEmbeddingRun bundles one run's vectors with its truncated-input list and its input token
 * count.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

/// <summary>The vectors and token counts produced by one embedding run.</summary>
internal sealed record GemmaEmbeddingRun(
    IReadOnlyList<float[]> Vectors,
    IReadOnlyList<int> TruncatedInputs,
    int InputTokens);

internal sealed class GemmaEmbeddingLoader : IGemmaEmbeddingLoader
{
    public Task<IGemmaEmbeddingModel> LoadAsync(
        TensorModelPackLease lease,
        TensorBackendKind backend,
        CancellationToken token) => Task.Run<IGemmaEmbeddingModel>(
            () => GemmaOnnxModel.Load(lease, backend, token),
            CancellationToken.None);
}
