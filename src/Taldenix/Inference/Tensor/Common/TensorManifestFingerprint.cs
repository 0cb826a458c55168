namespace Taldenix.Inference.Tensor.Common;

using System.Text.Json.Serialization;

/// <summary>Describes the stable model identity used to validate engine-private runtime configuration.</summary>
/// <remarks>
/// Runtime-generated values such as download timestamps are intentionally excluded. The model identity and
/// manifest content define whether an engine-owned tensor tree is still valid.
/// </remarks>
/// <param name="SourceId">The stable source identifier whose cache is being fingerprinted.</param>
/// <param name="Repository">The immutable model source repository used for the cached manifest.</param>
/// <param name="Variant">The resolved model variant whose pack shape is being configured.</param>
/// <param name="Architecture">The resolved architecture topology, such as moe or dense.</param>
/// <param name="Capability">The bounded model capability of the pack.</param>
/// <param name="Backends">The registered runtime backends planned from this source.</param>
/// <param name="Artifacts">The complete registered runtime artifact set backing the pack.</param>
internal sealed record TensorManifestFingerprint(
    string SourceId,
    string Repository,
    string Variant,
    [property: JsonPropertyName("architecture")]
    string Architecture,
    [property: JsonPropertyName("capability")]
    TensorCapability Capability,
    TensorBackendKind[] Backends,
    TensorFingerprintArtifact[] Artifacts
);
