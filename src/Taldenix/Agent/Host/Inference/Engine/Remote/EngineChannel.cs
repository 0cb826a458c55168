using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using System.Text.Json;

namespace Taldenix.Agent.Host.Inference.Engine.Remote;

// The host end of the JSON-RPC connection to one engine process.
//
// Three ways the channel can end while the engine is still wanted, each
// surfacing to the owner through Crashed:
//
//  1. The process exited.
//  2. The process kept its pipes open but stopped answering pings.
//  3. The connection itself failed, e.g. the engine wrote output that is not
//     a protocol message, or closed its protocol output but kept running.
//
// In (3) the process is stopped so it does not linger.
internal sealed class EngineChannel : System.IAsyncDisposable
{
    private const int UnansweredLimit = 3;

    private readonly IEngineProcess process;
    private readonly RemoteEngineOptions options;
    private int stopRequested;

    // Our own non-concurrent context, not the host's ambient one, so that
    // DrainAsync can queue behind every notification already posted.
    private readonly NonConcurrentSynchronizationContext notifications = new(false);

    private readonly CancellationTokenSource stopping = new();

    // Completed with a reason when the engine stops without being asked to.
    private readonly TaskCompletionSource<string> crashed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private EngineChannel(IEngineProcess process, object? target, RemoteEngineOptions options)
    {
        this.process = process;
        this.options = options;
        Frames = new(options.FrameLimit);
        Connection = EngineConnection.Create(process.ProtocolInput, process.ProtocolOutput, Frames);
        Connection.SynchronizationContext = notifications;
        if (target is not null)
        {
            // Registered before the pump starts, so no notification can slip past.
            ExtensionConnection.AddTarget(Connection, target);
        }
        Connection.StartListening();
        _ = Task.Run(WatchAsync);
        _ = Task.Run(PingAsync);
    }

    public JsonRpc Connection { get; }

    public EngineFrames Frames { get; }

    public IEngineProcess Process => process;

    public Task<string> Crashed => crashed.Task;

    public static EngineChannel Open(IEngineProcess process, object? target, RemoteEngineOptions options) => new(process, target, options);

    // Reads the error data of a remote fault as the host's own type.
    public static T? ErrorData<T>(RemoteInvocationException error)
        => error.ErrorData is JsonElement body && body.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? JsonSerializer.Deserialize<T>(body, ExtensionConnection.SerializerOptions)
            : default;

    public async Task<T?> InvokeAsync<T>(string method, object? argument, CancellationToken cancellationToken)
    {
        try
        {
            return await Connection.InvokeWithParameterObjectAsync<T>(method, argument, cancellationToken).ConfigureAwait(false);
        }
        catch (ConnectionLostException error)
        {
            // Waiting for the exit first gives the watcher a chance to record a crash reason
            // before one is chosen here.
            var exit = await process.Exited.ConfigureAwait(false);
            if (Volatile.Read(ref stopRequested) == 0)
            {
                // Only a lost connection that no stop explains waits for the watcher's reason, and
                // at most ShutdownGrace; a stop requested by the host skips the wait.
                await ((Task)crashed.Task).WaitAsync(options.ShutdownGrace, CancellationToken.None).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }

            // The watcher's reason wins because it can name a protocol failure that the exit code
            // alone would not show.
            var reason = crashed.Task.IsCompleted
                ? await crashed.Task.ConfigureAwait(false)
                : exit.Diagnostic ?? $"The engine process exited with code {exit.ExitCode}.";
            throw new RemoteEngineCrashedException(reason, exit, error);
        }
    }

    // Completes once every notification queued before this call has been handled.
    public Task DrainAsync()
    {
        var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Posted to the same non-concurrent context as notifications, so it runs only after every
        // notification posted before it.
        notifications.Post(static state => ((TaskCompletionSource)state!).TrySetResult(), drained);
        return drained.Task;
    }

    public Task<EngineExit> StopAsync(TimeSpan grace)
    {
        // Set before cancelling, so the watcher and pinger that wake on the cancel already see the
        // stop as requested and report no crash.
        Interlocked.Exchange(ref stopRequested, 1);
        stopping.Cancel();
        return process.StopAsync(grace);
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first with zero grace ends the process before the connection is disposed, so
        // the disposal is not read as a crash.
        await StopAsync(TimeSpan.Zero).ConfigureAwait(false);
        Connection.Dispose();
        await process.DisposeAsync().ConfigureAwait(false);
        stopping.Dispose();
    }

