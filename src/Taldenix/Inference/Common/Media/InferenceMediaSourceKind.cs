namespace Taldenix.Inference.Common.Media;

/// <summary>Where media content comes from.</summary>
public enum InferenceMediaSourceKind
{
    /// <summary>
    /// Binary carries the content inline, while the other kinds only point at where the content is.
    /// </summary>
    Binary,
    Url,
    ProviderFile,
    Resource,
}
