/*
 * Runs one Claude CLI child process: it writes the optional standard input, yields each
 * standard-output line as an event, and ends with a completion event that carries the exit code,
 * the captured output, standard error and any stop reason. Standard error is read at the same time
 * on its own task. If that reader fails, it cancels the shared `reads` token, and Observe then
 * reports the reader's real exception instead of a cancellation. RunAsync consumes the stream and
 * keeps only the completion result. When the stream ends, a process that has exited is released at
 * once; a running one is handed to the exit tracker, which terminates, drains and disposes it.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Text;
namespace Taldenix.Inference.Connect.LLM.Providers;
internal sealed class ClaudeCliProcessRunner : IClaudeCliRunner
{
    /// <summary>
    /// The cap is 16 * 1024 * 1024 = 16,777,216 characters, checked separately for standard output
    /// and standard error.
    /// </summary>
    const int MaximumCapturedCharacters = 16 * 1024 * 1024;
    ClaudeCliExits exits;
    public ClaudeCliProcessRunner(ClaudeCliExits exits){ this.exits = exits; }
    public async Task<ClaudeCliProcessResult> RunAsync(
        ClaudeCliInvocation invocation,
        CancellationToken cancellationToken = default)
    {
        ClaudeCliProcessResult? completed = null;
        await using var events = StreamAsync(invocation, cancellationToken)
            .GetAsyncEnumerator(default);
        // Output-line events are discarded, so only the completion result matters here.
        while (await events.MoveNextAsync())
            if (events.Current is ClaudeCliProcessCompleted result)
                completed = result.Result;
        return completed
               ?? throw new InvalidOperationException("The Claude CLI process ended without a completion event.");
    }
    public async IAsyncEnumerable<ClaudeCliProcessEvent> StreamAsync(
        ClaudeCliInvocation invocation,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        var process = StartProcess(invocation);
        // This token is linked to the caller's token, and the standard-error reader also cancels
        // it when it fails, so pending writes, reads and the exit wait stop in either case.
        using var reads = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        // This is separate from `reads` and cancelled only during cleanup, so a caller
        // cancellation does not cut off standard-error capture.
        var errorStop = new CancellationTokenSource();
        var errorTask = ReadStandardErrorAsync(
            process.StandardError,
            reads,
            errorStop.Token);
        // This is set when the CLI closes its input early; it is reported in the result rather
        // than thrown.
        string? stopReason = null;
        // Exceptions from the body are kept here so that the finally block can combine them with a
        // cleanup failure.
        Exception? failure = null;
        var output = new StringBuilder();
        var reader = new CliLineReader(process.StandardOutput,
            MaximumCapturedCharacters,
            $"Claude CLI StandardOutput exceeded the {MaximumCapturedCharacters}-character safety limit.");
        try
        {
            // An IOException while writing means the pipe closed early; this is not fatal, and
            // output is still read to the end.
            if (invocation.StandardInput is not null)
            {
                try
                {
                    await Observe(
                            process.StandardInput.WriteAsync(invocation.StandardInput.AsMemory(), reads.Token), errorTask,
                            reads, cancellationToken);
                    // Closing the writer signals end of input, so the CLI can finish its work.
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    stopReason =
                        "The Claude CLI closed standard input before the request was completely sent.";
                    CloseStandardInput(process);
                }
                catch (Exception exception)
                {
                    failure = exception;
                    throw;
                }
            }
            while (true)
            {
                string? line;
                try
                {
                    line = await Observe(
                            reader.ReadLineAsync(reads.Token).AsTask(),
                            errorTask,
                            reads,
                            cancellationToken);
                    if (line is null)
                        break;
                    // The limit is checked before appending. For example, 16,777,200 captured
                    // characters plus a 20-character line plus a 1-character newline gives
                    // 16,777,221, which exceeds the cap and throws.
                    EnsureCaptureLimit(
                        output.Length
                        + line.Length
                        + Environment.NewLine.Length,
                        "StandardOutput");
                    output.AppendLine(line);
                }
                catch (Exception exception)
                {
                    failure = exception;
                    throw;
                }
                // The yield stays outside the try, because C# does not allow `yield return` inside
                // a try block that has a catch clause.
                yield return new ClaudeCliOutputLine(line);
            }
            string standardError;
            ClaudeCliProcessResult result;
            try
            {
                // The process exit is awaited first. The standard-error result is then awaited for
                // at most ExitBound, so a reader that never finishes cannot hold the completion
                // forever.
                await Observe(
                        process.WaitForExitAsync(reads.Token), errorTask, reads,
                        cancellationToken);
                standardError = await errorTask.WaitAsync(
                        CliProcessTermination.ExitBound, reads.Token);
                result = new ClaudeCliProcessResult(
                    process.ExitCode,
                    output.ToString(),
                    standardError,
                    stopReason);
            }
            catch (Exception exception)
            {
                failure = exception;
                throw;
            }
            yield return new ClaudeCliProcessCompleted(result);
        }
        finally
        {
            // The finally block runs on every exit path, including when the consumer disposes the
            // enumerator partway through the stream.
            reader.ReleaseBufferedText();
            // For an exited process, a cleanup exception replaces nothing when the body succeeded,
            // so it propagates alone; when the body already failed, both exceptions are thrown
            // together.
            if (process.HasExited)
            {
                try
                {
                    await ReleaseAsync(
                        process, errorTask, errorStop);
                }
                catch (Exception cleanup) when (failure is not null)
                {
                    ThrowFailures([failure, cleanup]);
                }
            }
            else
            {
                // A process that is still running, because of cancellation, early disposal or a
                // failure, is ended in the background; this finally block does not wait for it.
                exits.Track(EndAsync(process, errorTask, errorStop));
            }
        }
    }
    /// <summary>
    /// Closes input, terminates the process, drains standard output, waits for the exit, and then
    /// waits for standard error within ExitBound. Every step's failure is collected, and the
    /// collected failures are thrown together at the end.
    /// </summary>
    async Task EndAsync(
        Process process,
        Task<string> standardError,
        CancellationTokenSource errorStop)
    {
        var failures = new List<Exception>();
        var output = Task.CompletedTask;
        try
        {
            try
            {
                CloseStandardInput(process);
                try
                {
                    // A failed termination is recorded, and the steps continue, because the
                    // process may still exit.
                    CliProcessTermination.Terminate(process);
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }
                // Standard output is drained to discard whatever the process still writes; the
                // drain is stopped by `errorStop` in the finally block.
                output = DrainAsync(
                    process.StandardOutput.BaseStream, errorStop.Token);
                await exits.AwaitExitAsync(process).ConfigureAwait(false);
                using var bound = new CancellationTokenSource(
                    CliProcessTermination.ExitBound);
                // Only a timeout of this bound becomes CliProcessDrainException; any other
                // cancellation or fault is recorded as it is.
                try
                {
                    await standardError.WaitAsync(bound.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                 when (bound.IsCancellationRequested)
                {
                    throw new CliProcessDrainException(process.Id);
                }
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }
        finally
        {
            try { await errorStop.CancelAsync().ConfigureAwait(false); }
            catch (Exception exception) { failures.Add(exception); }
            // A cancellation caused by `errorStop` is the expected way the drain stops, so only
            // other drain errors are recorded.
            try { await output.ConfigureAwait(false); }
            catch (OperationCanceledException)
             when (errorStop.IsCancellationRequested) { }
            catch (Exception exception) { failures.Add(exception); }
            try
            {
                await ReleaseAsync(
                    process, standardError, errorStop).ConfigureAwait(false);
            }
            catch (Exception exception) { failures.Add(exception); }
        }
        ThrowFailures(failures);
    }
    /// <summary>
    /// Nested aggregates are flattened and repeated instances are removed by reference. With zero
    /// exceptions the method returns normally; with one, it rethrows that exception with its
    /// original stack; with two or more distinct ones, it throws an AggregateException.
    /// </summary>
    static void ThrowFailures(List<Exception> failures)
    {
        var all = new AggregateException(failures).Flatten().InnerExceptions
            .Distinct<Exception>(ReferenceEqualityComparer.Instance)
            .ToArray();
        if (all.Length == 1) ExceptionDispatchInfo.Throw(all[0]);
        if (all.Length > 1) throw new AggregateException(all);
    }
    /// <summary>
    /// Cancels the standard-error reader and waits up to ExitBound for it to finish, then disposes
    /// the process and the token source. Disposal runs even if the wait fails.
    /// </summary>
    static async Task ReleaseAsync(
        Process process,
        Task<string> standardError,
        CancellationTokenSource errorStop)
    {
        var failures = new List<Exception>();
        try
        {
            try { await errorStop.CancelAsync().ConfigureAwait(false); }
            catch (Exception exception) { failures.Add(exception); }
            try
            {
                await standardError.WaitAsync(
                        CliProcessTermination.ExitBound,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
             when (errorStop.IsCancellationRequested)
            {
            }
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
        finally
        {
            try { process.Dispose(); }
            catch (Exception exception) { failures.Add(exception); }
            errorStop.Dispose();
        }
        ThrowFailures(failures);
    }
    /// <summary>
    /// When the operation is cancelled but the caller did not cancel, the cancellation came from
    /// the standard-error reader. Awaiting that task then throws its real exception. The bare
    /// `throw` is reached only if standard error completed without a fault.
    /// </summary>
    static async Task<T> Observe<T>(
        Task<T> operation,
        Task standardError,
        CancellationTokenSource reads,
        CancellationToken caller)
    {
        try { return await operation; }
        catch (OperationCanceledException)
         when (!caller.IsCancellationRequested && reads.IsCancellationRequested)
        {
            await standardError; throw;
        }
    }
    static async Task Observe(
        ValueTask operation,
        Task standardError,
        CancellationTokenSource reads,
        CancellationToken caller)
    {
        await Observe(Completed(operation), standardError, reads, caller);
    }
    static async Task Observe(
        Task operation,
        Task standardError,
        CancellationTokenSource reads,
        CancellationToken caller)
    {
        await Observe(Completed(operation), standardError, reads, caller);
    }
    /// <summary>
    /// This adapter and the next one turn non-generic tasks into Task&lt;bool&gt;, so that one
    /// generic Observe handles all operations.
    /// </summary>
    static async Task<bool> Completed(ValueTask operation)
    {
        await operation; return true;
    }
    static async Task<bool> Completed(Task operation)
    {
        await operation; return true;
    }
    static async Task DrainAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        // The read bytes are discarded; the loop ends at end of stream (a read of 0) or on
        // cancellation.
        while (await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) != 0) { }
    }
    /// <summary>
    /// On IO, decoding or invalid-operation errors, including the capture-limit error, the reader
    /// cancels `reads` before rethrowing, so the output side stops too.
    /// </summary>
    static async Task<string> ReadStandardErrorAsync(
        StreamReader reader,
        CancellationTokenSource reads,
        CancellationToken cancellationToken)
    {
        var output = new StringBuilder();
        var buffer = new char[4096];
        try
        {
            int count;
            while ((count = await reader
                .ReadAsync(buffer.AsMemory(), cancellationToken)) != 0)
            {
                // For example, 16,775,000 captured characters plus a 4,096-character chunk gives
                // 16,779,096, which exceeds the cap and throws before the append.
                EnsureCaptureLimit(output.Length + count, "StandardError");
                output.Append(buffer, 0, count);
            }
            return output.ToString();
        }
        catch (Exception exception)
         when (exception is IOException
               or InvalidOperationException
               or DecoderFallbackException)
        {
            await reads.CancelAsync(); throw;
        }
    }
    internal static ProcessStartInfo CreateStartInfo(
        ClaudeCliInvocation invocation)
    {
        var start = CliProcessLauncher.CreateStartInfo(
            invocation.Executable,
            invocation.Arguments,
            invocation.WorkingDirectory);
        // The token limit is written with invariant culture, so 8192 becomes "8192" whatever the
        // current culture is.
        if (invocation.MaxOutputTokens is { } maximum)
            start.Environment["CLAUDE_CODE_MAX_OUTPUT_TOKENS"] =
                maximum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The account settings are applied after the token limit.
        ClaudeCliEnvironment.Apply(start, invocation.AccountToken);
        return start;
    }
    /// <summary>
    /// Both failure paths dispose the process. A Win32Exception from Start is reported as
    /// ClaudeCliUnavailableException, naming the executable.
    /// </summary>
    static Process StartProcess(ClaudeCliInvocation invocation)
    {
        var process = new Process { StartInfo = CreateStartInfo(invocation) };
        try
        {
            if (!process.Start()) { process.Dispose(); throw new InvalidOperationException("The Claude CLI process did not start."); }
            return process;
        }
        catch (Win32Exception exception)
        {
            process.Dispose();
            throw new ClaudeCliUnavailableException(
                invocation.Executable, exception);
        }
    }
    internal static void EnsureCaptureLimit(
        int characterCount,
        string streamName)
    {
        if (characterCount > MaximumCapturedCharacters)
            throw new InvalidOperationException(
                $"Claude CLI {streamName} exceeded the {MaximumCapturedCharacters}-character safety limit.");
    }
    /// <summary>
    /// The base stream is disposed before the writer is closed. IO and invalid-operation errors are
    /// ignored, because the pipe may already be broken or closed.
    /// </summary>
    static void CloseStandardInput(Process process)
    {
        try
        {
            process.StandardInput.BaseStream.Dispose();
            process.StandardInput.Close();
        }
        catch (IOException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
/// <summary>
/// Carries the executable path in its message and the underlying launch error as its inner
/// exception.
/// </summary>
internal sealed class ClaudeCliUnavailableException : Exception
{
    public ClaudeCliUnavailableException(
        string executable,
        Exception innerException)
        : base($"The Claude CLI executable '{executable}' could not be started.", innerException)
    {
    }
}
