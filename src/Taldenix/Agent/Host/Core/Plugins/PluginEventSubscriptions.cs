/*
 * Wraps each handler a plugin adds to a host event in a Subscription, and the Subscription's
 * Invoke is what the event actually calls. Every callback therefore passes the generation's entry
 * gate, is logged with timing, and has its exceptions caught. The gate lock guards the
 * subscription lists, the disposed flag and each Handler, so Invoke reads a handler either before
 * or after Dispose clears it. The non-generic class forwards to the generic one through
 * EventHandler<EventArgs> delegates.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

using System.Diagnostics;

using Serilog.Events;

/// <summary>Tracks one generation's event subscriptions and retires them with it.</summary>
internal sealed partial class PluginEventSubscriptions<T> : IDisposable
{
    private readonly PluginGenerationLifetime generation;
    private readonly string name;
    private readonly string publisher;
    private readonly object sender;
    private readonly Action<EventHandler<T>> subscribe;
    private readonly Action<EventHandler<T>> unsubscribe;
    private readonly Func<T, Guid?>? projectId;
    private readonly object gate = new();
    private readonly List<Subscription> subscriptions = [];
    /// <summary>
    /// Subscriptions already taken off the event, held weakly so Dispose can still clear their
    /// handlers without keeping them alive.
    /// </summary>
    private readonly List<WeakReference<Subscription>> removed = [];
    private bool disposed;

    internal PluginEventSubscriptions(
        PluginGenerationLifetime generation,
        string name,
        string publisher,
        object sender,
        Action<EventHandler<T>> subscribe,
        Action<EventHandler<T>> unsubscribe,
        Func<T, Guid?>? projectId = null)
    {
        this.generation = generation;
        this.name = name;
        this.publisher = publisher;
        this.sender = sender;
        this.subscribe = subscribe;
        this.unsubscribe = unsubscribe;
        this.projectId = projectId;
        generation.OwnSubscription(this);
    }

    internal void Add(EventHandler<T> handler)
    {
        if (handler is null)
            return;
        lock (this.gate)
        {
            this.generation.ThrowIfFenced();
            // The fence check runs first, so a fenced generation reports the fence even after
            // Dispose.
            ObjectDisposedException.ThrowIf(this.disposed, this);

            // Pruning dead weak references here keeps the removed list from growing across
            // Add/Remove cycles.
            this.removed.RemoveAll(reference => !reference.TryGetTarget(out _));
            // Each element of a multicast handler gets its own Subscription and subscribe call, so
            // adding A+B yields two entries, A then B.
            foreach (var target in handler.GetInvocationList().Cast<EventHandler<T>>())
            {
                var subscription = new Subscription(this, target);
                this.subscribe(subscription.Invoke);
                this.subscriptions.Add(subscription);
            }
        }
        this.generation.Record(LogEventLevel.Debug, this.name, this.publisher,
            "Subscribe", "Added");
    }

    internal void Remove(EventHandler<T> handler)
    {
        if (handler is null)
            return;
        var targets = handler.GetInvocationList();
        var removed = false;
        lock (this.gate)
        {
            // Looks for the invocation list as a contiguous run, trying the latest start first, so
            // the most recent match is removed. For example, with [A,B,A,B] and targets A+B, start
            // begins at 2 and removes entries 2 and 3. If there are more targets than
            // subscriptions, start is negative, the loop never runs and the outcome is Missing.
            for (var start = this.subscriptions.Count - targets.Length; start >= 0; start--)
            {
                var matched = true;
                for (var i = 0; matched && i < targets.Length; i++)
                    matched = targets[i].Equals(this.subscriptions[start + i].Handler);
                if (!matched)
                    continue;

                for (var i = 0; i < targets.Length; i++)
                {
                    var subscription = this.subscriptions[start + i];
                    this.unsubscribe(subscription.Invoke);
                    // A raise that captured the earlier event delegate may still call this Invoke
                    // after removal, so Dispose needs to reach it.
                    this.removed.Add(new(subscription));
                }
                this.subscriptions.RemoveRange(start, targets.Length);
                removed = true;
                break;
            }
        }
        this.generation.Record(LogEventLevel.Debug, this.name, this.publisher,
            "Unsubscribe", removed ? "Removed" : "Missing");
    }

    public void Dispose()
    {
        lock (this.gate)
        {
            if (this.disposed)
                return;
            this.disposed = true;
            foreach (var subscription in this.subscriptions)
            {
                this.unsubscribe(subscription.Invoke);
                // Clearing Handler under the gate means any later Invoke, even from a raise
                // already in flight, finds nothing to call.
                subscription.Handler = null;
            }
            this.subscriptions.Clear();
            foreach (var reference in this.removed)
            {
                if (reference.TryGetTarget(out var subscription))
                    subscription.Handler = null;
            }
            this.removed.Clear();
        }
        this.generation.Record(LogEventLevel.Debug, this.name, this.publisher,
            "Detach", "Retired");
    }

    private sealed partial class Subscription
    {
        private PluginEventSubscriptions<T> owner;

        internal Subscription(PluginEventSubscriptions<T> owner, EventHandler<T> handler)
        {
            this.owner = owner;
            Handler = handler;
        }

        internal EventHandler<T>? Handler { get; set; }

        /// <summary>
        /// The event's own sender is ignored; the handler always receives the owner's configured
        /// sender.
        /// </summary>
        internal void Invoke(object? ignoredSender, T args)
        {
            PluginGenerationLifetime.Invocation? invocation;
            EventHandler<T>? handler;
            lock (this.owner.gate)
            {
                handler = null;
                // Entry and the Handler read share the gate with Dispose, so a retired
                // subscription cannot hand out its handler.
                if (this.owner.generation.TryEnter(PluginInvocationKind.Callback, out invocation))
                    handler = this.Handler;
            }
            // A refused entry is logged at Verbose and the handler is not called.
            if (invocation is null)
            {
                this.owner.generation.Record(LogEventLevel.Verbose, this.owner.name, this.owner.publisher,
                    "Entry", "Skipped");
                return;
            }

            using (invocation)
            {
                if (handler is null)
                    return;

                var started = Stopwatch.GetTimestamp();
                var context = this.owner.projectId?.Invoke(args);
                var outcome = "Completed";
                this.owner.generation.Record(LogEventLevel.Verbose, this.owner.name, this.owner.publisher,
                    "Entry", "Entered", invocation.Id, projectId: context);
                // Handler exceptions are logged as Failed and swallowed, so they do not propagate
                // into the publisher's raise.
                try
                {
                    handler(this.owner.sender, args);
                }
                catch (Exception exception)
                {
                    outcome = "Failed";
                    this.owner.generation.Record(LogEventLevel.Error, this.owner.name, this.owner.publisher,
                        "Callback", outcome, invocation.Id, error: exception, projectId: context);
                }
                finally
                {
                    this.owner.generation.Record(LogEventLevel.Verbose, this.owner.name, this.owner.publisher,
                        "Exit", outcome, invocation.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                        projectId: context);
                }
            }
        }
    }
}

/// <summary>Adapts the non-generic event-handler shape to the same owned subscriptions.</summary>
internal sealed class PluginEventSubscriptions : IDisposable
{
    private readonly PluginEventSubscriptions<EventArgs> subscriptions;

    internal PluginEventSubscriptions(
        PluginGenerationLifetime generation,
        string name,
        string publisher,
        object sender,
        Action<EventHandler> subscribe,
        Action<EventHandler> unsubscribe)
    {
        // These lambdas rebuild an EventHandler from the same method and target, so the delegate
        // given to unsubscribe equals the one given to subscribe.
        this.subscriptions = new(
            generation,
            name,
            publisher,
            sender,
            handler => subscribe(handler.Method.CreateDelegate<EventHandler>(handler.Target)),
            handler => unsubscribe(handler.Method.CreateDelegate<EventHandler>(handler.Target)));
    }

    internal void Add(EventHandler? handler) => this.subscriptions.Add(Adapt(handler)!);

    internal void Remove(EventHandler? handler) => this.subscriptions.Remove(Adapt(handler)!);

    public void Dispose() => this.subscriptions.Dispose();

    private static EventHandler<EventArgs>? Adapt(EventHandler? handlers)
    {
        if (handlers is null)
            return null;
        EventHandler<EventArgs>? adapted = null;
        // Each target is rebuilt as EventHandler<EventArgs> in invocation order, so the generic
        // Remove can match the run by delegate equality.
        foreach (var handler in handlers.GetInvocationList())
            adapted += handler.Method.CreateDelegate<EventHandler<EventArgs>>(handler.Target);
        return adapted;
    }
}
