using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using StreamJsonRpc;

namespace Taldenix.Agent.Host.Inference.Engine.Remote;

/// <summary>
/// A proxy to one engine process. It starts the engine with acquired driver
/// candidates, runs operations over JSON-RPC with their ordered event stream
/// and optional input stream, and unloads the engine within a grace period.
/// </summary>
public sealed class RemoteTensorEngine : IAsyncDisposable
{
    private readonly EngineChannel channel;
    private readonly RemoteEngineOptions options;
    private readonly ConcurrentDictionary<Guid, RunEvents> runs = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> inputReady = new();
    private EngineStatus status;

    private RemoteTensorEngine(IEngineProcess process, RemoteEngineOptions options)
    {
        this.options = options;
        channel = EngineChannel.Open(process, new Notifications(this), options);
    }

    /// <summary>The load result, including any preference that was refused.</summary>
    public EngineInitialized Initialized { get; private set; } = null!;

    /// <summary>The stable host identity of the child engine process.</summary>
    public Guid ProcessId => channel.Process.Id;

    /// <summary>The weight status most recently reported by the child.</summary>
    public EngineStatus Status => Volatile.Read(ref status);

    /// <summary><see cref="EngineChannel.Crashed"/>, unchanged.</summary>
    public Task<string> Crashed => channel.Crashed;

    /// <summary>
    /// How the child engine process ended.
    /// </summary>
    public Task<EngineExit> Exited => channel.Process.Exited;

    /// <summary>The inline and out-of-line response bodies; see <see cref="EngineFrames"/>.</summary>
    public EngineFrames Frames => channel.Frames;

