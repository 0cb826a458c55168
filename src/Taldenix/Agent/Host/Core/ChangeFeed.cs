using Serilog;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Delivers one immutable payload to every current subscription in order.
/// Closing owns final shutdown and drain. A subscription owns its own
/// retirement and may use the same drain without closing the whole feed.
/// </summary>
/// <remarks>
/// Unlike <see cref="ChangeObservation"/> (one callback over several notifiers,
/// lazy first start), a feed fans each published value out to many subscribers.
/// </remarks>
public sealed class ChangeFeed<T>
{
    private readonly string eventName;
    private readonly string publisher;
    private readonly ILogger? logger;
    private bool closed;
    private readonly object gate = new();
    /// <summary>
    /// Replaced wholesale under the gate, never mutated, so SendAsync can read a snapshot without
    /// locking.
    /// </summary>
    private Subscription[] subscriptions = [];
    private readonly HashSet<Delivery> deliveries = [];
    private readonly HashSet<Task> cancellations = [];
    /// <summary>
    /// Chains nested deliveries through Parent so a callback that publishes can be traced back to
    /// its own delivery.
    /// </summary>
    private readonly AsyncLocal<Delivery?> currentDelivery = new();
    private readonly TaskCompletionSource closeCompleted = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Publisher name and its logger; the feed records one event per delivery
    /// and publishing attempt on behalf of the publisher.</summary>
    public ChangeFeed(string eventName, string publisher, ILogger? logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        ArgumentException.ThrowIfNullOrWhiteSpace(publisher);
        this.eventName = eventName;
        this.publisher = publisher;
        this.logger = logger;
    }

    /// <summary>Attaches a callback. Disposing the returned subscription detaches it
    /// first and cancels its lifetime; callbacks get a token cancelled on detach.</summary>
    public ValueTask<IChangeSubscription> SubscribeAsync(
        Func<T, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();
        var subscription = new Subscription(this, callback);
        lock (gate)
        {
            // Subscribing after close throws instead of attaching a subscriber nothing would ever
            // detach.
            ObjectDisposedException.ThrowIf(closed, this);
            subscriptions = [.. subscriptions, subscription];
        }
        return ValueTask.FromResult<IChangeSubscription>(subscription);
    }

    /// <summary>Detaches every subscription and cancels its lifetime; <see cref="SendAsync"/>
    /// reaches no subscriber once closed. Resolves once every subscription has detached;
    /// <see cref="WaitForClosedDrainAsync"/> awaits the callbacks still running.</summary>
    public async ValueTask CloseAsync()
    {
        Subscription[] current;
        lock (gate)
        {
            // A second close returns at once, without waiting for the first close to finish.
            if (closed) return;
            closed = true;
            current = subscriptions;
        }
        List<Exception> failures = [];
        try
        {
            foreach (var subscription in current)
            {
                try
                {
                    // Each subscription is disposed even if an earlier one fails; all failures are
                    // reported together afterwards.
                    await subscription.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    failures.Add(error);
                }
            }
            if (failures.Count > 0)
                throw new AggregateException("Change-feed subscription cleanup failed.", failures);
        }
        finally
        {
            // Completion is signalled even when cleanup throws, so the drain cannot wait forever
            // on a failed close.
            closeCompleted.TrySetResult();
        }
    }

