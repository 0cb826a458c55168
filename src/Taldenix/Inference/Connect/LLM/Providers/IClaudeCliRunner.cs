using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Runs a <c>claude</c> child process as separate argv elements and captures the
/// result. The single choke point for process execution, so tests substitute a
/// fake and never spawn real binaries.
/// </summary>
internal interface IClaudeCliRunner
{
    /// <summary>
    /// Starts the process, writes <see cref="ClaudeCliInvocation.StandardInput"/>
    /// to stdin, and returns stdout and stderr. A non-zero exit code is returned,
    /// not thrown — the caller owns interpreting it — while a timeout or caller
    /// cancellation throws. A <c>claude</c> that hangs on input can never block
    /// the caller beyond <see cref="ClaudeCliInvocation.Timeout"/>.
    /// </summary>
    public Task<ClaudeCliProcessResult> RunAsync(
        ClaudeCliInvocation invocation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the process, yielding each complete stdout line and finally a
    /// <see cref="ClaudeCliProcessCompleted"/> carrying the buffered result.
    ///
    /// By default the process is run to completion through <see cref="RunAsync"/>
    /// and its buffered stdout is replayed line by line. Enumerating again re-runs
    /// the process.
    /// </summary>
    public async IAsyncEnumerable<ClaudeCliProcessEvent> StreamAsync(
        ClaudeCliInvocation invocation,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The whole run finishes before the first line is yielded, so nothing is streamed live and
        // a timeout or cancellation throws before any event.
        var result = await RunAsync(invocation, cancellationToken);
        using var reader = new StringReader(result.StandardOutput);
        // ReadLine strips the line terminator and yields no extra empty line for a trailing
        // newline; empty stdout yields only the completion event.
        while (reader.ReadLine() is { } line)
        {
            yield return new ClaudeCliOutputLine(line);
        }

        // Always yielded after every line, so consumers can treat it as the end of the run.
        yield return new ClaudeCliProcessCompleted(result);
    }
}
