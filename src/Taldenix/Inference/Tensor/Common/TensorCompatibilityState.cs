namespace Taldenix.Inference.Tensor.Common;

/// <summary>Recipe compatibility; device/resource fit is represented in diagnostics.</summary>
public enum TensorCompatibilityState
{
    Supported,
    Unsupported,
    /// <summary>
    /// Unverified means compatibility could not be confirmed either way.
    /// </summary>
    Unverified,
    Compatible,
    Incompatible,
    MetadataUnavailable,
    CandidateOnly,
    Rejected,
    Unavailable,
    IncompatibleVariant,
    IncompatibleBackend,
}
