namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Version of the TensorSharp build a native candidate was made with.
/// </summary>
public sealed record TensorSharpBuildIdentity(string Version);

/// <summary>Absolute local TensorSharp runtime or model-native candidate.</summary>
public sealed record TensorNativeCandidate(
    string Id,
    string AbsoluteBridgePath,
    string Variant,
    TensorSharpBuildIdentity Build,
    string TargetRid);
