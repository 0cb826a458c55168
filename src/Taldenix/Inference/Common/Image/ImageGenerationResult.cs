namespace Taldenix.Inference.Common.Image;

/// <summary>
/// Sealed record holding one generation's images together with where they came from.
/// </summary>
public sealed record ImageGenerationResult
{
    /// <summary>
    /// Gets the generated images returned from model inference.
    /// </summary>
    public IReadOnlyList<GeneratedImage> Images
    {
        // Defaults to an empty list, so readers never see null when no images were returned.
        get; init;
    } = [];

    /// <summary>
    /// Gets the inference provenance preserved from the generation workflow.
    /// </summary>
    public required InferenceProvenance Provenance
    {
        get; init;
    }
}
