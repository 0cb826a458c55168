/*
 * Extends the agent client contract so an existing session can be reopened by thread id, with
 * optional resume options.
 */
namespace Taldenix.Inference.Connect.LLM;

internal interface ILlmAgentResumeClient : ILlmAgentClient
{
    Task<ILlmAgentSession> ResumeSessionAsync(
        string connectionId,
        LlmConnection connection,
        string threadId,
        LlmAgentResumeOptions? options = null,
        CancellationToken cancellationToken = default);
}
