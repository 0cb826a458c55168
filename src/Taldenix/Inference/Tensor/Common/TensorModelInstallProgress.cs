/*
 * Reports install progress as a stage, an optional artifact role, per-artifact and overall byte
 * counts, and resume support, which defaults to supported.
 */
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Tensor.Common;

public readonly record struct TensorModelInstallProgress(
    TensorModelInstallStage Stage,
    string? ArtifactRole = null,
    long? BytesTransferred = null,
    long? TotalBytes = null,
    long? OverallBytesTransferred = null,
    long? OverallTotalBytes = null,
    InferenceSupport SupportsResume = InferenceSupport.Supported);
