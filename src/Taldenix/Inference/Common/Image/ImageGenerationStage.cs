namespace Taldenix.Inference.Common.Image;

/// <summary>The stage an image generation has reached.</summary>
public enum ImageGenerationStage
{
    /// <summary>
    /// Stages follow one another in the order listed; Completed is the last.
    /// </summary>
    Queued,
    EncodingPrompt,
    Generating,
    Decoding,
    Completed,
}
