using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

/// <summary>A loaded EmbeddingGemma model; implementations own GPU residency.</summary>
internal interface IGemmaEmbeddingModel : IDisposable
{
    /// <summary>
    /// Cancellation comes from the execution lease rather than a separate token, and all inputs
    /// share one request kind.
    /// </summary>
    Task<GemmaEmbeddingRun> EmbedAsync(EmbeddingRequest request, TensorModelLifetime.ExecutionLease execution);
}
