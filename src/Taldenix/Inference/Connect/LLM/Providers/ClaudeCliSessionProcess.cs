/*
 * Runs a Claude CLI agent session over a started Process by wrapping it in a CliSessionProcess.
 * Lines are written to and read from the process one at a time. Waiting for exit goes through the
 * shared ClaudeCliExits. Disposal is handed to that same tracker instead of being awaited.
 */
using System.Diagnostics;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class ClaudeCliSessionProcess : IClaudeCliSessionProcess
{
    private readonly CliSessionProcess _process;
    private readonly ClaudeCliExits _exits;
    /// <summary>
    /// Stays 0 until the first DisposeAsync swaps it to 1 atomically, so teardown starts once even
    /// under concurrent calls.
    /// </summary>
    private int _disposed;

    public ClaudeCliSessionProcess(
        Process process,
        ClaudeCliExits exits)
    {
        _exits = exits;
        // The third argument works out to 16,777,216; exit waiting is delegated to
        // exits.AwaitExitAsync.
        _process = new CliSessionProcess(
            process,
            "Claude CLI",
            16 * 1024 * 1024,
            truncateError: false,
            exits.AwaitExitAsync);
    }

    public async ValueTask WriteLineAsync(
        string line,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _process
                .WriteAsync(line, newline: true, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            // A write failure is rethrown as InvalidOperationException, with the IOException kept
            // as the inner exception.
            throw new InvalidOperationException(
                "The Claude CLI closed its input stream while the agent session was active.",
                exception);
        }
    }

    public ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken = default) =>
        _process.ReadLineAsync(cancellationToken);

    public async Task<ClaudeCliProcessResult> WaitForExitAsync(
        CancellationToken cancellationToken = default)
    {
        var (exitCode, standardError) = await _process
            .WaitForExitAsync(cancellationToken)
            .ConfigureAwait(false);

        // Standard output is empty here because session output is consumed through ReadLineAsync
        // instead of being collected at exit.
        return new ClaudeCliProcessResult(exitCode, string.Empty, standardError);
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            // Tracked rather than awaited, so DisposeAsync returns at once; later calls see 1 and
            // do nothing.
            _exits.Track(_process.DisposeAsync().AsTask());
        }

        return ValueTask.CompletedTask;
    }
}
