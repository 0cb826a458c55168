/*
 * Plans one model for a backend and source in steps. DiscoverAsync turns a selection into a
 * candidate wrapped in a TensorSourceResult, EvaluateAsync judges that candidate against a
 * backend, and ResolveCandidateAsync resolves it using an artifact reader. ResolveAsync goes from
 * a selection straight to a resolution.
 */
namespace Taldenix.Inference.Tensor.Common;

/// <summary>Backend/source-specific planner over one complete logical artifact representation.</summary>
public interface ITensorModelResolver
{
    ITensorModelSource Source { get; }
    IReadOnlyList<TensorArtifactRequirement> Requirements { get; }

    /// <summary>Prefix for exact additional role names, for example mmproj.</summary>
    string? AdditionalArtifactRolePrefix { get; }

    Task<TensorSourceResult<TensorModelCandidate>> DiscoverAsync(
        TensorModelSelection selection, CancellationToken cancellationToken = default);

    /// <summary>
    /// The reader supplies metadata; Source itself qualifies because ITensorModelSource extends
    /// ITensorArtifactReader.
    /// </summary>
    Task<TensorModelResolution> ResolveCandidateAsync(
        TensorModelCandidate candidate, TensorBackendKind backend,
        ITensorArtifactReader reader, CancellationToken cancellationToken = default);

    Task<TensorModelEvaluation> EvaluateAsync(
        TensorModelCandidate candidate, TensorBackendKind backend,
        CancellationToken cancellationToken = default);

    Task<TensorModelResolution> ResolveAsync(
        TensorModelSelection selection, CancellationToken cancellationToken = default);
}
