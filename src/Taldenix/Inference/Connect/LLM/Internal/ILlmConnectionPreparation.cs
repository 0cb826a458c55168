/*
 * Internal step that asynchronously turns a connection into a prepared connection.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

internal interface ILlmConnectionPreparation
{
    Task<LlmConnection> PrepareAsync(
        LlmConnection connection,
        CancellationToken cancellationToken);
}
