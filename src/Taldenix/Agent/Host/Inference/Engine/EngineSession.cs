/*
 * Serves the JSON-RPC methods of one engine process, with the gate lock guarding all shared state.
 * Admit lets exactly one initialize or probe leave Idle, after checking the protocol and library
 * versions. Initialize loads a model through the library and publishes it only if the phase is
 * still Loading, and runs then use that model. Each run is tracked in operations, and if it takes
 * input its EngineInput is registered in inputs so engine/input and engine/inputEnd can route
 * chunks by operation id. StopAsync cancels the stopping token, marks the session Closed, waits
 * for every tracked operation and then unloads the model once, while the exit task carries the
 * exit code the host awaits.
 */
using System.Collections.Generic;
using System.Text.Json;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Sdk.Inference;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Taldenix.Agent.Host.Inference.Engine;

/// <summary>Serves one engine process's lifetime: one initialize or probe, the runs against the loaded model, and its shutdown.</summary>
internal sealed class EngineSession(IEngineLibrary library, JsonRpc connection, EngineFrames frames) : IDisposable
{
    /// <summary>
    /// Admit compares this and the library's own version with the request's values, and any
    /// difference closes the process with exit code 1.
    /// </summary>
    private const int ProtocolVersion = 3;
    /// <summary>
    /// These codes fall in the range JSON-RPC 2.0 reserves for server-defined errors and travel as
    /// ErrorCode on LocalRpcException.
    /// </summary>
    private const int LoadFailedCode = -32010;
    private const int VersionMismatchCode = -32011;
    private const int NotLoadedCode = -32012;
    private const int LibraryFailedCode = -32013;
    private const int RunFailedCode = -32014;

    /// <summary>
    /// Guards phase, model, operations, inputs and stop, which calls from different RPC requests
    /// read and change.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Linked into every load, probe and run token, so cancelling it in StopCoreAsync interrupts
    /// all of them.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Completed only through TrySetResult, so the first code wins: 0 after a shutdown request, 1
    /// after a failure or version mismatch.
    /// </summary>
    private readonly TaskCompletionSource<int> exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// One task per in-flight initialize, probe or run, so StopCoreAsync can wait for them before
    /// it unloads the model.
    /// </summary>
    private readonly HashSet<Task> operations = [];
    private readonly Dictionary<Guid, EngineInput> inputs = [];
    private Phase phase = Phase.Idle;
    private IEngineModel? model;
    /// <summary>
    /// Caches the one StopCoreAsync task so repeated or concurrent stops share it.
    /// </summary>
    private Task<EngineShutdownResult>? stop;

    internal Task<int> ExitRequested => exit.Task;

    [JsonRpcMethod("engine/ping")]
    public static void Ping() { }

