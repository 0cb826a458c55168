/*
 * Internal contract that starts an agent session from a connection id, the connection and session
 * options.
 */
namespace Taldenix.Inference.Connect.LLM;

internal interface ILlmAgentClient
{
    LlmTransport Transport { get; }

    Task<ILlmAgentSession> StartSessionAsync(
        string connectionId,
        LlmConnection connection,
        LlmAgentSessionOptions options,
        CancellationToken cancellationToken = default);
}
