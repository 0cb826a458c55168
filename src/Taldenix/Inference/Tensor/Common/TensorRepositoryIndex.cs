/*
 * Immutable records that carry repository queries, candidate selections, source model and revision
 * details, and downloadable artifact descriptions, with no behavior of their own.
 */
namespace Taldenix.Inference.Tensor.Common;

public sealed record TensorRepositoryQuery(string Repository, string? Continuation = null, int PageSize = 50);

public sealed record TensorVariantQuery(string Repository, string? Revision);

public sealed record TensorCandidateSelection(string Repository, string? Revision, string? Variant);

/// <summary>
/// The nullable flags keep unknown apart from false.
/// </summary>
public sealed record TensorSourceModel(string Repository, string Revision, string? License, bool? IsPrivate, bool? IsGated);

public sealed record TensorSourceRevision(string Revision, DateTimeOffset? CreatedAt);

public sealed record TensorCandidateMetadata(string? Architecture, long? ContextLength, bool? HasChatTemplate);

/// <summary>
/// Length, hash, provenance and download URI may each be absent.
/// </summary>
public sealed record TensorSourceArtifact(
    string Path,
    long? Length,
    string? Sha256,
    TensorArtifactProvenance? Provenance,
    Uri? DownloadUri);
