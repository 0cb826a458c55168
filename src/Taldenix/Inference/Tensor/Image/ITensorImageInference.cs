using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Image;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Image;

/// <summary>A local image-generation engine instance.</summary>
public interface ITensorImageInference : ITensorModelInstance
{
    InferenceImplementationDescriptor Descriptor { get; }

    Task<ImageCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default);

    Task<ImageGenerationResult> GenerateAsync(ImageGenerationRequest request,
        IProgress<ImageGenerationProgress>? progress = null, CancellationToken cancellationToken = default);
}
