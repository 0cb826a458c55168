using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// The model-scoped state shared by engine implementations: "the currently loaded model",
/// a request gate, the ordered request chain, state observation, and disposal.
/// </summary>
public sealed class TensorModelLifetime : IDisposable
{
    private readonly object _owner;
    private readonly RequestGate _gate = new();
    private readonly System.Threading.Lock _chain = new();
    private Task _tail = Task.CompletedTask;
    private bool _stopAccepted;
    private CancellationTokenSource? _requestAbort;
    private int _unloading;
    private TensorModelKey? _model;
    private TensorBackendKind? _backend;
    private TensorExpertPlacement? _expertPlacement;
    /// <summary>
    /// The state starts as Unloaded with no model, so observers never read null.
    /// </summary>
    private TensorModelObservation _observation = new(null, null, TensorEngineState.Unloaded, DateTimeOffset.UtcNow, null);

    /// <summary>The instance whose lifetime this owns. Events are raised with it as sender.</summary>
    public TensorModelLifetime(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        _owner = owner;
    }

    /// <summary>
    /// Raised with the owner as sender on every state change. Callbacks run on a request thread;
    /// throwing handlers are isolated from the operation being reported.
    /// </summary>
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged;

    /// <summary>The current state, readable without waiting for the request chain (for observers only).</summary>
    public TensorModelObservation Observation => Volatile.Read(ref _observation);

