/*
 * Declares image generation: a caller reads capabilities, then calls GenerateAsync with an
 * optional progress sink, and disposes the generator asynchronously when finished.
 */
namespace Taldenix.Inference.Common.Image;

/// <summary>Generates image output with one selected model.</summary>
public interface IImageInference : IAsyncDisposable
{
    InferenceImplementationDescriptor Descriptor { get; }

    Task<ImageCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default);

    Task<ImageGenerationResult> GenerateAsync(
        ImageGenerationRequest request,
        IProgress<ImageGenerationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
