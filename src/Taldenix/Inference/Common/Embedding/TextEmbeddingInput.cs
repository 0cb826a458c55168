/*
 * Embedding input carrying text and an optional title that defaults to null.
 */
namespace Taldenix.Inference.Common.Embedding;

public sealed record TextEmbeddingInput(
    string Text,
    string? Title = null) : EmbeddingInput;
