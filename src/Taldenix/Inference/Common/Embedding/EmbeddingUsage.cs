/*
 * Counts the input tokens that one embedding call consumed.
 */
namespace Taldenix.Inference.Common.Embedding;

public sealed record EmbeddingUsage(int InputTokens);