    /// <summary>
    /// Acquires driver candidates and starts an engine with them, trying again
    /// with fewer candidates after a load that refused only some of them. A
    /// failure to record an accepted load disposes the engine and is thrown;
    /// it does not select and acquire a second driver.
    /// </summary>
    public static async Task<RemoteTensorEngine> StartAsync(
        IEngineLauncher launcher,
        DriverStore drivers,
        string driverId,
        EngineLaunchRequest request,
        EngineInitialize initialize,
        RemoteEngineOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(drivers);
        ArgumentException.ThrowIfNullOrWhiteSpace(driverId);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(initialize);
        ArgumentNullException.ThrowIfNull(options);

        // The proxy acquires the driver candidates and their leases itself,
        // so the request must carry neither.
        if (request.Purpose is not EngineProcessPurpose.Engine)
            throw new ArgumentException("An engine proxy starts an engine process.", nameof(request));
        // Any preset lease or candidate would be offered alongside, or overwritten by, the ones
        // acquired below.
        if (request.Leases.Count is not 0 || initialize.Candidates.Count is not 0)
            throw new ArgumentException("The proxy acquires the driver candidates and their leases itself.", nameof(request));

        List<DriverRefusal> earlierRefusals = new();
        HashSet<DriverInstallKey>? excluded = null;

        while (true)
        {
            var acquired = await EngineDrivers.AcquireAsync(
                drivers,
                request.Owner,
                driverId,
                excluded,
                cancellationToken).ConfigureAwait(false);

            try
            {
                var candidate = await StartOnceAsync(
                    launcher,
                    acquired,
                    request,
                    initialize with { Candidates = acquired.Offered },
                    options,
                    cancellationToken).ConfigureAwait(false);

                var load = candidate.Initialized.Load;
                // Refusals from earlier attempts go first in the accepted report.
                if (earlierRefusals.Count is not 0)
                {
                    // The accepted report is rewritten before it is recorded, so the store and
                    // Initialized both carry earlier refusals ahead of this load's own.
                    load = load with
                    {
                        Refusals = earlierRefusals.Concat(load.Refusals).ToArray(),
                    };
                    candidate.Initialized = candidate.Initialized with { Load = load };
                }
                try
                {
                    await drivers.RecordLoadAsync(load).ConfigureAwait(false);
                }
                catch
                {
                    // The engine is already running and nothing else holds it, so a failed record
                    // must dispose it before rethrowing or the process would be left behind.
                    await candidate.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
                return candidate;
            }
            catch (RemoteEngineLoadException failure)
            {
                // Refusals accumulate across attempts so the final report, accepted or failed,
                // lists every refusal in the order the attempts made them.
                earlierRefusals.AddRange(failure.Report.Refusals);

                // Try again without the offers that no refusal names. When
                // every offer or none of them was refused, record the report
                // and stop.
                var offered = acquired.Offered
                    .Where(candidate => failure.Report.Refusals.All(refusal => refusal.Candidate != candidate.Install))
                    .ToArray();
                // A refusal naming every offer leaves nothing to retry with, and one naming none
                // would retry the same set forever, so both end the loop with the accumulated
                // report.
                if (offered.Length is 0 || offered.Length == acquired.Offered.Count)
                {
                    var report = failure.Report with
                    {
                        Refusals = earlierRefusals.ToArray(),
                    };
                    await drivers.RecordLoadAsync(report).ConfigureAwait(false);
                    throw new RemoteEngineLoadException(report, failure.Message, failure.Exit);
                }

                // The next acquisition is passed the surviving offers as its exclusion set; with
                // two offers A and B and only B refused, the second attempt is acquired with A in
                // that set.
                excluded = new HashSet<DriverInstallKey>(
                    offered.Select(candidate => candidate.Install));
            }
        }
    }

    private static async Task<RemoteTensorEngine> StartOnceAsync(
        IEngineLauncher launcher,
        EngineDrivers drivers,
        EngineLaunchRequest request,
        EngineInitialize initialize,
        RemoteEngineOptions options,
        CancellationToken cancellationToken)
    {
        var process = await drivers.LaunchAsync(launcher, request, cancellationToken).ConfigureAwait(false);
        var engine = new RemoteTensorEngine(process, options);
        try
        {
            engine.Initialized = await engine.channel.InvokeAsync<EngineInitialized>(
                "engine/initialize",
                initialize,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed initialize leaves a launched process that no caller owns, so it is disposed
            // here before the failure propagates.
            await engine.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return engine;
    }

    /// <summary>
    /// Runs one operation, delivering its ordered event stream, and returns
    /// its result with any out-of-line body inlined.
    /// </summary>
    public async Task<JsonElement> RunAsync(
        JsonElement request,
        Func<JsonElement, CancellationToken, ValueTask> onEvent,
        CancellationToken cancellationToken)
    {
        var result = await RunCoreAsync(request, input: null, onEvent, cancellationToken).ConfigureAwait(false);
        try
        {
            return Frames.Inline(result);
        }
        finally
        {
            Frames.Release(result);
        }
    }

    /// <summary>
    /// Runs one operation and reads its result while its out-of-line body is
    /// mapped. The reader receives the body's frame handle alongside the result
    /// document, since resolving the body needs the handle. The body is
    /// released when the reader returns, so it may copy out but must not keep
    /// the memory.
    /// </summary>
    public Task<T> RunAsync<T>(
        JsonElement request,
        Func<JsonElement, CancellationToken, ValueTask> onEvent,
        Func<JsonElement, EngineFrames, T> read,
        CancellationToken cancellationToken) => RunAsync(
            request, input: null, onEvent, read, cancellationToken);

    public async Task<T> RunAsync<T>(
        JsonElement request,
        Func<EngineFrames, CancellationToken, IAsyncEnumerable<JsonElement>>? input,
        Func<JsonElement, CancellationToken, ValueTask> onEvent,
        Func<JsonElement, EngineFrames, T> read,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(read);
        var result = await RunCoreAsync(request, input, onEvent, cancellationToken).ConfigureAwait(false);
        try
        {
            return read(result, Frames);
        }
        finally
        {
            Frames.Release(result);
        }
    }

    // The result document's frame handle is released by the caller on every
    // path: the whole-document path inlines it, the reader path resolves the
    // body through it, and both then release it. Releasing here too would
    // release twice.
    private async Task<JsonElement> RunCoreAsync(
        JsonElement request,
        Func<EngineFrames, CancellationToken, IAsyncEnumerable<JsonElement>>? input,
        Func<JsonElement, CancellationToken, ValueTask> onEvent,
        CancellationToken cancellationToken)
    {
        var operation = Guid.NewGuid();
        var events = new RunEvents();
        // A duplicate operation id would share another run's events.
        if (!runs.TryAdd(operation, events))
            throw new ArgumentException("The operation id is already running.", nameof(request));
        var pumpStop = new CancellationTokenSource();
        Task pumping = Task.CompletedTask;
        try
        {
            // Events are delivered in order, one at a time, off the channel's
            // reader. A callback that forwards to an inner engine's stream
            // must not receive them concurrently or out of order.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Delivery runs off the notification thread so a slow callback never blocks the
            // channel's reader, which also carries the invoke's response.
            var delivery = Task.Run(() => events.DeliverAsync(onEvent, Frames, linked, cancellationToken));
            // An input failure cancels the run and is reported with its outcome.
            InputPump? pump = null;
            if (input is not null)
            {
                var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The ready signal is registered before the invoke is sent, so an inputReady
                // notification that arrives early still finds it.
                inputReady.TryAdd(operation, ready);
                pump = new InputPump(this, operation, input, ready.Task);
                pumping = Task.Run(() => pump.RunAsync(linked, pumpStop.Token));
            }
            try
            {
                var result = await channel.InvokeAsync<EngineRunResult>(
                    EngineProtocol.Run,
                    new EngineRun(operation, request, input is not null),
                    linked.Token).ConfigureAwait(false);
                // Delivery is finished before the pump stops and before failures are checked, so
                // every event the engine sent has reached the callback or been released.
                await FinishDeliveryAsync(events, delivery).ConfigureAwait(false);
                // Stop feeding once the result is known. Input and event
                // failures go before the cancellation they caused.
                await StopPumpAsync(pumpStop, pumping).ConfigureAwait(false);
                // The input failure is checked first, then the event failure, so the error that
                // cancelled linked is thrown instead of the cancellation it caused.
                pump?.ThrowIfFailed();
                events.ThrowIfFailed();
                // Caller cancellation is reported with the caller's own token, ahead of a
                // cancellation raised internally through linked.
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);
                linked.Token.ThrowIfCancellationRequested();
                return result.Result;
            }
            catch (RemoteInvocationException operationError)
            {
                await FinishDeliveryAsync(events, delivery).ConfigureAwait(false);
                await StopPumpAsync(pumpStop, pumping).ConfigureAwait(false);
                pump?.ThrowIfFailed();
                events.ThrowIfFailed();
                // After an operation error the channel is drained again so notifications already
                // in flight are processed before the run is unregistered.
                await channel.DrainAsync().ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);
                linked.Token.ThrowIfCancellationRequested();
                // Reached only when neither input, events nor cancellation explain the error, so
                // the engine's own refusal is what surfaces.
                throw new RemoteEngineRequestException(operationError.ErrorCode, operationError.Message,
                    operationError.ErrorData is JsonElement { ValueKind: JsonValueKind.String } library ? library.GetString() : null);
            }
        }
        finally
        {
            // Stopping the pump here as well covers exits through other exceptions; cancelling an
            // already-cancelled source and awaiting a finished task are both harmless.
            await StopPumpAsync(pumpStop, pumping).ConfigureAwait(false);
            // Removal after the pump has stopped keeps late events and ready signals from reaching
            // a finished run; Route and InputReady then ignore them.
            runs.TryRemove(operation, out _);
            inputReady.TryRemove(operation, out _);
        }
    }

    /// <summary>
    /// Asks the engine to shut down within the grace, then stops its process
    /// with whatever grace is left. Failures of the request are not thrown:
    /// <list type="bullet">
    /// <item>the engine answered — <see cref="RemoteEngineStop.ShutdownAcknowledged"/>,
    /// with the engine's own verdict in <see cref="RemoteEngineStop.MemoryLeaked"/>;</item>
    /// <item>a crashed, stopped or hung engine, or a grace spent on its answer —
    /// no acknowledgement, and the process is stopped all the same.</item>
    /// </list>
    /// </summary>
    public async Task<RemoteEngineStop> UnloadAsync()
    {
        var started = options.Time.GetUtcNow();
        EngineShutdownResult? shutdown = null;
        // The deadline runs on the configured clock, so tests with a fake time provider control
        // when the shutdown request gives up.
        using (var deadline = new CancellationTokenSource(options.ShutdownGrace, options.Time))
        {
            try
            {
                shutdown = await channel.InvokeAsync<EngineShutdownResult>(
                    "engine/shutdown",
                    null,
                    deadline.Token).ConfigureAwait(false);
                // Draining after the answer lets status notifications sent before shutdown finish
                // before the process is stopped.
                await channel.DrainAsync().ConfigureAwait(false);
            }
            catch (Exception failure) when (
                failure is OperationCanceledException or RemoteEngineException or
                    RemoteInvocationException or ObjectDisposedException)
            {
                // No verdict; the child is stopped below.
            }
        }

        // The grace is one budget: stopping the process gets what the
        // shutdown request left.
        var spent = options.Time.GetUtcNow() - started;
        // Example: with a 10 second grace and 7 seconds spent on the shutdown request, the process
        // gets 3 seconds; if the request overran, it gets zero.
        var exit = await channel.StopAsync(
            options.ShutdownGrace > spent
                ? options.ShutdownGrace - spent
                : TimeSpan.Zero).ConfigureAwait(false);
        return new RemoteEngineStop(shutdown, exit);
    }

    public ValueTask DisposeAsync() => channel.DisposeAsync();

    // Cancels the input pump and waits for it to finish.
    private static async Task StopPumpAsync(CancellationTokenSource pumpStop, Task pumping)
    {
        await pumpStop.CancelAsync().ConfigureAwait(false);
        await pumping.ConfigureAwait(false);
    }

    /// <summary>
    /// The response proves every event was read off the wire, not that the
    /// forwarding callback has finished with them, so delivery is drained
    /// before the stream is closed.
    /// </summary>
    private async Task FinishDeliveryAsync(RunEvents events, Task delivery)
    {
        await channel.DrainAsync().ConfigureAwait(false);
        events.Complete();
        await delivery.ConfigureAwait(false);
    }

    private void Route(EngineRunEvent item)
    {
        if (runs.TryGetValue(item.OperationId, out var events))
            events.Add(item);
    }

    private void Report(EngineStatus value)
    {
        // Status is written with release semantics so readers of Status on other threads see the
        // latest value.
        Volatile.Write(ref status, value);
        options.OnStatus?.Invoke(value);
    }

    /// <summary>
    /// Routes the engine's notifications. Each returns promptly; neither an
    /// event nor a status line waits on a run.
    /// </summary>
    private sealed class Notifications(RemoteTensorEngine owner)
    {
        [JsonRpcMethod("engine/event")]
        public void Event(EngineRunEvent item) => owner.Route(item);

        [JsonRpcMethod("engine/status")]
        public void Status(EngineStatus value) => owner.Report(value);

        [JsonRpcMethod("engine/inputReady")]
        public void InputReady(EngineInputReady value)
        {
            if (owner.inputReady.TryGetValue(value.OperationId, out var ready))
                ready.TrySetResult();
        }
    }

    /// <summary>
    /// Feeds one run's input chunks in order once the engine reports it is
    /// ready, then ends the input. A producer failure cancels the run; a chunk
    /// that was cancelled or refused ends the feed and is released here.
    /// </summary>
    private sealed class InputPump(
        RemoteTensorEngine owner,
        Guid operation,
        Func<EngineFrames, CancellationToken, IAsyncEnumerable<JsonElement>> input,
        Task ready)
    {
        private Exception? failure;

        public void ThrowIfFailed()
        {
            if (failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        }

        public async Task RunAsync(CancellationTokenSource run, CancellationToken stop)
        {
            System.Collections.Generic.IAsyncEnumerator<JsonElement>? chunks = null;
            try
            {
                // Cancellation of the wait on stop means the result came first, which is a normal
                // end and not a failure.
                try { await ready.WaitAsync(stop).ConfigureAwait(false); }
                // Stopped before the engine was ready: there is nothing to send.
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }

                // The producer gets the frames so it can place chunk bodies out of line, and the
                // stop token so it ends when the run does.
                chunks = input(owner.Frames, stop).GetAsyncEnumerator(stop);
                // Sequence numbers start at zero per run and increase by one per sent chunk, so
                // the engine can order them.
                long sequence = 0;
                while (true)
                {
                    bool moved;
                    try { moved = await chunks.MoveNextAsync().ConfigureAwait(false); }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                    catch (Exception failed)
                    {
                        // Only a producer failure cancels the run; a refused or cancelled send
                        // just ends the feed.
                        failure = failed;
                        await run.CancelAsync().ConfigureAwait(false);
                        return;
                    }
                    if (!moved)
                        break;

                    if (await SendAsync(
                            "engine/input",
                            new EngineInputChunk(operation, sequence++, chunks.Current),
                            stop).ConfigureAwait(false))
                        continue;

                    // A chunk that was not sent is released here.
                    owner.Frames.Release(chunks.Current);
                    return;
                }
                // The end marker goes only after every chunk was sent; a feed ended early by a
                // failed send never sends it.
                await SendAsync(
                    "engine/inputEnd",
                    new EngineInputEnd(operation),
                    stop).ConfigureAwait(false);
            }
            finally
            {
                // The enumerator is disposed on every path, and a failure while disposing is
                // logged so it cannot replace the run's outcome.
                if (chunks is not null)
                    await DisposeQuietlyAsync(chunks).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one input message; false when the send was cancelled, the
        /// channel is gone, or the engine refused it.
        /// </summary>
        private async Task<bool> SendAsync(string method, object message, CancellationToken stop)
        {
            try
            {
                await owner.channel.InvokeAsync<object?>(
                    method, message, stop).ConfigureAwait(false);
                return true;
            }
            catch (Exception failed) when (failed is OperationCanceledException or
                RemoteEngineException or ObjectDisposedException)
            {
                return false;
            }
            catch (RemoteInvocationException refused)
            {
                // The refusal's message comes from the engine and stays out of host logs.
                owner.options.Logger.Debug(
                    "Engine process {ProcessId} refused input for run {Operation} (code {Code}); the engine's message is not logged",
                    owner.ProcessId, operation, refused.ErrorCode);
                return false;
            }
        }

        private async Task DisposeQuietlyAsync(System.Collections.Generic.IAsyncEnumerator<JsonElement> chunks)
        {
            try { await chunks.DisposeAsync().ConfigureAwait(false); }
            catch (Exception failed)
            {
                owner.options.Logger.Warning(failed,
                    "The input producer of run {Operation} failed while stopping", operation);
            }
        }
    }

    private sealed class RunEvents
    {
        /// <summary>
        /// One writer, the notification handler, and one reader, the delivery loop, which is what
        /// the single-reader and single-writer options assume.
        /// </summary>
        private readonly Channel<EngineRunEvent> items = Channel.CreateUnbounded<EngineRunEvent>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        // The next due event sequence number; a gap fails the run.
        private long expected;
        private Exception? failure;

        /// <summary>
        /// TryWrite on an unbounded channel only fails after Complete, so events that arrive after
        /// the result are dropped.
        /// </summary>
        public void Add(EngineRunEvent item) => items.Writer.TryWrite(item);

        public void Complete() => items.Writer.TryComplete();

        public void ThrowIfFailed()
        {
            if (failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        }

        public async Task DeliverAsync(
            Func<JsonElement, CancellationToken, ValueTask> onEvent,
            EngineFrames frames,
            CancellationTokenSource run,
            CancellationToken cancellationToken)
        {
            // Delivery ends when the channel is completed, not on cancellation.
            await foreach (var item in items.Reader.ReadAllAsync(CancellationToken.None)
                .ConfigureAwait(false))
            {
                try
                {
                    await DeliverOneAsync(item, onEvent, run, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // The event's frame is released once the callback returns;
                    // a callback that keeps its body must copy it.
                    frames.Release(item.Event);
                }
            }
        }

        private async Task DeliverOneAsync(
            EngineRunEvent item,
            Func<JsonElement, CancellationToken, ValueTask> onEvent,
            CancellationTokenSource run,
            CancellationToken cancellationToken)
        {
            // After a failure the remaining events are only released, not delivered, so the
            // callback never sees events past a gap or its own error.
            if (failure is not null)
                return;
            // Sequence numbers must run 0, 1, 2 and so on; receiving 3 where 2 was due fails the
            // run instead of skipping an event.
            if (item.Sequence != expected)
            {
                failure = new RemoteEngineException(
                    $"The engine sent event {item.Sequence} where {expected} was due.");
                await run.CancelAsync().ConfigureAwait(false);
                return;
            }
            expected++;
            try
            {
                // The caller's token, not linked, is passed, so an internal cancellation does not
                // cut short a callback already running.
                await onEvent(item.Event, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // The callback's error is kept and thrown after the result, ahead of the
                // cancellation it triggers.
                failure = error;
                await run.CancelAsync().ConfigureAwait(false);
            }
        }
    }
}
