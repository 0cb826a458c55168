using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.LLM;

/// <summary>A local text-generation engine instance.</summary>
public interface ITensorLlmInference : ITensorModelInstance
{
    InferenceImplementationDescriptor Descriptor { get; }

    Task<LlmCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LlmModelInfo>> ListModelsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LlmModelInfo>> RefreshModelsAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmStreamEvent> StreamAsync(LlmInferenceRequest request, CancellationToken cancellationToken = default);
}
