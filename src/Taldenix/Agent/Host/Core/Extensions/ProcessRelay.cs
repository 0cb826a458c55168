using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using StreamJsonRpc;

namespace Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// Streams a child process handle's captured output to the extension as ordered notifications and
/// announces exit, so captured and interactive use share one event model. Output is only forwarded
/// when captured; an interactive handle has no output pipes. Exit tolerates a connection that closed
/// first, so a crashing extension never faults host shutdown with an unobserved failure.
/// </summary>
internal sealed class ProcessRelay : IAsyncDisposable
{
    /// <summary>
    /// Each notification carries at most 64 KiB.
    /// </summary>
    private const int ChunkBytes = 64 * 1024;

    private readonly JsonRpc connection;
    private readonly Guid handleId;
    private readonly Task relay;

    public ProcessRelay(IProcessSession session, Guid handleId, JsonRpc connection)
    {
        Session = session;
        this.handleId = handleId;
        this.connection = connection;
        relay = Task.Run(RelayAsync);
    }

    public IProcessSession Session { get; }

    public async ValueTask DisposeAsync()
    {
        // Disposing the session first closes its streams and ends the pumps, so the relay task can
        // finish.
        await Session.DisposeAsync().ConfigureAwait(false);
        await relay.ConfigureAwait(false);
    }

    private async Task RelayAsync()
    {
        try
        {
            // Synchronous redirects yield null streams, which complete their pump immediately, so both
            // capture modes flow through one path and ordering is per channel.
            await Task.WhenAll(
                    PumpAsync(Session.StandardOutput, ProcessOutputChannel.Stdout),
                    PumpAsync(Session.StandardError, ProcessOutputChannel.Stderr))
                .ConfigureAwait(false);
            // Exit is announced only after both pumps end, so the extension never receives output
            // after the exit notification.
            var exit = await Session.WaitForExitAsync().ConfigureAwait(false);
            await connection.NotifyWithParameterObjectAsync(
                "processSession/exited",
                new ProcessExited(handleId, exit)).ConfigureAwait(false);
        }
        catch (ConnectionLostException)
        {
            // The extension closed the connection while the relay was sending.
        }
        catch (ObjectDisposedException)
        {
            // The host shut down while the relay was sending.
        }
        catch (OperationCanceledException)
        {
            // The host shut down while the relay was waiting for the process to exit.
        }
        catch (IOException)
        {
            // The process's streams closed while being read after it was killed on shutdown.
        }
    }

    private async Task PumpAsync(Stream? stream, ProcessOutputChannel channel)
    {
        if (stream is null)
        {
            return;
        }
        var buffer = new byte[ChunkBytes];
        int count;
        while ((count = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            await connection.NotifyWithParameterObjectAsync(
                "processSession/output",
                new ProcessOutput(handleId, channel, buffer[..count])).ConfigureAwait(false);
        }
    }
}