    [JsonRpcMethod("engine/initialize")]
    public async Task<EngineInitialized> InitializeAsync(EngineInitialize request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Admit either moves the session from Idle to Loading or throws, and the task it registers
        // must be settled in the finally below.
        var settled = Admit(Phase.Loading, request.ProtocolVersion, request.LibraryVersion);
        try
        {
            await StatusAsync(EngineState.Loading).ConfigureAwait(false);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token);
            IEngineModel loaded;
            try
            {
                loaded = await library.LoadAsync(request, linked.Token).ConfigureAwait(false);
            }
            catch (EngineLoadException load)
            {
                // LoadFailedAsync closes the process with code 1, reports Failed, and returns the
                // error with the load report as its data.
                throw await LoadFailedAsync(load.Report, load.Message).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                // The process is closed before the status is sent, so the exit code is set even if
                // the notification is lost.
                Close(1);
                await StatusAsync(EngineState.Failed, diagnostic: "The load was cancelled.").ConfigureAwait(false);
                throw;
            }
            catch (Exception failure)
            {
                // An unexpected library exception becomes a load failure with an empty report, so
                // the client always receives a load report, with the library's reason (and its cause's).
                throw await LoadFailedAsync(new EngineLoadReport(request.ConnectionId, null, null, [], DateTimeOffset.UtcNow), $"The library failed while loading ({failure.GetType().FullName}): {failure.Message}{(failure.InnerException is { } cause ? " " + cause.Message : string.Empty)}").ConfigureAwait(false);
            }
            // StopCoreAsync may set Closed while the library is loading, and only a session still
            // in Loading adopts the model; otherwise it is released here.
            bool adopted;
            lock (gate)
            {
                adopted = phase == Phase.Loading;
                if (adopted) (model, phase) = (loaded, Phase.Loaded);
            }
            if (!adopted)
            {
                // The engine stopped while the library was loading; the model never becomes reachable and is released.
                await loaded.ShutdownAsync(CancellationToken.None).ConfigureAwait(false);
                throw new OperationCanceledException("The engine stopped while the model was loading.");
            }
            // Sent only after the model is published, so a client that sees Loaded can already
            // start a run.
            await StatusAsync(EngineState.Loaded, observation: loaded.Observation).ConfigureAwait(false);
            return new EngineInitialized(loaded.Load, loaded.Capabilities);
        }
        finally
        {
            Settle(settled);
        }
    }

    [JsonRpcMethod("engine/probe")]
    public async Task<EngineProbeResult> ProbeAsync(EngineProbe request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var settled = Admit(Phase.Probing, request.ProtocolVersion, request.LibraryVersion);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token);
            try
            {
                return await library.ProbeAsync(request, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception failure)
            {
                throw LibraryFailed(failure);
            }
            finally
            {
                // Runs in every outcome so a probed process never returns to Idle, and it leaves
                // Closed alone if a stop already set it.
                lock (gate)
                {
                    if (phase == Phase.Probing) phase = Phase.Probed;
                }
            }
        }
        finally
        {
            Settle(settled);
        }
    }

    [JsonRpcMethod("engine/run")]
    public async Task<EngineRunResult> RunAsync(EngineRun request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token);
        // Built before the gate check so it can be registered in inputs together with that check.
        var input = new EngineInput(frames, request.Input, linked.Token);
        IEngineModel current;
        long sequence;
        lock (gate)
        {
            // Runs need the Loaded phase, so during Loading, after a probe or once Closed they
            // fail with NotLoadedCode.
            if (phase != Phase.Loaded || model is null)
            {
                throw new LocalRpcException("No model is loaded.") { ErrorCode = NotLoadedCode };
            }
            // Only runs that take input register, and a second run with the same operation id is
            // refused while the first keeps its registration.
            if (request.Input && !inputs.TryAdd(request.OperationId, input))
            {
                throw new LocalRpcException($"Run {request.OperationId} is already running.") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
            }
            // The model is captured under the gate, and because settled is registered here,
            // StopCoreAsync waits for this run before shutting the model down.
            current = model;
            operations.Add(settled.Task);
        }
        try
        {
            // Sent only after registration, so input chunks the client sends in reply find their
            // target.
            if (request.Input) await connection.NotifyWithParameterObjectAsync("engine/inputReady", new EngineInputReady(request.OperationId)).ConfigureAwait(false);
            // Events are numbered per run from 0, and the callback increments the counter, so
            // three events carry 0, 1 and 2.
            sequence = 0;
            try
            {
                var result = await current.RunAsync(new EngineRunContext(request.OperationId, request.Request, frames, input), (item, _) => new ValueTask(connection.NotifyWithParameterObjectAsync("engine/event", new EngineRunEvent(request.OperationId, sequence++, item))), linked.Token).ConfigureAwait(false);
                return new EngineRunResult(request.OperationId, result);
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                throw;
            }
            catch (EngineModelFailedException failure)
            {
                // A model failure ends the process with exit code 1, because the model can serve
                // no further runs.
                throw await EndingAsync(failure).ConfigureAwait(false);
            }
            catch (EngineFrameException error)
            {
                // A frame failure is written to standard error before it is reported to the client
                // as a library failure.
                await Console.Error.WriteLineAsync($"Run {request.OperationId} failed on a binary frame: {error.Message}".AsMemory(), CancellationToken.None).ConfigureAwait(false);
                throw LibraryFailed(error);
            }
            catch (Exception error) when (error is not ConnectionLostException)
            {
                throw LibraryFailed(error);
            }
        }
        finally
        {
            // Cleanup removes the input registration, closes the input and releases the request's
            // frames before settling, so a waiting stop never unloads the model ahead of this
            // cleanup.
            lock (gate)
            {
                if (request.Input) inputs.Remove(request.OperationId);
            }
            input.Close();
            frames.Release(request.Request);
            Settle(settled);
        }
    }

    [JsonRpcMethod("engine/input")]
    public async Task InputAsync(EngineInputChunk chunk, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        // No run is accepting input under this id, so the chunk's frame is released here because
        // nothing else will consume it.
        if (InputOf(chunk.OperationId) is not { } target)
        {
            frames.Release(chunk.Chunk);
            throw NotRunning(chunk.OperationId);
        }
        try
        {
            await target.AddAsync(chunk, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException failure)
        {
            // An InvalidOperationException from the input is reported as an invalid request with
            // the input's own message.
            throw new LocalRpcException(failure.Message) { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
        }
    }

    [JsonRpcMethod("engine/inputEnd")]
    public void InputEnd(EngineInputEnd end)
    {
        ArgumentNullException.ThrowIfNull(end);
        var target = InputOf(end.OperationId) ?? throw NotRunning(end.OperationId);
        try
        {
            target.End();
        }
        catch (InvalidOperationException failure)
        {
            throw new LocalRpcException(failure.Message) { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
        }
    }

    [JsonRpcMethod("engine/shutdown")]
    public async Task<EngineShutdownResult> ShutdownAsync()
    {
        // The exit request follows the completed stop, and because TrySetResult is used an earlier
        // failure code stays in place.
        var result = await StopAsync().ConfigureAwait(false);
        exit.TrySetResult(0);
        return result;
    }

    internal Task<EngineShutdownResult> StopAsync()
    {
        // The ??= runs under the gate, so concurrent callers start StopCoreAsync only once.
        lock (gate) return stop ??= StopCoreAsync();
    }

    public void Dispose()
    {
        stopping.Dispose();
    }

    private async Task<EngineShutdownResult> StopCoreAsync()
    {
        // Cancelling first lets in-flight operations finish promptly, so the wait below ends.
        await stopping.CancelAsync().ConfigureAwait(false);
        Task[] outstanding;
        lock (gate)
        {
            // Closed rejects any new admission or run, so this snapshot holds every operation that
            // can still touch the model.
            phase = Phase.Closed;
            outstanding = [.. operations];
        }
        // The tracked tasks only ever complete with a result, so this wait does not throw.
        await Task.WhenAll(outstanding).ConfigureAwait(false);
        IEngineModel? loaded;
        lock (gate)
        {
            // The model is taken and cleared under the gate so that only this path shuts it down.
            loaded = model;
            model = null;
        }
        if (loaded is null)
        {
            await StatusAsync(EngineState.Stopping).ConfigureAwait(false);
            return new EngineShutdownResult(true, "No model was loaded.");
        }
        await StatusAsync(EngineState.Unloading, observation: loaded.Observation).ConfigureAwait(false);
        EngineShutdownResult result;
        try
        {
            // CancellationToken.None is passed because stopping is already cancelled and must not
            // cut the unload short.
            result = await loaded.ShutdownAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // A throwing unload is turned into an unreleased result, so the caller still gets a
            // result and a Failed status.
            result = new EngineShutdownResult(false, $"The library failed while unloading ({failure.GetType().FullName}).");
        }
        if (!result.Released)
        {
            await StatusAsync(EngineState.Failed, result.Diagnostic, loaded.Observation).ConfigureAwait(false);
            return result;
        }
        await StatusAsync(EngineState.Stopping, observation: loaded.Observation).ConfigureAwait(false);
        return result;
    }

    private TaskCompletionSource Admit(Phase next, int protocolVersion, string libraryVersion)
    {
        lock (gate)
        {
            // Any phase other than Idle, including Closed, means the process has already had its
            // one admission.
            if (phase != Phase.Idle) throw new LocalRpcException("This engine process has already served its one initialize or probe.") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
            // A mismatch closes the process with exit code 1 before throwing, so the host ends the
            // process.
            if (protocolVersion != ProtocolVersion || libraryVersion != library.LibraryVersion)
            {
                phase = Phase.Closed;
                exit.TrySetResult(1);
                throw new LocalRpcException($"The engine speaks protocol {ProtocolVersion} with library {library.LibraryVersion}; the request named protocol {protocolVersion} with library {libraryVersion}.") { ErrorCode = VersionMismatchCode };
            }
            phase = next;
            var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            operations.Add(settled.Task);
            return settled;
        }
    }

    private void Settle(TaskCompletionSource settled)
    {
        // The task is removed from operations before it completes, so a stop that wakes up finds
        // it already gone.
        lock (gate) operations.Remove(settled.Task);
        settled.TrySetResult();
    }

    private void Close(int code)
    {
        lock (gate) phase = Phase.Closed;
        exit.TrySetResult(code);
    }

    private async Task<LocalRpcException> EndingAsync(EngineModelFailedException error)
    {
        // Reports the library's underlying exception when one was wrapped, and otherwise the
        // wrapper itself.
        var cause = error.InnerException ?? error;
        var type = cause.GetType().FullName;
        var message = $"The engine is ending after a library failure ({type}): {cause.Message}";
        await Console.Error.WriteLineAsync(message.AsMemory(), CancellationToken.None).ConfigureAwait(false);
        Close(1);
        await StatusAsync(EngineState.Failed, diagnostic: message).ConfigureAwait(false);
        return new LocalRpcException(message) { ErrorCode = RunFailedCode, ErrorData = type };
    }

    /// <remarks>Reporting is best-effort: a severed connection here must not displace the outcome it is reporting.</remarks>
    private async Task<LocalRpcException> LoadFailedAsync(EngineLoadReport report, string message)
    {
        Close(1);
        await StatusAsync(EngineState.Failed, diagnostic: message).ConfigureAwait(false);
        return new LocalRpcException(message) { ErrorCode = LoadFailedCode, ErrorData = report };
    }

    /// <summary>
    /// Status notifications are best-effort: a lost or disposed connection is ignored so it cannot
    /// replace the outcome being reported.
    /// </summary>
    private async Task StatusAsync(EngineState state, string? diagnostic = null, JsonElement? observation = null)
    {
        try
        {
            await connection.NotifyWithParameterObjectAsync("engine/status", new EngineStatus(state, diagnostic, observation)).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is ConnectionLostException or ObjectDisposedException)
        {
        }
    }

    private EngineInput? InputOf(Guid operation)
    {
        // Returns null when no run that takes input is registered under this id.
        lock (gate) return inputs.GetValueOrDefault(operation);
    }

    private static LocalRpcException NotRunning(Guid operation) => new($"Run {operation} is not running with input.") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };

    private static LocalRpcException LibraryFailed(Exception error) => new($"The library operation failed ({error.GetType().FullName}): {error.Message}") { ErrorCode = LibraryFailedCode, ErrorData = error.GetType().FullName };

    /// <summary>
    /// Transitions are Idle to Loading to Loaded, Idle to Probing to Probed, and any phase to
    /// Closed.
    /// </summary>
    private enum Phase { Idle, Loading, Loaded, Probing, Probed, Closed }
}
