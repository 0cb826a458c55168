/*
 * Runs a CLI invocation to completion; the default streaming method replays the finished standard
 * output as one event per line.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

internal interface IAntigravityCliRunner
{
    Task<AntigravityCliProcessResult> RunAsync(
        AntigravityCliInvocation invocation,
        CancellationToken cancellationToken = default);

    async IAsyncEnumerable<AntigravityCliProcessEvent> StreamAsync(
        AntigravityCliInvocation invocation,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Execute to completion, then emit output lines as events.
        var result = await RunAsync(invocation, cancellationToken);
        using var reader = new StringReader(result.StandardOutput);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            yield return new AntigravityCliOutputLine(line);
        }
        // Yielded last, after every stdout line, so a consumer receives the full result only once
        // all output has been emitted.
        yield return new AntigravityCliProcessCompleted(result);
    }
}
