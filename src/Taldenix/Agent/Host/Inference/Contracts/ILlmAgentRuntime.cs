using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Inference.Contracts;

/// <summary>
/// A runtime-neutral agent session host over an inference connection.
/// </summary>
public interface ILlmAgentRuntime
{
    /// <summary>Starts an agent session on the connection's provider.</summary>
    Task<ILlmAgentSession> StartAgentSessionAsync(
        string connectionId,
        LlmAgentSessionOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resumes a persisted agent session on the connection's provider by its thread id.
    /// </summary>
    Task<ILlmAgentSession> ResumeAgentSessionAsync(
        string connectionId,
        string threadId,
        LlmAgentResumeOptions options,
        CancellationToken cancellationToken = default);
}
