/*
 * Tracks subscribed connection identities under one lock and moves the service through a
 * lifecycle: AwaitingSubscribers, then Active on the first subscribe, then Draining, then
 * ShutdownCompleted once CompleteShutdown is called. Draining starts when the last subscriber
 * leaves, when nobody subscribes within FirstSubscriberDeadline of startup, or when BeginDrain is
 * called. Time-based changes happen only inside a call, so callers poll Tick to notice them. Each
 * call reads the clock once and returns a SubscriberUpdate snapshot, including whether the drain
 * deadlines have passed.
 */
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// RemovedSubscribers holds only identities dropped by this call, and both deadline flags measure
/// time spent in Draining.
/// </summary>
public sealed record SubscriberUpdate(
    ServiceLifecycleState State,
    bool Succeeded,
    int SubscriberCount,
    IReadOnlyList<Guid> RemovedSubscribers,
    bool GracefulDeadlineReached,
    bool ShutdownDeadlineReached);

public sealed class SubscriberRegistry
{
    private readonly TimeProvider time;
    /// <summary>
    /// Raw TimeProvider ticks, from which the first-subscriber deadline is measured.
    /// </summary>
    private readonly long startedAt;
    private readonly HashSet<Guid> subscribers = new();
    private readonly object gate = new();
    private ServiceLifecycleState state = ServiceLifecycleState.AwaitingSubscribers;
    /// <summary>
    /// Set only by StartDrain and read only while the state is Draining.
    /// </summary>
    private long drainStartedAt;

    public SubscriberRegistry(TimeProvider? timeProvider = null, long? startupTimestamp = null)
    {
        time = timeProvider ?? TimeProvider.System;
        var now = time.GetTimestamp();
        // A future start would push the first-subscriber deadline later. A null value compares
        // false here and falls back to now.
        if (startupTimestamp > now)
        {
            throw new ArgumentOutOfRangeException(nameof(startupTimestamp));
        }

        startedAt = startupTimestamp ?? now;
    }

    public SubscriberUpdate Subscribe(Guid connectionId)
    {
        RequireIdentity(connectionId);

        lock (gate)
        {
            var now = time.GetTimestamp();
            // Advancing first means a subscribe arriving after the start-up deadline sees Draining
            // and is refused.
            var removed = Advance(now);
            if (state is ServiceLifecycleState.Draining or ServiceLifecycleState.ShutdownCompleted)
            {
                return Result(false, removed, now);
            }

            // A duplicate subscribe fails and leaves the state unchanged.
            if (!subscribers.Add(connectionId))
            {
                return Result(false, removed, now);
            }

            state = ServiceLifecycleState.Active;
            return Result(true, removed, now);
        }
    }

    public SubscriberUpdate CheckAdmission(Guid connectionId)
    {
        RequireIdentity(connectionId);
        lock (gate)
        {
            var now = time.GetTimestamp();
            var removed = Advance(now);
            // Admission succeeds only for current members and adds nobody.
            return Result(subscribers.Contains(connectionId), removed, now);
        }
    }

    public SubscriberUpdate Unsubscribe(Guid connectionId)
    {
        RequireIdentity(connectionId);
        lock (gate)
        {
            var now = time.GetTimestamp();
            var removed = Advance(now);
            var wasSubscribed = subscribers.Remove(connectionId);
            if (wasSubscribed)
            {
                removed.Add(connectionId);
            }

            // Only Active drains on empty, so an AwaitingSubscribers registry keeps waiting for
            // its start-up deadline.
            if (state == ServiceLifecycleState.Active && subscribers.Count == 0)
            {
                StartDrain(now);
            }

            return Result(wasSubscribed, removed, now);
        }
    }

    public SubscriberUpdate Tick()
    {
        lock (gate)
        {
            var now = time.GetTimestamp();
            return Result(true, Advance(now), now);
        }
    }

    public SubscriberUpdate BeginDrain()
    {
        lock (gate)
        {
            var now = time.GetTimestamp();
            // The members are copied before clearing so the update reports each dropped
            // subscriber. In Draining or ShutdownCompleted, the set is cleared but the state is
            // kept.
            var removed = subscribers.ToList();
            subscribers.Clear();
            if (state is ServiceLifecycleState.AwaitingSubscribers or ServiceLifecycleState.Active)
            {
                StartDrain(now);
            }

            return Result(true, removed, now);
        }
    }

    public SubscriberUpdate CompleteShutdown()
    {
        lock (gate)
        {
            // Completion needs Draining, so a second call throws.
            if (state != ServiceLifecycleState.Draining)
            {
                throw new InvalidOperationException("Cleanup can complete only for a draining service.");
            }

            state = ServiceLifecycleState.ShutdownCompleted;
            return Result(true, [], time.GetTimestamp());
        }
    }

    /// <summary>
    /// Always returns a new empty list, which callers extend with their own removals.
    /// </summary>
    private List<Guid> Advance(long now)
    {
        var removed = new List<Guid>();
        if ((state == ServiceLifecycleState.AwaitingSubscribers && time.GetElapsedTime(startedAt, now) >= ServiceProtocol.FirstSubscriberDeadline) ||
            (state == ServiceLifecycleState.Active && subscribers.Count == 0))
        {
            StartDrain(now);
        }

        return removed;
    }

    private void StartDrain(long now)
    {
        state = ServiceLifecycleState.Draining;
        drainStartedAt = now;
    }

    private SubscriberUpdate Result(bool succeeded, List<Guid> removed, long now)
    {
        // Outside Draining the elapsed time is zero, so both deadline flags compare zero against
        // the protocol deadlines.
        var drainingFor = state == ServiceLifecycleState.Draining
            ? time.GetElapsedTime(drainStartedAt, now)
            : TimeSpan.Zero;
        return new SubscriberUpdate(state, succeeded, subscribers.Count, removed.AsReadOnly(),
            drainingFor >= ServiceProtocol.GracefulDrainDeadline,
            drainingFor >= ServiceProtocol.ShutdownDeadline);
    }

    private static void RequireIdentity(Guid connectionId)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("A connection identity is required.", nameof(connectionId));
        }
    }
}