    private async Task WatchAsync()
    {
        var ended = Connection.Completion;
        // Which side ended first decides the reason: a connection that ended with the process
        // still alive points to a protocol fault.
        var first = await Task.WhenAny(process.Exited, ended).ConfigureAwait(false);
        var endedFirst = ReferenceEquals(first, ended);
        if (!endedFirst && Volatile.Read(ref stopRequested) == 0)
        {
            // A killed engine still needs a moment for its output pipe to reach
            // EOF.
            await ended.WaitAsync(options.ShutdownGrace, CancellationToken.None).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        // A framing fault recorded by Frames is preferred over the connection's own exception, as
        // it carries the cause of the bad output.
        var failure = Frames.Failure ?? ended.Exception?.InnerException;
        if (endedFirst && failure is null)
        {
            // A clean end of the connection is often just the process exiting; this waits briefly
            // so a normal exit is not reported as a running engine.
            await ((Task)process.Exited).WaitAsync(options.ShutdownGrace, CancellationToken.None).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        // Reported here only when output was malformed or the process is still alive; a plain exit
        // falls through to the exit-code reason below.
        if (Volatile.Read(ref stopRequested) == 0 && (failure is EngineFrameException || !process.Exited.IsCompleted))
        {
            var reason = failure is EngineFrameException
                ? $"The engine sent output that is not a protocol message ({failure.GetType().Name}: {failure.Message})"
                : failure is not null
                    ? $"The engine sent output that is not a protocol message ({failure.GetType().Name})."
                    : "The engine closed its protocol output but kept running.";
            if (failure is not null)
            {
                options.Logger.Error("Engine process {ProcessId} failed its protocol connection: {Reason}", process.Id, reason);
            }
            // The process is stopped only if this call set the reason, so a reason already set by
            // the pinger is not followed by a second stop.
            if (crashed.TrySetResult(reason) && !process.Exited.IsCompleted)
            {
                // Without this, an engine with a broken connection would keep
                // running until it exited on its own.
                await process.StopAsync(options.ShutdownGrace).ConfigureAwait(false);
            }
        }

        var exit = await process.Exited.ConfigureAwait(false);
        if (Volatile.Read(ref stopRequested) == 0)
        {
            // TrySetResult keeps any earlier reason, such as unanswered pings, and adds the exit
            // diagnostic only when none was set.
            crashed.TrySetResult(exit.Diagnostic ?? $"The engine process exited with code {exit.ExitCode}.");
        }
    }

    // Stops the engine after UnansweredLimit consecutive pings go unanswered
    // within the ping interval.
    private async Task PingAsync()
    {
        var token = stopping.Token;
        var unanswered = 0;
        try
        {
            while (!token.IsCancellationRequested && !process.Exited.IsCompleted)
            {
                var reply = Connection.InvokeWithCancellationAsync(
                    "engine/ping",
                    arguments: null,
                    token);
                var due = Task.Delay(options.PingInterval, options.Time, token);
                // A reply that faulted within the interval counts as unanswered, just as a late
                // one does.
                if (await Task.WhenAny(reply, due).ConfigureAwait(false) == reply && reply.IsCompletedSuccessfully)
                {
                    unanswered = 0;
                }
                else if (++unanswered >= UnansweredLimit)
                {
                    // A ping that failed because of a requested stop or an exit already under way
                    // is not a crash.
                    if (Volatile.Read(ref stopRequested) != 0 || process.Exited.IsCompleted)
                    {
                        return;
                    }
                    crashed.TrySetResult($"{UnansweredLimit} consecutive pings went unanswered.");
                    await process.StopAsync(TimeSpan.Zero).ConfigureAwait(false);
                    return;
                }
                // Observes a late failure of the ping so it is not left unobserved.
                _ = reply.ContinueWith(
                    static failed => failed.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled,
                    TaskScheduler.Default);
                // Pings go out at most once per interval even when the reply comes back at once.
                await due.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
}
