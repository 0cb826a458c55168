/*
 * Tokenizes text for a given connection id and model id.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmTextTokenizer
{
    Task<LlmTokenization> TokenizeAsync(
        string connectionId,
        string modelId,
        string text,
        CancellationToken cancellationToken = default);
}
