using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Exact native artifact identity sufficient to choose one complete closure.</summary>
public sealed record TensorRuntimeBackendIdentity(
    TensorBackendKind Backend,
    TensorSharpBuildIdentity Build,
    string TargetRid,
    string Variant,
    string? CandidateId)
{
    /// <summary>
    /// Every component is validated at construction, so an identity with an abstract backend or
    /// blank RID cannot be built through the constructor.
    /// </summary>
    [JsonRequired]
    public TensorBackendKind Backend { get; init; } = TensorRuntimeValidation.Backend(Backend);
    [JsonRequired]
    public TensorSharpBuildIdentity Build { get; init; } = TensorRuntimeValidation.Build(Build);
    [JsonRequired]
    public string TargetRid { get; init; } = TensorRuntimeValidation.Text(TargetRid, nameof(TargetRid));
    [JsonRequired]
    public string Variant { get; init; } = TensorRuntimeValidation.Text(Variant, nameof(Variant));
    /// <summary>
    /// JsonRequired means the property must appear in JSON, though its value may still be null.
    /// </summary>
    [JsonRequired]
    public string? CandidateId { get; init; } = TensorRuntimeValidation.CandidateId(CandidateId);
}

/// <summary>
/// Backend-owned serializable construction input. It deliberately contains no ready binding,
/// live native handle, or storage lease from an owned backend instance.
/// </summary>
public sealed record TensorSetupConfiguration(
    string? ImplementationId,
    TensorModelKey Model,
    TensorBackendKind Backend);
