/*
 * Runs the host side of a local service control channel. RunPeerAsync admits each peer connection,
 * requires it to subscribe within a deadline, and then reads its frames in one loop that
 * dispatches requests, body chunks, cancellations and callback results. Admitted requests run as
 * background work that waits for the spooled request body, calls the request handler and streams
 * the result back, while CallbackAsync sends requests the other way and waits for the peer's
 * answer. One lock object, gate, guards the connection map and each connection's request, callback
 * and work tables, and is also handed to the operation registry. Subscriber changes from ticks,
 * drains and disconnects flow through Apply, which closes operations and cancels the affected
 * connections.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

public sealed class ServiceControlHost : IAsyncDisposable
{
    /// <summary>
    /// Per-peer state. Writes are serialized through a FrameGate, the broken flag makes teardown
    /// run once, and the first recorded ending reason is kept for the connectionEnded report.
    /// </summary>
    private sealed class Connection(ServicePeer peer, CancellationToken token) : IDisposable
    {
        private readonly FrameGate frames = new();
        private readonly object ending = new();
        /// <summary>
        /// Stays 0 until BreakTransport first runs; it is read with Volatile and set with
        /// Interlocked so writers on other threads see the change.
        /// </summary>
        private int broken;
        /// <summary>
        /// Stays null until End first runs; later End calls do not replace it.
        /// </summary>
        private (string Reason, bool Expected)? ended;

        public bool Subscribed { get; set; }
        public Dictionary<Guid, IncomingRequest> Requests { get; } = [];
        public Dictionary<Guid, TaskCompletionSource<ServiceCallbackResult>> Callbacks { get; } = [];
        public HashSet<Task> Work { get; } = [];
        public CancellationTokenSource Stop { get; } = CancellationTokenSource.CreateLinkedTokenSource(token);
        /// <summary>
        /// Completed once RunPeerAsync has removed and disposed the connection; host disposal waits
        /// on it.
        /// </summary>
        public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set when a frame broke a protocol rule; the cleanup path then sends a matching error or
        /// draining frame before closing.
        /// </summary>
        public ServiceErrorCode? Rejection { get; set; }
        /// <summary>
        /// Set under gate when the peer loop starts cleanup. After that, Cancel starts no close,
        /// and callbacks and events skip this connection.
        /// </summary>
        public bool Finalizing { get; set; }
        /// <summary>
        /// Close task started by Cancel; the peer loop awaits it during cleanup.
        /// </summary>
        public Task? Termination { get; private set; }
        public (string Reason, bool Expected) Ending
        {
            // When nothing was recorded, the report falls back to a generic unexpected ending.
            get { lock (ending) return ended ?? ("it ended", false); }
        }

        /// <summary>
        /// Only the first reason is stored. For example, a transport failure that follows an
        /// unsubscribe still reports the unsubscribe as an expected ending.
        /// </summary>
        public void End(string reason, bool expected = false)
        {
            lock (ending)
            {
                var entry = ended.GetValueOrDefault();
                if (ended is null) ended = entry = (reason, expected);
            }
        }

        /// <summary>
        /// Records why the service ended the connection, counting draining as expected, then starts
        /// one background close that tells the peer before the stream is cut. The Finalizing and
        /// Termination checks stop a connection already in cleanup, or already closing, from
        /// getting a second close.
        /// </summary>
        public void Cancel(ServiceErrorCode reason)
        {
            End(
                reason is ServiceErrorCode.Draining
                    ? "the service is draining"
                    : $"the service revoked it: {reason}",
                reason is ServiceErrorCode.Draining);

            if (!Finalizing && Termination is null)
                Termination = Task.Run(() => NotifyAndCloseAsync(reason));
        }

        /// <summary>
        /// Waits for the frame gate until either the caller's token or the connection stop fires,
        /// so frames from concurrent request workers never interleave on the stream. The write
        /// itself uses only the caller's token. Any failure once the gate is held breaks the
        /// transport with a reason and is rethrown.
        /// </summary>
        public async Task SendAsync(ServiceMessage message, CancellationToken cancellationToken)
        {
            FrameGate.Hold lease;
            using (CancellationTokenSource waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Stop.Token))
                lease = await frames.EnterAsync(message, waiting.Token).ConfigureAwait(false);
            using (lease)
            {
                try
                {
                    // Checked after taking the gate so a frame queued behind a failed write is
                    // never written to the disposed stream.
                    if (Volatile.Read(ref broken) is not 0) throw new IOException("The control transport is closed.");
                    await ServiceFrameCodec.WriteAsync(peer.Stream, message, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    BreakTransport($"writing a {message.GetType().Name} failed: {error.GetType().Name}: {error.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends a DrainingMessage for drains, or otherwise a ProtocolErrorMessage with a fresh
        /// correlation id, bounded by the closing write deadline. Write failures are ignored
        /// because the transport is broken afterwards in every case. If Stop was already cancelled,
        /// the gate wait fails at once and only the break runs.
        /// </summary>
        public async Task NotifyAndCloseAsync(ServiceErrorCode reason)
        {
            try
            {
                using var deadline = new CancellationTokenSource(ServiceProtocol.ClosingWriteDeadline);
                ServiceMessage message = reason is ServiceErrorCode.Draining
                    ? new DrainingMessage(peer.Welcome.Epoch)
                    : new ProtocolErrorMessage(new ServiceError(reason, Guid.NewGuid()));
                await SendAsync(message, deadline.Token).ConfigureAwait(false);
            }
            catch (IOException) { }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            finally { BreakTransport(); }
        }

        public void Dispose()
        {
            Stop.Dispose();
            frames.Dispose();
        }

        /// <summary>
        /// The reason is recorded even on repeat calls. Only the first call cancels Stop, which
        /// ends the read loop and any pending gate waits, and disposes the stream.
        /// </summary>
        public void BreakTransport(string? reason = null)
        {
            if (reason is not null) End(reason);
            if (Interlocked.Exchange(ref broken, 1) is not 0) return;
            Stop.Cancel();
            peer.Stream.Dispose();
        }
    }

    /// <summary>
    /// Pairs a request's spooled body with a signal that completes once every chunk has arrived.
    /// </summary>
    private sealed class IncomingRequest(ServiceBodyTransfer transfer)
    {
        internal ServiceBodyTransfer Transfer { get; } = transfer;
        internal TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly Guid epoch;
    private readonly object gate = new();
    private readonly Dictionary<Guid, Connection> connections = [];
    private readonly SubscriberRegistry subscribers;
    /// <summary>
    /// Cancelled at disposal to end the one-second tick loop.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Completed by the first update that reports the draining state; later ones are ignored.
    /// </summary>
    private readonly TaskCompletionSource<SubscriberUpdate> draining = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task timer;
    private readonly Action<Guid, string, bool>? connectionEnded;
    /// <summary>
    /// Set once by DisposeAsync; RunPeerAsync refuses new peers while it is set.
    /// </summary>
    private Task? disposal;
    /// <summary>
    /// Ordinal-compared names, registered as the context for each new subscriber.
    /// </summary>
    private readonly FrozenSet<string> operations;
    private readonly ServiceRequestHandler requestHandler;
    private readonly string stagingPath;

    /// <summary>
    /// Rejects an empty epoch and a null handler. The operation registry receives the same gate and
    /// a tick callback, and the monitor loop starts right away, so ticking begins at construction.
    /// </summary>
    public ServiceControlHost(
        Guid epoch,
        IReadOnlySet<string> operations,
        ServiceRequestHandler requestHandler,
        string stagingPath,
        TimeProvider? timeProvider = null,
        long? startupTimestamp = null,
        Action<Guid, string, bool>? connectionEnded = null)
    {
        this.connectionEnded = connectionEnded;
        if (epoch == Guid.Empty) throw new ArgumentException("A service epoch is required.", nameof(epoch));
        this.operations = operations.ToFrozenSet(StringComparer.Ordinal);
        this.requestHandler = requestHandler ?? throw new ArgumentNullException(nameof(requestHandler));
        this.stagingPath = stagingPath;
        this.epoch = epoch;
        subscribers = new SubscriberRegistry(timeProvider, startupTimestamp);
        Operations = new ServiceOperationRegistry(epoch, gate, timeProvider, () => Apply(subscribers.Tick()));
        timer = MonitorAsync(timeProvider ?? TimeProvider.System);
    }

    public ServiceOperationRegistry Operations { get; }

    public Task<SubscriberUpdate> Draining => draining.Task;

    /// <summary>
    /// Sends a capability request to a subscribed peer and waits for its result frame. A missing,
    /// unsubscribed or finalizing connection gets an Unavailable result and nothing is sent. The
    /// answer source is registered before the send so a fast reply is not lost, and it is removed
    /// in every case at the end.
    /// </summary>
    public async Task<ServiceCallbackResult> CallbackAsync(
        Guid connectionId,
        Guid requestId,
        string operation,
        JsonElement payload,
        int deadlineMilliseconds,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(deadlineMilliseconds);
        Guid callbackId = Guid.NewGuid();
        TaskCompletionSource<ServiceCallbackResult> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Connection? connection;
        lock (gate)
        {
            connection = connections.GetValueOrDefault(connectionId);
            if (connection is null || !connection.Subscribed || connection.Finalizing) return Unavailable();
            connection.Callbacks.Add(callbackId, answer);
        }
        try
        {
            await SendBusinessAsync(
                    connection,
                    new CapabilityRequestMessage(
                        epoch, callbackId, requestId, null, 1, operation, deadlineMilliseconds, payload.Clone()),
                    connection.Stop.Token)
                .ConfigureAwait(false);
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The deadline starts after the request frame has been written. For example, 2000
            // gives the peer two seconds from the completed send, and the caller's token can end
            // the wait sooner.
            deadline.CancelAfter(deadlineMilliseconds);
            try
            {
                return await answer.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested && !connection.Stop.IsCancellationRequested)
            {
                // Only a deadline or caller cancellation on a live connection reaches here: the
                // peer is told to drop the callback and the caller gets Cancelled. If Stop fired
                // instead, the exception falls to the outer handler and the result is Unavailable.
                await SendBusinessAsync(connection, new CancelMessage(epoch, callbackId), connection.Stop.Token)
                    .ConfigureAwait(false);
                return new ServiceCallbackResult(ServiceResultStatus.Cancelled, null, null);
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Transport errors, including a failed cancel notice, break the connection;
            // RunPeerAsync's cleanup also completes any other pending callbacks on it.
            connection.BreakTransport();
            return Unavailable();
        }
        finally
        {
            lock (gate) connection.Callbacks.Remove(callbackId);
        }
    }

    /// <summary>
    /// A bad status, a bad error code or an empty correlation id ends the connection as an invalid
    /// message. Unknown callback ids, such as results arriving after the deadline removed the
    /// entry, are dropped, and TrySetResult ignores duplicates.
    /// </summary>
    private void ReceiveCallbackResult(Connection connection, CapabilityResultMessage result)
    {
        CheckEpoch(result.Epoch);
        if (!Enum.IsDefined(result.Status) || result.Error is { Code: var code }
            && (!Enum.IsDefined(code) || result.Error.CorrelationId == Guid.Empty))
            throw new ServiceProtocolException(ServiceErrorCode.InvalidMessage);
        TaskCompletionSource<ServiceCallbackResult>? pending;
        lock (gate) pending = connection.Callbacks.GetValueOrDefault(result.CallbackId);
        pending?.TrySetResult(new ServiceCallbackResult(result.Status, result.Payload, result.Error));
    }

    /// <summary>
    /// Rejected with HandlerFault and a fresh correlation id; used on every path where the peer
    /// cannot answer.
    /// </summary>
    private static ServiceCallbackResult Unavailable() =>
        new(ServiceResultStatus.Rejected, null, new ServiceError(ServiceErrorCode.HandlerFault, Guid.NewGuid()));

    /// <summary>
    /// Owns one peer connection from admission to teardown and returns only after its workers have
    /// finished and its end has been reported. Protocol violations end the connection with a frame
    /// telling the peer why, while read failures and stops just break the transport. Any other
    /// exception is rethrown after cleanup.
    /// </summary>
    public async Task RunPeerAsync(ServicePeer peer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(peer);
        Connection connection = new(peer, cancellationToken);
        var admitted = false;
        Exception? error = null;
        try
        {
            lock (gate)
            {
                // Sits inside the try so a late peer still goes through cleanup; because Stop is
                // not cancelled, this exception is captured and rethrown at the end.
                ObjectDisposedException.ThrowIf(disposal is not null, this);
                if (peer.Welcome.Epoch != epoch) throw new ServiceProtocolException(ServiceErrorCode.UnknownEpoch);
                // A duplicate connection id is a protocol error; admitted stays false so cleanup
                // leaves the existing entry alone.
                if (!connections.TryAdd(peer.Welcome.ConnectionId, connection))
                    throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
                admitted = true;
            }

            {
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(connection.Stop.Token);
                // One deadline covers both reading the subscribe frame and writing the
                // acknowledgement.
                deadline.CancelAfter(ServiceProtocol.FirstSubscriberDeadline);
                if (await ServiceFrameCodec.ReadAsync(peer.Stream, deadline.Token).ConfigureAwait(false)
                    is not SubscribeMessage request) throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
                CheckEpoch(request.Epoch);
                // A refused subscription reports Draining, so the cleanup sends the peer a
                // DrainingMessage instead of a protocol error.
                if (!Subscribe(peer.Welcome.ConnectionId).Succeeded) throw new ServiceProtocolException(ServiceErrorCode.Draining);
                connection.Subscribed = true;
                await connection.SendAsync(
                        new SubscribeAckMessage(this.epoch, peer.Welcome.ConnectionId),
                        deadline.Token)
                    .ConfigureAwait(false);
            }
            // Frames are handled one at a time. Request work runs elsewhere, but request admission
            // and body chunk writes are awaited here before the next frame is read.
            var reading = true;
            while (reading)
                switch (await ServiceFrameCodec.ReadAsync(peer.Stream, connection.Stop.Token).ConfigureAwait(false))
                {
                    // End of stream means the peer closed without unsubscribing, which is recorded
                    // as an unexpected ending.
                    case null:
                        connection.End("the subscriber closed the connection");
                        reading = false;
                        break;
                    case UnsubscribeMessage unsubscribe:
                        CheckEpoch(unsubscribe.Epoch);
                        connection.End("the subscriber unsubscribed", true);
                        reading = false;
                        break;
                    // A stop request drains the whole service, not only this connection, and this
                    // loop stops reading.
                    case StopMessage stopRequest:
                        CheckEpoch(stopRequest.Epoch);
                        BeginDrain();
                        reading = false;
                        break;
                    case RequestMessage request:
                        await DispatchAsync(connection, peer.Welcome.ConnectionId, request).ConfigureAwait(false);
                        break;
                    case BlobChunkMessage chunk:
                        await ReceiveBodyAsync(connection, chunk).ConfigureAwait(false);
                        break;
                    case CancelMessage cancel:
                        CheckEpoch(cancel.Epoch);
                        Operations.Cancel(peer.Welcome.ConnectionId, cancel.RequestId);
                        break;
                    case CapabilityResultMessage result:
                        ReceiveCallbackResult(connection, result);
                        break;
                    default:
                        throw new ServiceProtocolException(ServiceErrorCode.MalformedFrame);
                }
        }
        catch (ServiceProtocolException protocol)
        {
            // Stop is not cancelled here, so the cleanup can still write the rejection frame.
            connection.End($"a frame broke the protocol: {protocol.Code}");
            connection.Rejection = protocol.Code;
        }
        catch (InvalidDataException invalid) { connection.BreakTransport($"a frame could not be read: {invalid.Message}"); }
        catch (OperationCanceledException) { connection.BreakTransport("the connection was stopped"); }
        catch (IOException readError) { connection.BreakTransport($"reading failed: {readError.GetType().Name}: {readError.Message}"); }
        catch (Exception caught) when (caught is ObjectDisposedException && connection.Stop.IsCancellationRequested) { }
        catch (Exception caught) { error = caught; }
        // Finalizing is set under gate so Cancel, CallbackAsync and PublishEventAsync stop using
        // this connection from here on; pending callbacks are released with Unavailable results.
        lock (gate)
        {
            connection.Finalizing = true;
            // Only an admitted connection is unsubscribed, since a rejected duplicate id belongs
            // to another connection.
            if (admitted) Apply(subscribers.Unsubscribe(peer.Welcome.ConnectionId));
            foreach (var pending in connection.Callbacks.Values) pending.TrySetResult(Unavailable());
        }
        try
        {
            // A close started by Cancel already notifies the peer; otherwise a recorded rejection
            // is sent now.
            if (connection.Termination is { } termination) await termination.ConfigureAwait(false);
            else if (connection.Rejection is { } rejection)
                await connection.NotifyAndCloseAsync(rejection).ConfigureAwait(false);
        }
        catch (Exception terminationError) { error = terminationError; }
        try
        {
            // Breaking first stops body transfers and result writes so the workers can finish.
            // Faulted workers stay in Work, so WhenAll rethrows their exception from here once the
            // finally block has run.
            connection.BreakTransport();
            Task[] workers;
            lock (gate) workers = connection.Work.ToArray();
            await Task.WhenAll(workers).ConfigureAwait(false);
            await peer.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // The connection leaves the map and is disposed under gate, and Completed releases a
            // waiting disposal. The ending callback runs outside the lock.
            lock (gate)
            {
                if (admitted) connections.Remove(peer.Welcome.ConnectionId);
                connection.Dispose();
                connection.Completed.TrySetResult();
            }
            var details = connection.Ending;
            connectionEnded?.Invoke(peer.Welcome.ConnectionId, details.Reason, details.Expected);
        }
        // Rethrows the captured exception with its original stack trace.
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Each runs its registry change under gate, applies the update and then ticks the operation
    /// registry.
    /// </summary>
    public SubscriberUpdate Tick() => Change(subscribers.Tick);
    public SubscriberUpdate BeginDrain() => Change(subscribers.BeginDrain);

    /// <summary>
    /// On success the connection is opened in the operation registry, and context 1 is registered
    /// with the host's operation names before the tick.
    /// </summary>
    private SubscriberUpdate Subscribe(Guid connectionId)
    {
        lock (gate)
        {
            SubscriberUpdate update = subscribers.Subscribe(connectionId);
            Apply(update);
            if (update.Succeeded)
            {
                Operations.OpenConnection(connectionId);
                Operations.RegisterContext(connectionId, 1, operations);
            }
            Operations.Tick();
            return update;
        }
    }

    private SubscriberUpdate Change(Func<SubscriberUpdate> operation)
    {
        lock (gate)
        {
            SubscriberUpdate update = operation();
            Apply(update);
            Operations.Tick();
            return update;
        }
    }

    /// <summary>
    /// Reads the connection map, so Subscribe, Change, peer cleanup and disposal call it under
    /// gate. Each removed subscriber has its operations closed and its connection cancelled, with
    /// Draining during a drain and UnknownConnection otherwise, which sends the peer the matching
    /// frame.
    /// </summary>
    private void Apply(SubscriberUpdate update)
    {
        foreach (Guid connectionId in update.RemovedSubscribers)
        {
            Operations.CloseConnection(connectionId, update.State is ServiceLifecycleState.Draining);
            if (connections.TryGetValue(connectionId, out Connection? connection))
                connection.Cancel(update.State is ServiceLifecycleState.Draining
                    ? ServiceErrorCode.Draining
                    : ServiceErrorCode.UnknownConnection);
        }
        // Only the first draining update completes the Draining task.
        if (update.State is ServiceLifecycleState.Draining) draining.TrySetResult(update);
    }

    /// <summary>
    /// Calls Tick once a second on the given time provider until disposal cancels stopping.
    /// </summary>
    private async Task MonitorAsync(TimeProvider time)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1), time);
        try
        {
            while (await timer.WaitForNextTickAsync(stopping.Token).ConfigureAwait(false)) Tick();
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
    }

    private void CheckEpoch(Guid value)
    {
        if (value != epoch) throw new ServiceProtocolException(ServiceErrorCode.UnknownEpoch);
    }

    /// <summary>
    /// The first call starts DisposeCoreAsync under gate, and every call returns that same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (gate) return new ValueTask(disposal ??= DisposeCoreAsync());
    }

    /// <summary>
    /// Runs under gate until its first await, because DisposeAsync calls it inside the lock, so the
    /// drain, snapshot and cancellations all see one connection map.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        stopping.Cancel();
        Apply(subscribers.BeginDrain());
        // Completion tasks are captured before cancelling. The extra Cancel pass reaches
        // connections still in the handshake, which are not subscribers yet; connections Apply
        // already cancelled start no second close.
        Task[] peers = [.. connections.Values.Select(static connection => connection.Completed.Task)];
        foreach (var connection in connections.Values.ToArray()) connection.Cancel(ServiceErrorCode.Draining);
        await timer.ConfigureAwait(false);
        await Task.WhenAll(peers).ConfigureAwait(false);
        stopping.Dispose();
    }

    /// <summary>
    /// Sends one event, with a single cloned payload, to every subscribed connection not in
    /// cleanup, one connection at a time. A connection whose write fails or whose stop fired is
    /// broken and skipped. Cancelling the caller's token propagates out and leaves the remaining
    /// targets unsent.
    /// </summary>
    public async Task PublishEventAsync(string name, JsonElement payload, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        EventMessage message = new(epoch, name, payload.Clone());
        Connection[] targets;
        lock (gate)
            targets = [.. connections.Values.Where(static c => c.Subscribed && !c.Finalizing)];
        foreach (var connection in targets) try
            {
                await SendBusinessAsync(connection, message, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException) { connection.BreakTransport(); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            { connection.BreakTransport(); }
            catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Admission and spool set-up happen under gate. The request is added to Requests before its
    /// worker starts, so the next body chunk on the read loop finds it.
    /// </summary>
    private async Task DispatchAsync(Connection connection, Guid connectionId, RequestMessage request)
    {
        Guid bodyId = ServiceBodyTransfer.ReadId(request.Payload);
        ServiceRequestAdmission admission;
        lock (gate)
        {
            admission = Operations.TryAdmit(connectionId, request);
            if (admission.Lease is { } admitted)
            {
                // If creating the spool or registering the request throws, for example on a
                // repeated request id, the lease is released and the exception ends the connection
                // through RunPeerAsync.
                try
                {
                    // A fresh name opened with CreateNew and DeleteOnClose gives each request its
                    // own spool file, which is removed when the transfer's stream closes.
                    string spool = Path.Combine(stagingPath, $"{Guid.NewGuid():N}.body");
                    ServiceBodyTransfer transfer = new(bodyId, new FileStream(
                        spool,
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        1048483,
                        FileOptions.DeleteOnClose | FileOptions.Asynchronous));
                    IncomingRequest incoming = new(transfer);
                    connection.Requests.Add(request.RequestId, incoming);
                    Task work = Task.Run(() => RunRequestAsync(connection, admitted, incoming));
                    connection.Work.Add(work);
                    _ = RemoveWorkAsync(connection, work);
                    return;
                }
                catch { admitted.Dispose(); throw; }
            }
        }
        // These codes are connection-level errors and end the connection; any other refusal is
        // answered with a Rejected result and the connection carries on.
        if (admission.Error is ServiceErrorCode.InvalidMessage or
            ServiceErrorCode.UnknownEpoch or ServiceErrorCode.ConnectionQuotaExceeded)
            throw new ServiceProtocolException(admission.Error.Value);
        await SendBusinessAsync(connection, new ResultMessage(
            epoch, request.RequestId, ServiceResultStatus.Rejected, null, null,
            new ServiceError(admission.Error!.Value, Guid.NewGuid())), connection.Stop.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Chunks for unknown or finished requests are ignored. Each chunk is appended on the read
    /// loop, and the request's Ready signal fires once the transfer reports itself complete.
    /// </summary>
    private async Task ReceiveBodyAsync(Connection connection, BlobChunkMessage chunk)
    {
        CheckEpoch(chunk.Epoch);
        IncomingRequest? incoming;
        lock (gate) incoming = connection.Requests.GetValueOrDefault(chunk.RequestId);
        if (incoming is null) return;
        try
        {
            await incoming.Transfer.AppendAsync(chunk, connection.Stop.Token).ConfigureAwait(false);
            if (incoming.Transfer.Complete) incoming.Ready.TrySetResult();
        }
        catch (ObjectDisposedException)
        {
            // The request finished while the chunk was being written; the chunk is dropped.
        }
    }

    /// <summary>
    /// Worker for one admitted request: it acknowledges the request, waits for the whole body or a
    /// stop, runs the handler, streams any result body back and then sends the result. The lease,
    /// the transfer with its spool file, and the handler token are disposed when it ends. Transport
    /// failures break the connection; other exceptions fault the task, which RemoveWorkAsync turns
    /// into a broken transport.
    /// </summary>
    private async Task RunRequestAsync(
        Connection connection,
        ServiceOperationLease lease,
        IncomingRequest incoming)
    {
        using ServiceOperationLease admitted = lease;
        using ServiceBodyTransfer transfer = incoming.Transfer;
        using CancellationTokenSource handlerToken = new();
        TaskCompletionSource settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The relay cancels the handler token if the lease asks to stop before this worker
        // settles.
        Task relay = RelayStopAsync(lease, settled.Task, handlerToken);
        Stream? resultBody = null;
        Exception? error = null;
        try
        {
            await SendBusinessAsync(
                    connection,
                    new AcceptedMessage(epoch, lease.Request.RequestId),
                    connection.Stop.Token)
                .ConfigureAwait(false);
            // The wait also ends if the connection stops, which throws and breaks the transport.
            await Task.WhenAny(incoming.Ready.Task, lease.StopRequested)
                .WaitAsync(connection.Stop.Token)
                .ConfigureAwait(false);
            ServiceOperationResult result;
            // The handler is skipped with a Cancelled result when the body never completed, a stop
            // was requested, or the lease may no longer publish.
            if (!incoming.Ready.Task.IsCompleted || lease.StopRequested.IsCompleted || !lease.CanPublish)
                result = new ServiceOperationResult(ServiceResultStatus.Cancelled);
            else try
                {
                    result = await requestHandler(
                            new ServiceRequestContext(lease, incoming.Transfer.Body),
                            handlerToken.Token)
                        .ConfigureAwait(false);
                    // Captured before validation so the finally block disposes the body even when
                    // the result is rejected as invalid.
                    resultBody = result.Body;
                    // An invalid result throws here, and the catch below turns it into a
                    // HandlerFault failure whose text carries the exception type and message.
                    if (!Enum.IsDefined(result.Status) || result.Error is { Code: var code }
                        && (!Enum.IsDefined(code) || result.Error.CorrelationId == Guid.Empty))
                        throw new InvalidDataException("The service handler returned an invalid result.");
                }
                catch (OperationCanceledException)
                {
                    // A handler cancellation is reported as Failed, with no error object.
                    result = new ServiceOperationResult(ServiceResultStatus.Failed);
                }
                catch (Exception handlerError)
                {
                    result = new ServiceOperationResult(
                        ServiceResultStatus.Failed,
                        Error: new ServiceError(
                            ServiceErrorCode.HandlerFault,
                            Guid.NewGuid(),
                            $"({handlerError.GetType().FullName}): {handlerError.Message}"));
                }
            JsonElement? body = null;
            // A result body goes ahead of the result as chunks under a new id, and the result
            // payload then carries only a reference to that id.
            Stream? responseBody = result.Body;
            if (responseBody is not null)
            {
                Guid id = Guid.NewGuid();
                await ServiceBodyTransfer.SendAsync(
                        epoch,
                        lease.Request.RequestId,
                        id,
                        responseBody,
                        (message, token) => SendBusinessAsync(connection, message, token),
                        connection.Stop.Token)
                    .ConfigureAwait(false);
                body = ServiceBodyTransfer.Reference(id);
            }
            // When the lease may not publish, nothing more is sent, even if a body was already
            // streamed. The lease is disposed before the result frame is written, and the using
            // declaration disposes it again on exit.
            if (lease.CanPublish)
            {
                lease.Dispose();
                await SendBusinessAsync(
                        connection,
                        new ResultMessage(
                            epoch,
                            lease.Request.RequestId,
                            result.Status,
                            result.Revision,
                            body,
                            result.Error),
                        connection.Stop.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (IOException) { connection.BreakTransport(); }
        catch (OperationCanceledException) { connection.BreakTransport(); }
        catch (ObjectDisposedException) { connection.BreakTransport(); }
        catch (Exception caught) { error = caught; }
        finally
        {
            // Each cleanup step still runs after an earlier one fails; the last error seen is the
            // one rethrown.
            try { if (resultBody is not null) await resultBody.DisposeAsync().ConfigureAwait(false); }
            catch (Exception disposeError) { error = disposeError; }
            // Settling first lets the relay finish when no stop arrived, so awaiting it does not
            // hang.
            settled.TrySetResult();
            try { await relay.ConfigureAwait(false); }
            catch (Exception relayError) { error = relayError; }
            // After removal, later chunks for this request id are ignored.
            lock (gate) connection.Requests.Remove(lease.Request.RequestId);
        }
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// A faulted or cancelled worker breaks the transport and stays in Work. Only successful
    /// workers are removed, so the peer cleanup's WhenAll surfaces failures.
    /// </summary>
    private async Task RemoveWorkAsync(Connection connection, Task work)
    {
        try { await work.ConfigureAwait(false); }
        catch { connection.BreakTransport(); }
        finally
        {
            if (work.IsCompletedSuccessfully)
                lock (gate) connection.Work.Remove(work);
        }
    }

    /// <summary>
    /// Cancels the handler token only when the stop request wins; if the worker settles first, it
    /// returns without cancelling.
    /// </summary>
    private static async Task RelayStopAsync(
        ServiceOperationLease lease,
        Task settled,
        CancellationTokenSource cancellation)
    {
        if (await Task.WhenAny(lease.StopRequested, settled).ConfigureAwait(false) == lease.StopRequested)
            await cancellation.CancelAsync().ConfigureAwait(false);
    }

    private static Task SendBusinessAsync(Connection connection, ServiceMessage message, CancellationToken token)
        => connection.SendAsync(message, token);
}
