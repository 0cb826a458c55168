namespace Taldenix.Inference.Tensor.Common;

/// <summary>Describes exactly which reusable model files belong to the engine-owned tensor tree.</summary>
/// <remarks>initializes the serialized artifact-set descriptor.</remarks>
/// <param name="ModelId">The validated tensor model identifier.</param>
/// <param name="Revision">The exact immutable upstream revision requested by the operator.</param>
/// <param name="Artifacts">The exact reusable artifacts and their independently verified lengths and hashes.</param>
internal sealed record PersistedModelManifest(
    string ModelId,
    string Revision,
    IReadOnlyList<PersistedArtifact> Artifacts
)
{
    /// <summary>Creates an explicit-export manifest from exactly the durable artifacts present in a setup plan.</summary>
    /// <param name="definition">The setup-owned artifact set that was actually persisted.</param>
    /// <returns>A manifest independent of source/runtime cache names and timing.</returns>
    public static PersistedModelManifest Create(TensorModelPackDefinition definition) => new(
        definition.Key.ModelId,
        definition.Key.Revision,
        definition.Artifacts.Select(artifact => new PersistedArtifact(
            artifact.Role,
            artifact.RelativePath,
            artifact.Length,
            artifact.Sha256.ToLowerInvariant())).ToArray()
    );
}
