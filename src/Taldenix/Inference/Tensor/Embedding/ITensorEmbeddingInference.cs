using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Embedding;

/// <summary>A local embedding engine instance.</summary>
public interface ITensorEmbeddingInference : ITensorModelInstance, IEmbeddingInference
{
    InferenceImplementationDescriptor Descriptor { get; }

    Task<EmbeddingCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default);

    Task<EmbeddingResult> EmbedAsync(EmbeddingRequest request, CancellationToken cancellationToken = default);
}
