/*
 * Runs a child process as a line-based session. Callers write text to its standard input, read its
 * standard output one line at a time through a bounded line reader, and wait for the exit code
 * along with the captured standard error. Standard error is read in the background from
 * construction onward. If that capture fails, it cancels a token that is linked into every write,
 * read and wait, so those calls raise the capture's own error instead of a plain cancellation.
 * Each operation enters a shared lifetime. Disposal retires through that lifetime: it closes
 * input, waits for or signals the process within fixed bounds, drains the pipes, and gathers every
 * cleanup failure into one exception.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using Taldenix.Inference.Connect.LLM.Internal;

internal sealed class CliSessionProcess : IAsyncDisposable
{
    /// <summary>
    /// How long disposal waits for a still-running process after closing its input before it
    /// signals it. This is used only when no exit awaiter was supplied.
    /// </summary>
    private static readonly TimeSpan GracefulExit = TimeSpan.FromSeconds(2);
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 characters. This is the largest output line the reader
    /// accepts, and the value appears in its error message.
    /// </summary>
    internal const int MaximumLineCharacters = 16 * 1024 * 1024;
    private readonly Process _process;
    private readonly LlmOperationLifetime _lifetime = new();
    private readonly CliLineReader _standardOutput;
    private readonly string _name;
    private readonly int _maximumErrorCharacters;
    /// <summary>
    /// When false, standard error beyond the character limit fails the capture. When true, the
    /// extra characters are read and discarded.
    /// </summary>
    private readonly bool _truncateError;
    /// <summary>
    /// Cancelled during retirement to stop the background reads of standard error and standard
    /// output.
    /// </summary>
    private readonly CancellationTokenSource _errorRead = new();
    /// <summary>
    /// Cancelled only by the capture when it fails. Each operation links this token so that the
    /// failure interrupts it.
    /// </summary>
    private readonly CancellationTokenSource _errorFailure = new();
    private readonly Task<string> _standardError;
    /// <summary>
    /// When supplied, disposal calls this for a process that is still running, and drains standard
    /// output while it waits.
    /// </summary>
    private readonly Func<Process, Task>? _awaitExit;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly SemaphoreSlim _readLock = new(1, 1);
    /// <summary>
    /// Set once by CloseInputCore. CloseInput sets it under the write lock, while retirement sets
    /// it without the lock.
    /// </summary>
    private bool _inputClosed;

    internal CliSessionProcess(
        Process process,
        string name,
        int maximumErrorCharacters,
        bool truncateError,
        Func<Process, Task>? awaitExit = null)
    {
        _process = process;
        _name = name;
        _awaitExit = awaitExit;
        _standardOutput = new CliLineReader(
            process.StandardOutput,
            MaximumLineCharacters,
            $"{name} output exceeded the {MaximumLineCharacters}-character line limit.");
        _maximumErrorCharacters = maximumErrorCharacters;
        _truncateError = truncateError;
        // Capture starts right away, so standard error keeps draining while callers use only stdin
        // and stdout.
        _standardError = CaptureErrorAsync();
    }

    internal async ValueTask WriteAsync(string text, bool newline, CancellationToken cancellationToken)
    {
        using var operation = _lifetime.Enter(cancellationToken);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            operation.Token,
            _errorFailure.Token);

        try
        {
            await _writeLock.WaitAsync(cancellation.Token).ConfigureAwait(false);
            try
            {
                if (_inputClosed)
                {
                    throw new IOException("The CLI input pipe is closed.");
                }

                if (newline)
                {
                    await _process.StandardInput
                            .WriteLineAsync(text.AsMemory(), cancellation.Token)
                            .ConfigureAwait(false);
                }
                else
                {
                    await _process.StandardInput
                            .WriteAsync(text.AsMemory(), cancellation.Token)
                            .ConfigureAwait(false);
                }

                await _process.StandardInput.FlushAsync(cancellation.Token).ConfigureAwait(false);
                // Checks again after the flush, so a capture failure that arrived during the write
                // is reported rather than returned as success.
                cancellation.Token.ThrowIfCancellationRequested();
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch (OperationCanceledException) when (!operation.Token.IsCancellationRequested &&
            _errorFailure.IsCancellationRequested)
        {
            // Cancellation came from a capture failure, not from the caller. Awaiting the faulted
            // capture task rethrows its error in place of the cancellation.
            await _standardError.ConfigureAwait(false);
            throw;
        }
    }

    internal void CloseInput()
    {
        using var operation = _lifetime.Enter(CancellationToken.None);

        // Wait(0) tries the lock without blocking, so a write in progress makes the close fail at
        // once instead of waiting or cutting the write off.
        if (!_writeLock.Wait(0))
        {
            throw new InvalidOperationException("The CLI input cannot close during an active write.");
        }

        try
        {
            // Shares the idempotent close with retirement, so a later disposal does not close the
            // input a second time.
            CloseInputCore();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    internal async ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken)
    {
        using var operation = _lifetime.Enter(cancellationToken);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            operation.Token,
            _errorFailure.Token);

        try
        {
            await _readLock.WaitAsync(cancellation.Token).ConfigureAwait(false);
            try
            {
                var line = await _standardOutput.ReadLineAsync(cancellation.Token).ConfigureAwait(false);
                // As in WriteAsync, a line read while the capture was failing is not returned.
                cancellation.Token.ThrowIfCancellationRequested();
                return line;
            }
            finally
            {
                _readLock.Release();
            }
        }
        catch (OperationCanceledException) when (!operation.Token.IsCancellationRequested &&
            _errorFailure.IsCancellationRequested)
        {
            await _standardError.ConfigureAwait(false);
            throw;
        }
    }

    internal async Task<(int ExitCode, string StandardError)> WaitForExitAsync(
        CancellationToken cancellationToken)
    {
        using var operation = _lifetime.Enter(cancellationToken);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            operation.Token,
            _errorFailure.Token);

        try
        {
            // Exit comes first. The capture then gets ExitBound to reach the end of the
            // standard-error stream.
            await _process.WaitForExitAsync(cancellation.Token).ConfigureAwait(false);

            string errorText;
            try
            {
                errorText = await _standardError
                    .WaitAsync(CliProcessTermination.ExitBound, cancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // The process exited, but standard error did not reach end of stream in time. The
                // timeout is reported as the drain exception with the process id.
                throw new CliProcessDrainException(_process.Id);
            }

            cancellation.Token.ThrowIfCancellationRequested();
            // ExitCode can be read here because the process has exited.
            return (_process.ExitCode, errorText);
        }
        catch (OperationCanceledException) when (!operation.Token.IsCancellationRequested &&
            _errorFailure.IsCancellationRequested)
        {
            await _standardError.ConfigureAwait(false);
            throw;
        }
    }

    internal async Task KillAsync()
    {
        // Entering the lifetime with no token keeps the kill inside the session lifetime, like the
        // other operations.
        using var operation = _lifetime.Enter(CancellationToken.None);
        await CliProcessTermination.KillAsync(_process).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(_lifetime.RetireAsync(RetireProcessAsync));
    }

    private async Task<string> CaptureErrorAsync()
    {
        var text = new StringBuilder();
        var buffer = new char[4096];

        try
        {
            int read;
            while ((read = await _process.StandardError.ReadAsync(buffer.AsMemory(), _errorRead.Token).ConfigureAwait(false)) != 0)
            {
                // Example: limit 10,000, 9,000 already kept, 4,096 read. available is 1,000, so
                // truncation keeps 1,000. Later reads give available 0 and are discarded, while
                // the pipe keeps being read. Without truncation this case throws.
                var available = _maximumErrorCharacters - text.Length;
                if (!_truncateError && read > available)
                {
                    throw new InvalidOperationException(
                        $"{_name} StandardError exceeded the {_maximumErrorCharacters}-character capture limit.");
                }

                if (available > 0)
                {
                    text.Append(buffer, 0, Math.Min(available, read));
                }
            }

            return text.ToString();
        }
        catch (Exception exception)
            when (exception is IOException or InvalidOperationException or DecoderFallbackException)
        {
            // Only these error types trip the shared token. A cancellation caused by _errorRead
            // during retirement passes through without signalling waiting operations.
            await _errorFailure.CancelAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task RetireProcessAsync()
    {
        // Each cleanup step records its failure instead of stopping, so the later steps still run.
        var failures = new List<Exception>();
        Task output = Task.CompletedTask;
        try
        {
            try
            {
                try
                {
                    // Closing input first lets a process that reads stdin see end of input before
                    // any waiting.
                    CloseInputCore();
                }
                catch (Exception exception)
                {
                    failures.Add(exception);
                }

                if (!_process.HasExited && _awaitExit is not null)
                {
                    output = DrainOutputAsync();
                    await _awaitExit(_process).ConfigureAwait(false);
                }
                else if (!_process.HasExited)
                {
                    using var grace = new CancellationTokenSource(GracefulExit);
                    try
                    {
                        // When the capture has already failed, the process is signalled at once
                        // instead of waiting out the grace period.
                        if (_standardError.IsFaulted)
                        {
                            try
                            {
                                CliProcessTermination.Signal(_process);
                            }
                            catch (Exception exception)
                            {
                                failures.Add(exception);
                            }
                        }
                        else
                        {
                            await _process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException) when (grace.IsCancellationRequested)
                    {
                        try
                        {
                            // The grace period ran out with the process still running, so it is
                            // signalled.
                            CliProcessTermination.Signal(_process);
                        }
                        catch (Exception exception)
                        {
                            failures.Add(exception);
                        }
                    }
                }

                // One ExitBound token covers both the exit wait and the standard-error wait, so
                // together they last no longer than that bound.
                using var bound = new CancellationTokenSource(CliProcessTermination.ExitBound);
                try
                {
                    await _process.WaitForExitAsync(bound.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (bound.IsCancellationRequested)
                {
                    throw new CliProcessTerminationException(_process.Id);
                }

                try
                {
                    await _standardError.WaitAsync(bound.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (bound.IsCancellationRequested)
                {
                    throw new CliProcessDrainException(_process.Id);
                }
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }
        finally
        {
            try
            {
                // Stops the capture and any output drain that are still reading.
                await _errorRead.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }

            try
            {
                // This wait is bounded. A capture that ends because _errorRead was cancelled is
                // expected and ignored.
                await _standardError.WaitAsync(CliProcessTermination.ExitBound)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_errorRead.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // The same exception may already have been recorded by the bounded standard-error
                // wait above.
                if (!failures.Contains(exception))
                {
                    failures.Add(exception);
                }

                // Reads the task's exception if it faults later, so a capture still running after
                // the timeout does not leave an unobserved fault.
                _standardError.ContinueWith(
                        task => task.Exception!,
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions
                            .ExecuteSynchronously,
                        TaskScheduler.Default);
            }

            try
            {
                await output.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_errorRead.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }

            // Disposed only after the reads and drains above have been awaited or given up on.
            _writeLock.Dispose();
            _readLock.Dispose();
            _standardOutput.ReleaseBufferedText();
            try
            {
                _process.Dispose();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }

            _errorRead.Dispose();
            _errorFailure.Dispose();
        }

        // A single failure is rethrown with its original stack trace. Several failures are wrapped
        // together.
        if (failures.Count == 1)
        {
            ExceptionDispatchInfo.Throw(failures[0]);
        }
        else if (failures.Count > 1)
        {
            throw new AggregateException("The CLI session did not retire cleanly.", failures);
        }
    }

    private async Task DrainOutputAsync()
    {
        var buffer = new byte[4096];
        var output = _process.StandardOutput.BaseStream;
        // Discards raw bytes until end of stream or until _errorRead is cancelled.
        while (await output.ReadAsync(buffer.AsMemory(), _errorRead.Token).ConfigureAwait(false) != 0)
        {
        }
    }

    private void CloseInputCore()
    {
        // Repeated calls do nothing, including retirement after an explicit CloseInput.
        if (_inputClosed)
        {
            return;
        }

        _inputClosed = true;
        try
        {
            _process.StandardInput.BaseStream.Dispose();
        }
        finally
        {
            try
            {
                // Runs even if disposing the base stream threw. IOException and
                // InvalidOperationException from Close are ignored, while an error from the
                // dispose still propagates.
                _process.StandardInput.Close();
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}

/// <summary>
/// Derives from IOException, so handlers for IOException also catch it. The message gives the
/// process id and ExitBound rounded to whole seconds.
/// </summary>
internal sealed class CliProcessDrainException : IOException
{
    public CliProcessDrainException(int processId)
        : base($"The CLI process {processId} exited, but its standard-error pipe did not drain within " +
            $"{CliProcessTermination.ExitBound.TotalSeconds:0} seconds.")
    {
    }
}
