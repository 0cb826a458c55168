using System.Collections.Frozen;

using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Image;

public sealed record ImageCapabilities
{
    /// <summary>
    /// Initializes an empty capability query result.
    /// </summary>
    public ImageCapabilities()
    {
        // Initialized here so an object initializer can still replace these defaults; without
        // setting them, SupportedReferenceKinds would be null and MaximumImageCount zero.
        SupportedReferenceKinds = FrozenSet<InferenceMediaSourceKind>.Empty;
        // One image per request is assumed unless the model reports a higher limit.
        MaximumImageCount = 1;
        return;
    }

    /// <summary>
    /// Gets the image sizes supported by the designated model.
    /// </summary>
    public required IReadOnlyList<ImageSize> SupportedSizes
    {
        // Required, so every capability result states its sizes, even as an empty list.
        get; init;
    }

    /// <summary>
    /// Gets the reference media sources supported by the designated model.
    /// </summary>
    public IReadOnlySet<InferenceMediaSourceKind> SupportedReferenceKinds
    {
        get; init;
    }

    /// <summary>
    /// Gets the maximum supported reference-media count when the model has a limit.
    /// </summary>
    public int? MaximumReferences
    {
        // Null means the model reported no limit, unlike zero, which allows no references.
        get; init;
    }

    /// <summary>
    /// Gets whether negative prompts are supported.
    /// </summary>
    public InferenceSupport SupportsNegativePrompt
    {
        get; init;
    }

    /// <summary>
    /// Gets whether deterministic seed control is supported.
    /// </summary>
    public InferenceSupport SupportsSeed
    {
        get; init;
    }

    /// <summary>
    /// Gets whether step-count control is supported.
    /// </summary>
    public InferenceSupport SupportsSteps
    {
        get; init;
    }

    /// <summary>
    /// Gets whether guidance-scale control is supported.
    /// </summary>
    public InferenceSupport SupportsGuidanceScale
    {
        get; init;
    }

    /// <summary>
    /// Gets the maximum number of images the designated model can produce in one request.
    /// </summary>
    public int MaximumImageCount
    {
        get; init;
    }
}
