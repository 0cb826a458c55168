/*
 * Contract that runs an agent shell request and returns the shell call result.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAgentShellExecutor
{
    Task<LlmShellCallResult> ExecuteAsync(
        LlmAgentShellRequest request,
        CancellationToken cancellationToken = default);
}
