using StreamJsonRpc;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Protocol;

namespace Taldenix.Agent.Host.Inference.Engine;

/// <summary>
/// Runs an engine: reads the protocol off its input and answers it until the host asks it to stop, or goes away.
/// </summary>
public static class EngineServer
{
    /// <summary>It left because the host asked it to stop.</summary>
    public const int ExitedCode = 0;

    /// <summary>It left because of a transport or protocol failure.</summary>
    public const int FailedCode = 1;

    /// <summary>How long, once the host has asked it to stop, an engine has to acknowledge before its process is killed.</summary>
    public static TimeSpan ExitGrace { get; } = TimeSpan.FromSeconds(5);

    /// <summary>Runs the engine until it's told to stop, and reports how it left.</summary>
    public static async Task<int> RunAsync(IEngineLibrary library, Stream protocolInput, Stream protocolOutput, CancellationToken shutdown)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(protocolInput);
        ArgumentNullException.ThrowIfNull(protocolOutput);

        // 64 MiB, the size given to the frames.
        var frames = new EngineFrames(64 * 1024 * 1024);
        var connection = EngineConnection.Create(protocolOutput, protocolInput, frames);
        try
        {
            using var session = new EngineSession(library, connection, frames);
            ExtensionConnection.AddTarget(connection, session);
            connection.StartListening();

            var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = shutdown.Register(() => stopped.TrySetResult());

            // Whichever comes first decides the outcome: the host closes the connection, asks the
            // session to exit, or shutdown is signalled.
            var finished = await Task.WhenAny(connection.Completion, session.ExitRequested, stopped.Task).ConfigureAwait(false);
            if (ReferenceEquals(finished, session.ExitRequested))
            {
                // After an exit request the host gets up to ExitGrace to close its side, and a
                // timeout or fault here is ignored.
                await connection.Completion.WaitAsync(ExitGrace, CancellationToken.None).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                await session.StopAsync().ConfigureAwait(false);
                // The exit request's own result becomes the exit code.
                return await session.ExitRequested.ConfigureAwait(false);
            }

            if (connection.Completion.IsCompleted)
            {
                // A failure recorded by the frames takes precedence over the connection's fault,
                // and either one is reported on stderr.
                var failure = frames.Failure ?? connection.Completion.Exception?.InnerException;
                if (failure is not null)
                {
                    await Console.Error.WriteLineAsync($"The engine protocol input failed ({failure.GetType().Name}): {failure.Message}".AsMemory(), CancellationToken.None).ConfigureAwait(false);
                    await session.StopAsync().ConfigureAwait(false);
                    return 1;
                }
            }

            await session.StopAsync().ConfigureAwait(false);
            // A connection that faulted with no failure recorded still counts as failed, while a
            // clean close or shutdown counts as exited.
            return connection.Completion.IsFaulted ? FailedCode : ExitedCode;
        }
        finally
        {
            connection?.Dispose();
        }
    }
}
