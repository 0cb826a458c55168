/*
 * Embedding client contract: reports supported transports, validates a request synchronously for a
 * connection, and embeds asynchronously.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmEmbeddingClient
{
    bool Supports(LlmTransport transport);

    void ValidateRequest(
        LlmConnection connection,
        LlmEmbeddingRequest request);

    Task<LlmEmbeddingResult> EmbedAsync(
        LlmConnection connection,
        LlmEmbeddingRequest request,
        CancellationToken cancellationToken = default);
}
