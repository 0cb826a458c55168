/*
 * Contracts for agent terminals: a factory creates one from a request, and each terminal reports
 * output, waits for exit, can be killed and is async-disposable.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAgentTerminal : IAsyncDisposable
{
    Task<LlmAgentTerminalOutput> GetOutputAsync(
        CancellationToken cancellationToken = default);

    Task<LlmAgentTerminalExit> WaitForExitAsync(
        CancellationToken cancellationToken = default);

    Task KillAsync(
        CancellationToken cancellationToken = default);
}

public interface ILlmAgentTerminalFactory
{
    Task<ILlmAgentTerminal> CreateAsync(
        LlmAgentTerminalCreateRequest request,
        CancellationToken cancellationToken = default);
}
