/*
 * Persists a learned context limit, in tokens, for a connection and model.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmLearnedLimitStore
{
    Task SaveContextLimitAsync(
        string connectionId,
        string modelId,
        long tokens,
        CancellationToken cancellationToken = default);
}
