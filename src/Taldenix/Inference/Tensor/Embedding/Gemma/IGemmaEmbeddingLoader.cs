/*
 * Asynchronously yields an IGemmaEmbeddingModel from a model-pack lease, a backend kind and a
 * cancellation token.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

internal interface IGemmaEmbeddingLoader
{
    Task<IGemmaEmbeddingModel> LoadAsync(TensorModelPackLease lease, TensorBackendKind backend, CancellationToken token);
}