    /// <summary>Resolves once every callback completed after <see cref="CloseAsync"/>.
    /// Re-entrant callbacks and an uncancelled close deadlock by design — the same
    /// peer obligation as <see cref="ChangeObservation"/> and session retirement.</summary>
    internal Task WaitForClosedDrainAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!closed) throw new InvalidOperationException("The change feed must close before its final drain.");
            ThrowIfDrainReentrant();
            // The set is snapshotted under the gate; a delivery that was already past its closed
            // check when close ran, but registers only after this snapshot, is not awaited.
            return Task.WhenAll([.. deliveries.Select(delivery => delivery.Completion.Task), .. cancellations, closeCompleted.Task])
                .WaitAsync(cancellationToken);
        }
    }

    internal void ThrowIfDrainReentrant()
    {
        lock (gate)
        {
            // The whole parent chain is checked, so a callback started by a publish inside another
            // callback is also refused.
            for (var delivery = currentDelivery.Value; delivery is not null; delivery = delivery.Parent)
            {
                if (deliveries.Contains(delivery) || delivery.Subscription.DisposalInProgress)
                {
                    throw new InvalidOperationException(
                        "A change-feed callback cannot wait for its own retirement.");
                }
            }
        }
    }

    /// <summary>Records a <c>Publish</c> event, then starts each current subscription's
    /// callback in subscription order; Send returns once every callback has started,
    /// not when it finishes.</summary>
    public Task SendAsync(T value, Guid? sessionId = null)
    {
        // Subscriptions attached after this read miss this value; those detached afterwards are
        // skipped inside DeliverAsync.
        var snapshot = Volatile.Read(ref subscriptions);
        HostEvents.Record(logger, Serilog.Events.LogEventLevel.Verbose, eventName, publisher, sessionId, "Publish", "Published", null, null, null);
        // Callbacks are invoked on their own executions of the default context, never
        // on the publisher's captured state.
        var parent = currentDelivery.Value;
        for (var index = 0; index < snapshot.Length; index++)
        {
            var subscription = snapshot[index];
            var position = index;
            // Deliveries run under a clean context, so the publisher's async-local values,
            // including currentDelivery, do not leak in; the parent is passed explicitly instead.
            System.Threading.ExecutionContext.Run(
                DefaultExecutionContext.Value,
                _ => _ = DeliverAsync(subscription, value, position, sessionId, parent),
                null);
        }
        return Task.CompletedTask;
    }

    private async Task DeliverAsync(
        Subscription subscription,
        T value,
        int index,
        Guid? sessionId,
        Delivery? parent)
    {
        Delivery delivery;
        lock (gate)
        {
            // Checked under the gate, so no delivery registers after close or after detach has
            // begun.
            if (closed || subscription.IsDisposed) return;
            delivery = new Delivery(subscription, parent);
            deliveries.Add(delivery);
        }
        // This sets the value only inside this delivery's own async flow, not in the publisher's.
        currentDelivery.Value = delivery;
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var outcome = "Completed";
        try
        {
            // The delivery context supplies the tree position and, for session
            // publications, the session identity.
            HostEvents.Record(logger, Serilog.Events.LogEventLevel.Verbose, eventName, publisher, sessionId, "Entry", "Entered", index, null, null);
            await subscription.InvokeAsync(value).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (subscription.IsDisposed)
        {
            outcome = "Cancelled";
            // Detaching is the delivery's cooperative cancellation.
            return;
        }
        catch (Exception error)
        {
            outcome = "Failed";
            HostEvents.Record(logger, Serilog.Events.LogEventLevel.Error, eventName, publisher,
                sessionId, "Callback", outcome, index, null, LiveDiagnostics.ExceptionText(error));
        }
        finally
        {
            // Exit is the delivery's terminal event: it fires on every structured
            // completion, including when Entry itself failed to record.
            try
            {
                HostEvents.Record(logger, Serilog.Events.LogEventLevel.Verbose, eventName, publisher,
                    sessionId, "Exit", outcome, index,
                    System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds, null);
            }
            finally
            {
                // The delivery is removed and completed even if the Exit record throws, so drains
                // never hang on it.
                currentDelivery.Value = delivery.Parent;
                lock (gate)
                {
                    deliveries.Remove(delivery);
                    delivery.Completion.TrySetResult();
                }
            }
        }
    }

    private sealed class Delivery(
        Subscription subscription,
        Delivery? parent)
    {
        internal Subscription Subscription { get; } = subscription;
        internal Delivery? Parent { get; } = parent;
        internal TaskCompletionSource Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Subscription(
        ChangeFeed<T> owner,
        Func<T, CancellationToken, ValueTask> callback)
        : IChangeSubscription
    {
        /// <summary>
        /// These fields are not readonly, so they can be reassigned without changing the
        /// primary-constructor parameters.
        /// </summary>
        private ChangeFeed<T> owner = owner;
        private Func<T, CancellationToken, ValueTask> callback = callback;
        private readonly CancellationTokenSource lifetime = new();
        private int disposed;
        private readonly TaskCompletionSource cancellationCompleted = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        internal bool DisposalInProgress => IsDisposed && !cancellationCompleted.Task.IsCompleted;

        internal bool IsDisposed => Volatile.Read(ref disposed) != 0;

        /// <summary>
        /// Checked again at invoke time, so a subscription detached after the delivery registered
        /// does not run its callback.
        /// </summary>
        internal ValueTask InvokeAsync(T value) =>
            IsDisposed ? ValueTask.CompletedTask : callback(value, lifetime.Token);

        public Task WaitForClosedDrainAsync(CancellationToken cancellationToken = default)
        {
            lock (owner.gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsDisposed)
                    throw new InvalidOperationException("The subscription must detach before its final drain.");
                ThrowIfDrainReentrant();
                // Only this subscription's deliveries are awaited, so one subscriber can retire
                // without waiting on the others.
                return Task.WhenAll([
                    .. owner.deliveries.Where(delivery => ReferenceEquals(delivery.Subscription, this)).Select(delivery => delivery.Completion.Task),
                    cancellationCompleted.Task,
                ]).WaitAsync(cancellationToken);
            }
        }

        public void ThrowIfDrainReentrant()
        {
            lock (owner.gate)
            {
                for (var delivery = owner.currentDelivery.Value; delivery is not null; delivery = delivery.Parent)
                {
                    if (ReferenceEquals(delivery.Subscription, this)
                        && (owner.deliveries.Contains(delivery) || DisposalInProgress))
                    {
                        throw new InvalidOperationException(
                            "A subscription callback cannot wait for its own retirement.");
                    }
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            lock (owner.gate)
            {
                // The exchange is under the gate, so disposal is idempotent and concurrent
                // disposers see the first one's bookkeeping.
                if (Interlocked.Exchange(ref disposed, 1) != 0) return;
                owner.subscriptions = owner.subscriptions.Where(item => !ReferenceEquals(item, this)).ToArray();
                // Registered before cancellation so a feed drain also waits for the callbacks this
                // cancel triggers.
                owner.cancellations.Add(cancellationCompleted.Task);
            }
            try
            {
                await lifetime.CancelAsync().ConfigureAwait(false);
            }
            finally
            {
                lock (owner.gate)
                {
                    owner.cancellations.Remove(cancellationCompleted.Task);
                    cancellationCompleted.TrySetResult();
                }
            }
        }
    }
}

// The execution context of a fresh background thread, free of any caller's
// async-local state; deliveries run under it.
internal static class DefaultExecutionContext
{
    internal static readonly System.Threading.ExecutionContext Value = Capture();

    private static System.Threading.ExecutionContext Capture()
    {
        System.Threading.ExecutionContext? captured = null;
        // A new thread starts with the default context, so capturing from it yields a context with
        // no inherited async-locals.
        var thread = new Thread(() => captured = System.Threading.ExecutionContext.Capture())
        {
            IsBackground = true,
            Name = "DefaultExecutionContext",
        };
        // UnsafeStart does not flow the caller's context into the thread.
        thread.UnsafeStart();
        thread.Join();
        return captured ?? throw new InvalidOperationException(
            "The default execution context could not be captured.");
    }
}
