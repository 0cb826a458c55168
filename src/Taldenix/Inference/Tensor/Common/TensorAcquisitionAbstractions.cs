/*
 * Defines the data passed around when tensor model packs are acquired and checked. An exception
 * carries the failing pack's key. Evaluation records hold a compatibility state with its issues
 * and evidence. A selection names a model location with optional backend, license, expected length
 * and SHA-256, and companion artifacts. A resolution pairs an evaluation with an optional pack
 * definition.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Tensor.Common;

public sealed class TensorModelPackException(TensorModelKey key, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public TensorModelKey Key { get; } = key;
}

public sealed record TensorCompatibilityEvidence(string ArtifactPath, string Check, string Detail);

public sealed record TensorModelEvaluation(
    TensorCompatibilityState State,
    IReadOnlyList<TensorSourceIssue> Issues,
    IReadOnlyList<TensorCompatibilityEvidence> Evidence,
    TensorSourceState SourceState = TensorSourceState.Available);

/// <summary>
/// All fields except Location are optional, and Backend defaults to Auto.
/// </summary>
public sealed record TensorModelSelection(
    TensorModelLocation Location,
    TensorBackendKind Backend = TensorBackendKind.Auto,
    string? License = null,
    long? ExpectedLength = null,
    string? ExpectedSha256 = null,
    IReadOnlyList<TensorArtifactLocation>? Companions = null);

public sealed record TensorModelResolution(
    TensorModelEvaluation Evaluation,
    TensorModelPackDefinition? Definition = null);
