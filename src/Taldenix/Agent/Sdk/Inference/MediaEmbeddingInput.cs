/*
 * Wraps a binary media source as one embedding input.
 */
namespace Taldenix.Agent.Sdk.Inference;

public sealed record MediaEmbeddingInput(
    BinaryMediaSource Media) : EmbeddingInput;
