using System.IO.Pipelines;

namespace Taldenix.Agent.Host.EngineHost;

/// <summary>
/// Relays the host's standard input to the engine through an in-process pipe. When standard input
/// ends or fails, the shutdown token is cancelled and the pipe is completed; if the process is still
/// running once the deadline has passed after that, it is ended.
/// </summary>
internal sealed class EngineInput : IDisposable
{
    /// <summary>
    /// Zero thresholds disable back-pressure: everything written to standard input is buffered
    /// until the entry reads it.
    /// </summary>
    private readonly System.IO.Pipelines.Pipe pipe =
        new(new PipeOptions(pauseWriterThreshold: 0, resumeWriterThreshold: 0));
    private readonly CancellationTokenSource shutdown = new();

    private EngineInput(Stream standardInput, TimeSpan deadline)
    {
        Stream = pipe.Reader.AsStream();

        _ = Task.Run(() => PumpAsync(standardInput, deadline));
    }

    public Stream Stream
    {
        get;
    }

    public CancellationToken Shutdown => shutdown.Token;

    public static EngineInput Start(Stream standardInput, TimeSpan deadline)
        => new(standardInput, deadline);

    public void Dispose()
    {
        Stream.Dispose();
    }

    private async Task PumpAsync(Stream standardInput, TimeSpan deadline)
    {
        IOException? failure = null;

        try
        {
            // The pipe does not apply back-pressure, so the pump never waits on the entry and sees
            // the end of standard input as soon as it arrives.
            await standardInput.CopyToAsync(pipe.Writer).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            failure = exception;
        }

        // The token is cancelled before the writer completes, so an entry that reaches end of
        // stream already sees shutdown requested.
        await shutdown.CancelAsync().ConfigureAwait(false);
        // A read failure is passed on, so the entry's next read throws it rather than seeing a
        // clean end.
        await pipe.Writer.CompleteAsync(failure).ConfigureAwait(false);

        await Task.Delay(deadline).ConfigureAwait(false);
        await Console.Error.WriteLineAsync(
            $"The engine entry did not return within {deadline.TotalSeconds:0} seconds after end of input; ending the process.")
            .ConfigureAwait(false);
        // Ends the process without running Main's finally, so the protocol output is not disposed.
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }
}
