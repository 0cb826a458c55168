
/*
 * Describes one model found at a source: identifier, selection, metadata, license, access flags,
 * artifacts and an optional artifact-to-role map.
 */
namespace Taldenix.Inference.Tensor.Common;

public sealed record TensorModelCandidate(
    string SourceId,
    TensorCandidateSelection Selection,
    TensorCandidateMetadata Metadata,
    string License,
    bool? IsPrivate,
    bool? IsGated,
    IReadOnlyList<TensorSourceArtifact> Artifacts)
{
    /// <summary>
    /// Defaults to an empty map, so lookups need no null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> ArtifactRoles { get; init; } = new Dictionary<string, string>();
}
