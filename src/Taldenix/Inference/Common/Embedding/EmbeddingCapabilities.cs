/*
 * Describes an embedding model's accepted modalities, native and selectable vector sizes, input
 * token limit and identifying fingerprint.
 */
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Inference.Common.Embedding;

public sealed record EmbeddingCapabilities
{
    public required IReadOnlySet<EmbeddingModality> Modalities { get; init; }

    public required int NativeDimensions { get; init; }

    public required IReadOnlyList<int> SupportedDimensions { get; init; }

    public required int MaximumInputTokens { get; init; }

    public required string ModelFingerprint { get; init; }
}
