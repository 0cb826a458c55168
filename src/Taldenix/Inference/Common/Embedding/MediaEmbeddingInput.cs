/*
 * Embedding input carrying binary media, serialized with "type" set to "media".
 */
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Embedding;

public sealed record MediaEmbeddingInput(BinaryMediaSource Media) : EmbeddingInput;
