/*
 * Starts a command-line process through the injected factory, writes any request text to its
 * standard input, then streams each standard-output line as an event and finishes with one
 * completion event holding the exit code, all captured output, standard error and any input-write
 * error. RunAsync drains that stream and keeps only the completion result. If enumeration stops
 * before the exit wait returns, the process is killed, and once started it is disposed on every
 * path.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class AntigravityCliProcessRunner : IAntigravityCliRunner
{
    private IAntigravityCliSessionProcessFactory _processFactory;
    /// <summary>
    /// 16,777,216 characters; the check runs after each appended line, so captured text can pass
    /// this by at most one line before the throw.
    /// </summary>
    private const int MaximumCapturedCharacters = 16_777_216;

    public AntigravityCliProcessRunner(IAntigravityCliSessionProcessFactory processFactory)
    {
        _processFactory = processFactory;
    }

    public async System.Threading.Tasks.Task<AntigravityCliProcessResult> RunAsync(AntigravityCliInvocation invocation, System.Threading.CancellationToken cancellationToken = default)
    {
        AntigravityCliProcessResult? completed = null;
        await foreach (var processEvent in StreamAsync(invocation, cancellationToken))
        {
            if (processEvent is AntigravityCliProcessCompleted completion)
            {
                completed = completion.Result;
            }
        }

        // A stream that ends without a completion event is treated as an error rather than
        // returned as null.
        return completed ?? throw new InvalidOperationException("The Antigravity CLI process ended without a completion event.");
    }

    public async IAsyncEnumerable<AntigravityCliProcessEvent> StreamAsync(
        AntigravityCliInvocation invocation,
        [EnumeratorCancellation] System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);

        var process = _processFactory.Start(
            invocation.Executable,
            invocation.Arguments,
            invocation.WorkingDirectory,
            new Dictionary<string, string>());

        var reachedEnd = false;

        try
        {
            string? inputError = null;
            if (invocation.StandardInput is not null)
            {
                // An IOException while writing is recorded and not thrown, so output and the exit
                // code are still read; other exceptions propagate and reach the kill in finally.
                try
                {
                    await process.WriteAsync(invocation.StandardInput, cancellationToken);
                }
                catch (IOException)
                {
                    inputError = "The Antigravity CLI closed standard input before the request was completely sent.";
                }
            }

            // Input is closed even when no StandardInput was given or the write failed, before any
            // output is read.
            process.CloseInput();
            var stdout = new StringBuilder();
            while (await process.ReadLineAsync(cancellationToken) is { } line)
            {
                stdout.AppendLine(line);
                // AppendLine adds a line terminator, so terminators count toward the limit.
                if (stdout.Length > MaximumCapturedCharacters)
                {
                    throw new InvalidOperationException($"Antigravity CLI standard output exceeded the {MaximumCapturedCharacters}-character safety limit.");
                }

                yield return new AntigravityCliOutputLine(line);
            }

            // The exit wait runs only after standard output returns null at its end.
            var (exitCode, stderr) = await process.WaitForExitAsync(cancellationToken);
            // Set before the completion is yielded, so a consumer that stops right after it does
            // not kill the exited process.
            reachedEnd = true;
            yield return new AntigravityCliProcessCompleted(new AntigravityCliProcessResult(
                exitCode,
                stdout.ToString(),
                stderr,
                inputError));
        }
        finally
        {
            try
            {
                // False when the consumer broke early, cancellation fired, or an exception such as
                // the size limit was thrown.
                if (!reachedEnd)
                {
                    await process.KillAsync();
                }
            }
            finally
            {
                await process.DisposeAsync();
            }
        }
    }
}
