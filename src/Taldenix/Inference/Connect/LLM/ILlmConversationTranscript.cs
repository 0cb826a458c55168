/*
 * Reads a conversation transcript page by page from an optional cursor.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmConversationTranscript
{
    Task<LlmTranscriptPage> ReadAsync(
        string? cursor,
        int limit,
        CancellationToken cancellationToken = default);
}
