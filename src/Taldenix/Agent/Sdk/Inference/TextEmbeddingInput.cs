/*
 * Embedding input made of text with an optional title.
 */
namespace Taldenix.Agent.Sdk.Inference;

public sealed record TextEmbeddingInput(
    string Text,
    string? Title = null
) : EmbeddingInput;