    /// <summary>
    /// Appends the request to the lifetime-wide ordered chain, after every earlier accepted request.
    /// <paramref name="teardown"/> stops admitting new requests and lets <paramref name="cancellationToken"/>
    /// cancel the running one. <paramref name="stops"/> closes the lifetime for later accepts.
    /// </summary>
    /// <returns>An already completed task; <see cref="WhenIdleAsync"/> observes the work itself.</returns>
    /// <exception cref="ObjectDisposedException">The engine was stopped.</exception>
    public Task AcceptAsync(
        TensorEngineState running,
        TensorModelKey? model,
        TensorBackendKind? backend,
        Func<CancellationToken, Task<TensorEngineStatus>> work,
        CancellationToken cancellationToken,
        bool terminal = false,
        bool finishStop = false)
    {
        ArgumentNullException.ThrowIfNull(work);

        lock (_chain)
        {
            if (_stopAccepted)
            {
                throw new ObjectDisposedException(_owner.GetType().Name, "The tensor engine has been stopped.");
            }

            // Once a stopping request is accepted the flag stays set, because every later call
            // throws above before reaching this line.
            _stopAccepted = finishStop;

            // The fence is raised inside the chain lock, so a teardown's cancellation hook is in
            // place before any request queued after it can run.
            var urgency = terminal ? FenceRequests(cancellationToken) : default;
            var previous = _tail;
            _tail = RunAfterAsync(previous, running, model, backend, work, urgency, cancellationToken);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A task (never null) that completes once every request accepted so far has finished.
    /// </summary>
    public Task WhenIdleAsync()
    {
        lock (_chain)
        {
            return _tail;
        }
    }

    /// <summary>True once a request that stops the engine was accepted.</summary>
    public bool StopAccepted { get { lock (_chain) { return _stopAccepted; } } }

    /// <summary>
    /// Takes the request lane for a load. Fails if a model is still loaded by this lifetime.
    /// </summary>
    public async Task<IDisposable> EnterLoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(urgent: false, cancellationToken).ConfigureAwait(false);
        // A non-null abort source means a model is still loaded, so the lane is given back before
        // the load is refused.
        if (_requestAbort is not null)
        {
            _gate.Release();
            throw new InvalidOperationException("Unload the current model before loading another one.");
        }

        return new GateLease(this, reopenRequests: false);
    }

    /// <summary>
    /// Records the loaded model and opens it for requests. One loaded model per lifetime:
    /// a second load through the same lifetime is a programming error and fails loudly.
    /// </summary>
    public void MarkLoaded(TensorModelKey model, TensorBackendKind backend, TensorExpertPlacement? expertPlacement = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (_requestAbort is not null)
        {
            throw new InvalidOperationException("A model is already loaded.");
        }

        // Written with Volatile because FenceRequests and EnterExecutionAsync read this without a
        // lock.
        Volatile.Write(ref _requestAbort, new CancellationTokenSource());
        _model = model;
        _backend = backend;
        _expertPlacement = expertPlacement;
        // Only the model fields change here. The current state is kept as it is.
        Observe(Observation.State);
    }

    /// <summary>Takes the request lane for generation, bound to the current model's abort token.</summary>
    /// <exception cref="InferenceException">
    /// No model is loaded, or an unload is in progress (including one that began while
    /// this request waited for the lane).
    /// </exception>
    public async Task<ExecutionLease> EnterExecutionAsync(bool urgent, CancellationToken cancellationToken = default)
    {
        // This fails fast before queuing. The same check repeats after the wait, because an unload
        // can begin while this request waits for the lane.
        if (Volatile.Read(ref _unloading) != 0)
        {
            throw ModelUnavailable();
        }

        await _gate.WaitAsync(urgent, cancellationToken).ConfigureAwait(false);
        // _requestAbort is null whenever no model is loaded.
        if (_requestAbort is null || Volatile.Read(ref _unloading) != 0)
        {
            _gate.Release();
            throw ModelUnavailable();
        }

        try
        {
            // The linked source ends when either the caller cancels or the model's request abort
            // fires, such as from an unload's urgency token.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _requestAbort.Token);

            return new ExecutionLease(_gate, linked, urgent);
        }
        catch
        {
            // If linking throws, the lane was already taken and has to be released here.
            _gate.Release();
            throw;
        }
    }

    /// <summary>
    /// Stops admitting new requests, lets <paramref name="urgencyToken"/> cancel the running one,
    /// and waits for the request lane. Disposing the returned lease reopens admission.
    /// </summary>
    public async Task<IDisposable> EnterUnloadAsync(CancellationToken urgencyToken = default)
    {
        var urgency = FenceRequests(urgencyToken);
        try
        {
            // Waiting without a token means an unload always ends up holding the lane. The urgency
            // token only cancels the running request.
            await _gate.WaitAsync(urgent: false, CancellationToken.None).ConfigureAwait(false);

            return new GateLease(this, reopenRequests: true);
        }
        finally
        {
            // The urgency hook only matters until the lane is held, so it is removed once the wait
            // ends.
            urgency.Dispose();
        }
    }

    private CancellationTokenRegistration FenceRequests(CancellationToken urgencyToken)
    {
        // This is set before the abort source is read, so new execution requests are turned away
        // from here on.
        Volatile.Write(ref _unloading, 1);
        var abortSource = Volatile.Read(ref _requestAbort);

        // A disposed abort source on an already-canceled token runs inline here and
        // throws ObjectDisposedException out of Register; an inline cancel is just redundant.
        return abortSource is null
            ? default
            : urgencyToken.Register(static state =>
            {
                try
                {
                    ((CancellationTokenSource)state!).Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }, abortSource);
    }

    /// <summary>Clears the loaded model after a terminal teardown.</summary>
    public void MarkUnloaded()
    {
        // The source is disposed and then cleared, so a later MarkLoaded can install a new one.
        Volatile.Read(ref _requestAbort)?.Dispose();
        Volatile.Write(ref _requestAbort, null);
        _model = null;
        _backend = null;
        _expertPlacement = null;
        Observe(Observation.State);
    }

    /// <summary>
    /// Disposes the current model's abort source. Does not close the lifetime-wide request chain.
    /// </summary>
    public void Dispose()
    {
        // The field is left set, so EnterLoadAsync and MarkLoaded still treat the model as loaded.
        Volatile.Read(ref _requestAbort)?.Dispose();
    }

    private async Task RunAfterAsync(
        Task previous,
        TensorEngineState running,
        TensorModelKey? model,
        TensorBackendKind? backend,
        Func<CancellationToken, Task<TensorEngineStatus>> work,
        CancellationTokenRegistration urgency,
        CancellationToken cancellationToken)
    {
        using var registration = urgency;

        // A fault or cancellation in an earlier request is swallowed here, so one failure does not
        // skip every request queued behind it.
        await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        // The running state is published only after every earlier request has finished, so
        // listeners see states in request order.
        Publish(new TensorEngineStatus(model, backend, running, DateTimeOffset.UtcNow, null, null));

        TensorEngineStatus status;
        try
        {
            // Task.Run keeps the synchronous start of the work off the caller's thread. Passing
            // CancellationToken.None means cancellation can only come from the work itself.
            status = await Task.Run(() => work(cancellationToken), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Publish(new TensorEngineStatus(model, backend, TensorEngineState.Failed, DateTimeOffset.UtcNow, ex, null));
            // Rethrowing faults the chain tail, which WhenIdleAsync hands out; the next
            // RunAfterAsync ignores that fault.
            throw;
        }

        Publish(status);
    }

    private void Publish(TensorEngineStatus status)
    {
        Observe(status.State);
        var handlers = EngineStatusChanged;
        if (handlers is null)
        {
            return;
        }

        // Each handler is called on its own, so one throwing subscriber does not keep the rest
        // from running.
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler<TensorEngineStatus>>())
        {
            try
            {
                handler(_owner, status);
            }
            catch (Exception)
            {
                // A failing subscriber must not fail the operation being reported.
            }
        }
    }

    private void Observe(TensorEngineState state) =>
        Volatile.Write(ref _observation, new TensorModelObservation(_model, _backend, state, DateTimeOffset.UtcNow, _expertPlacement));

    private static InferenceException ModelUnavailable() =>
        new(InferenceFailureCode.ModelUnavailable, "No tensor model is available for this request.");

    /// <summary>A load or unload hold on the request lane; disposing releases it once.</summary>
    private sealed class GateLease : IDisposable
    {
        private readonly bool _reopenRequests;
        private TensorModelLifetime? _owner;

        public GateLease(TensorModelLifetime owner, bool reopenRequests)
        {
            _reopenRequests = reopenRequests;
            _owner = owner;
        }

        public void Dispose()
        {
            // The exchange makes Dispose run only once, even when called twice or from two
            // threads.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null)
            {
                return;
            }

            if (_reopenRequests)
            {
                // Admission reopens before the lane is released, so the next holder sees that
                // unloading has ended.
                Volatile.Write(ref owner._unloading, 0);
            }

            owner._gate.Release();
        }
    }

    /// <summary>
    /// Serializes requests through this lifetime. Urgent waiters are strictly FIFO and are granted
    /// before all others, which are strictly FIFO among themselves. A running request yields at its
    /// yield points while any urgent waiter exists; when none waits, a yield costs only a check.
    /// </summary>
    internal sealed class RequestGate
    {
        private readonly System.Threading.Lock _lock = new();
        private readonly LinkedList<TaskCompletionSource> _urgent = [];
        private readonly LinkedList<TaskCompletionSource> _others = [];
        private bool _held;

        /// <summary>
        /// Asynchronous continuations stop a granted waiter from resuming inline inside _lock or
        /// inside Release.
        /// </summary>
        private static TaskCompletionSource Waiter() =>
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task WaitAsync(bool urgent, CancellationToken token)
        {
            LinkedListNode<TaskCompletionSource> node;
            lock (_lock)
            {
                // The token is checked under the lock, so a cancelled caller never takes a free
                // lane.
                token.ThrowIfCancellationRequested();
                if (!_held)
                {
                    _held = true;
                    return Task.CompletedTask;
                }

                node = (urgent ? _urgent : _others).AddLast(Waiter());
            }

            return WaitForAsync(node, token);
        }

        internal Task YieldAsync(CancellationToken token)
        {
            LinkedListNode<TaskCompletionSource> node;
            lock (_lock)
            {
                if (_urgent.Count == 0)
                {
                    return Task.CompletedTask;
                }

                // The yielding request goes ahead of the other non-urgent waiters, so it resumes
                // before them. _held stays true because the lane passes straight to the urgent
                // head.
                node = _others.AddFirst(Waiter());
                GrantLocked();
            }

            return WaitForAsync(node, token);
        }

        private async Task WaitForAsync(LinkedListNode<TaskCompletionSource> node, CancellationToken token)
        {
            using var _ = token.Register(() =>
            {
                lock (_lock)
                {
                    // A node with no list has already been granted or removed, so a late
                    // cancellation must not touch it.
                    if (node.List is not { } list)
                    {
                        return;
                    }

                    list.Remove(node);
                }

                // This runs outside the lock. Waiters resume asynchronously, so no continuation
                // runs while the lock is held.
                node.Value.TrySetCanceled(token);
            });
            await node.Value.Task.ConfigureAwait(false);
        }

        internal void Release()
        {
            lock (_lock)
            {
                // The lane is handed directly to the next waiter without clearing _held, so a new
                // caller cannot take it in between.
                if (!GrantLocked())
                {
                    _held = false;
                }
            }
        }

        private bool GrantLocked()
        {
            var list = _urgent.Count > 0 ? _urgent : _others;
            var first = list.First;
            if (first is null)
            {
                return false;
            }

            list.RemoveFirst();
            first.Value.TrySetResult();
            return true;
        }
    }

    /// <summary>A request lane held through a dispatch; disposing releases it to its owner.</summary>
    public sealed class ExecutionLease : IAsyncDisposable
    {
        private readonly CancellationTokenSource _linked;
        private readonly bool _urgent;
        private RequestGate? _gate;

        internal ExecutionLease(RequestGate gate, CancellationTokenSource linked, bool urgent)
        {
            _gate = gate;
            _linked = linked;
            _urgent = urgent;
        }

        /// <summary>Cancelled by the caller's token or by the model's request abort.</summary>
        public CancellationToken CancellationToken => _linked.Token;

        /// <summary>
        /// Yields to a waiting urgent request by placing this request at the head of the
        /// non-urgent waiters and waiting to be granted the lane again.
        /// </summary>
        public async ValueTask YieldAsync()
        {
            if (!_urgent && _gate is { } gate)
            {
                try
                {
                    await gate.YieldAsync(_linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation while waiting means this request no longer holds the lane.
                    // Clearing the field stops DisposeAsync from releasing a lane held by someone
                    // else.
                    _gate = null;
                    throw;
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            _linked.Dispose();
            // The exchange makes the release run once. It is skipped when a cancelled yield
            // already gave up the lane.
            Interlocked.Exchange(ref _gate, null)?.Release();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// A pack in the listing: the catalog definition with its on-disk install state, the missing
/// file if any, and the reason it is not offered if any.
/// </summary>
public sealed record TensorListedModel(TensorModelPackDefinition Definition, SetupInstallState State, string? MissingFile, string? UnsupportedReason);
