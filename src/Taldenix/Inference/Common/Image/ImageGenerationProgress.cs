namespace Taldenix.Inference.Common.Image;

/// <summary>
/// Progress state reported while an image-generation prompt is active.
/// </summary>
public readonly record struct ImageGenerationProgress(
    ImageGenerationStage Stage,
    int? Value = null,
    int? Maximum = null);
