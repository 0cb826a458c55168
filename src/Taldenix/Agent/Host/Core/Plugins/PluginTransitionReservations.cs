/*
 * Serializes plugin transitions by reserving keys built from plugin family IDs and, for core
 * callers, host role IDs, and returning a lease whose disposal frees them. All set access happens
 * under one lock. Waiters in the async path wait on a shared signal that is completed and replaced
 * on every release or quarantine, then check again. Quarantined keys are never removed, so any
 * later acquisition touching them throws (async) or returns null (try).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class PluginTransitionReservations
{
    private readonly object gate = new();
    private readonly HashSet<ReservationKey> reserved = [];
    private readonly HashSet<ReservationKey> quarantined = [];
    /// <summary>
    /// Waiters take this task under the lock, so a release that happens after they check but before
    /// they await still completes the task they hold.
    /// </summary>
    private TaskCompletionSource changed = NewSignal();

    public ValueTask<IDisposable> AcquireAsync(
        IEnumerable<string> familyIds,
        CancellationToken cancellationToken = default)
    {
        // The public path reserves families only; role keys are reachable only through the
        // internal core overloads.
        return AcquireKeysAsync(Keys(familyIds, []), cancellationToken);
    }

    internal ValueTask<IDisposable> AcquireCoreAsync(
        IEnumerable<string> familyIds,
        IEnumerable<string> roleIds,
        CancellationToken cancellationToken = default)
    {
        return AcquireKeysAsync(Keys(familyIds, roleIds), cancellationToken);
    }

    private async ValueTask<IDisposable> AcquireKeysAsync(ReservationKey[] families,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            Task wait;
            lock (gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Quarantine is checked before reservation, so a waiter on a quarantined key fails
                // instead of waiting for a release that cannot help.
                if (families.Any(quarantined.Contains))
                    throw new PluginTransitionQuarantinedException();

                if (!families.Any(reserved.Contains))
                    return Claim(families);

                wait = changed.Task;
            }

            // After waking, the loop checks again because another waiter may have claimed an
            // overlapping key first; cancellation surfaces as OperationCanceledException.
            await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public IDisposable? TryAcquire(IEnumerable<string> familyIds)
        => TryAcquireKeys(Keys(familyIds, []));

    internal IDisposable? TryAcquireCore(IEnumerable<string> familyIds,
        IEnumerable<string> roleIds)
        => TryAcquireKeys(Keys(familyIds, roleIds));

    private Lease? TryAcquireKeys(ReservationKey[] keys)
    {
        lock (gate)
        {
            // Null does not say whether a key was reserved or quarantined.
            return keys.Any(key => reserved.Contains(key) || quarantined.Contains(key))
                ? null
                : Claim(keys);
        }
    }

    internal void QuarantineCore(IEnumerable<string> familyIds,
        IEnumerable<string> roleIds)
    {
        var keys = Keys(familyIds, roleIds);
        TaskCompletionSource completed;
        lock (gate)
        {
            // Existing leases on these keys still release normally, but the keys stay blocked
            // afterwards.
            quarantined.UnionWith(keys);
            completed = changed;
            changed = NewSignal();
        }

        // Completed outside the lock; the asynchronous-continuation option keeps awakened waiters
        // from running inline on this thread.
        _ = completed.TrySetResult();
    }

    private Lease Claim(ReservationKey[] families)
    {
        // All-or-nothing: callers verified under the same lock that no key is held.
        reserved.UnionWith(families);
        return new Lease(this, families);
    }

    private void Release(ReservationKey[] families)
    {
        TaskCompletionSource completed;
        lock (gate)
        {
            reserved.ExceptWith(families);
            completed = changed;
            changed = NewSignal();
        }

        _ = completed.TrySetResult();
    }

    private static ReservationKey[] Keys(IEnumerable<string> familyIds,
        IEnumerable<string> roleIds)
    {
        ArgumentNullException.ThrowIfNull(familyIds);
        ArgumentNullException.ThrowIfNull(roleIds);
        // Deduplicated and ordinally sorted, e.g. ["b","a","b"] becomes ["a","b"], so duplicate
        // IDs in one request cannot block themselves.
        var families = familyIds.Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (families.Any(id => !PluginIdSyntax.IsValid(id)))
            throw new ArgumentException(
                "Reservations require plugin or extension family IDs.",
                nameof(familyIds));
        var roles = roleIds.Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (roles.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException(
                "Core reservations require nonempty host role IDs.",
                nameof(roleIds));
        List<ReservationKey> keys = [];
        keys.AddRange(families.Select(id => new ReservationKey(false, id)));
        keys.AddRange(roles.Select(id => new ReservationKey(true, id)));
        return keys.ToArray();
    }

    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The Role flag keeps a family and a role with the same ID as distinct keys.
    /// </summary>
    private readonly record struct ReservationKey(bool Role, string Id);

    private sealed class Lease(PluginTransitionReservations owner,
        ReservationKey[] families) : IDisposable
    {
        private PluginTransitionReservations? current = owner;

        public void Dispose()
        {
            // Exchanging to null makes Dispose idempotent, even when called concurrently, so keys
            // are released at most once.
            Interlocked.Exchange(ref current, null)?.Release(families);
        }
    }
}

public sealed class PluginTransitionQuarantinedException : InvalidOperationException
{
    public PluginTransitionQuarantinedException()
        : base("A provider in this transition could not release its work. Restart the application before replacing it.")
    {
    }
}
