/*
 * Outcome of an embedding call: float vectors, their dimension count, model fingerprint, truncated
 * input positions, token usage and provenance.
 */
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Inference.Common.Embedding;

public sealed record EmbeddingResult
{
    public required IReadOnlyList<float[]> Vectors { get; init; }

    public required int Dimensions { get; init; }

    public required string ModelFingerprint { get; init; }

    /// <summary>
    /// Empty by default, so no inputs are listed as truncated.
    /// </summary>
    public IReadOnlyList<int> TruncatedInputs { get; init; } = [];

    public required EmbeddingUsage Usage { get; init; }

    public required InferenceProvenance Provenance { get; init; }
}
