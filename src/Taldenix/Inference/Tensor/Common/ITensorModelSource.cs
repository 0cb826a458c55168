/*
 * Browses one provider level by level: a source query yields pages of models, a repository query
 * pages of revisions, a variant query pages of artifacts, and a candidate selection a single
 * candidate. Each result comes wrapped in a TensorSourceResult, and artifact metadata is read
 * through the inherited ReadMetadataAsync.
 */
namespace Taldenix.Inference.Tensor.Common;

/// <summary>One configured provider and its nested revisions, variants, and representations.</summary>
public interface ITensorModelSource : ITensorArtifactReader
{
    string Id { get; }

    Task<TensorSourceResult<TensorSourcePage<TensorSourceModel>>> SearchAsync(
        TensorSourceQuery query, CancellationToken cancellationToken = default);

    Task<TensorSourceResult<TensorSourcePage<TensorSourceRevision>>> ListRevisionsAsync(
        TensorRepositoryQuery query, CancellationToken cancellationToken = default);

    Task<TensorSourceResult<TensorSourcePage<TensorSourceArtifact>>> ListVariantsAsync(
        TensorVariantQuery query, CancellationToken cancellationToken = default);

    Task<TensorSourceResult<TensorModelCandidate>> GetCandidateAsync(
        TensorCandidateSelection selection, CancellationToken cancellationToken = default);
}
