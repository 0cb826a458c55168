/*
 * Describes one embedding call: model, inputs, input kind, optional instruction and vector size,
 * and a truncation flag.
 */
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Inference.Common.Embedding;

public sealed record EmbeddingRequest
{
    public required string ModelId { get; init; }

    public required IReadOnlyList<EmbeddingInput> Inputs { get; init; }

    public EmbeddingInputKind Kind { get; init; }

    public string? Instruction { get; init; }

    public int? Dimensions { get; init; }

    public bool Truncate { get; init; }
}
