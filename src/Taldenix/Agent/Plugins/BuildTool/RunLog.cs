/*
 * Writes a build run's output log lines to a stream opened through the run's store, with one
 * semaphore serializing writes and closing. Any open, write or close I/O failure marks the log
 * failed and reports it through the run's LogFailed. After a failure, later writes are dropped
 * instead of thrown, and CloseAsync returns whether the log stayed intact.
 */
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed class RunLog : IDisposable
{
    private readonly BuildRun run;
    private readonly SemaphoreSlim gate = new(1, 1);
    private Stream? stream;
    private bool failed;

    private RunLog(BuildRun run, Stream? stream)
    {
        this.run = run;
        this.stream = stream;
        // A log whose stream could not be opened starts failed, so writes are skipped and
        // CloseAsync returns false.
        failed = stream is null;
    }

    public static RunLog Open(BuildRun run)
    {
        try
        {
            return new(run, run.Store.OpenOutput(run.Id));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            run.LogFailed();
            return new(run, null);
        }
    }

    public Task SystemAsync(int step, string text) => WriteAsync(new(DateTimeOffset.UtcNow, step, "system", text));
    public Task LineAsync(int step, string channel, string text) => WriteAsync(new(DateTimeOffset.UtcNow, step, channel, text));

    public async Task<bool> CloseAsync()
    {
        // Taking the gate waits for any in-flight write to finish before the stream is disposed.
        await gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
            stream = null;
            return !failed;
        }
        catch (IOException)
        {
            failed = true;
            run.LogFailed();
            return false;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Disposes without taking the gate and then disposes the gate itself, so any later write or
    /// close would fail at the gate.
    /// </summary>
    public void Dispose()
    {
        stream?.Dispose();
        stream = null;
        gate.Dispose();
    }

    private async Task WriteAsync(LogLine line)
    {
        await gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (failed || stream is null) return;
            // Each line is flushed immediately, and no cancellation token is passed, so a started
            // line is never abandoned partway through.
            await stream.WriteAsync(OutputLog.Encode(line), CancellationToken.None).ConfigureAwait(false);
            await stream.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            failed = true;
            run.LogFailed();
        }
        finally { gate.Release(); }
    }
}
