/*
 * Models a running Claude CLI session as a line-based text channel that can be written, read,
 * awaited for its exit result and disposed asynchronously.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

internal interface IClaudeCliSessionProcess : IAsyncDisposable
{
    ValueTask WriteLineAsync(string line, CancellationToken cancellationToken = default);
    ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken = default);
    Task<ClaudeCliProcessResult> WaitForExitAsync(CancellationToken cancellationToken = default);
}
