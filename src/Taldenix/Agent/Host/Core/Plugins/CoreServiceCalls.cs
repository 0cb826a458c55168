/*
 * Tracks active core-service calls per role and fences sets of roles during handoff. TryEnter
 * admits a call to a fenced role in only three cases: the caller is already inside an active call
 * to one of the fence's roles, it replays a still-active retained call, or the generation lifetime
 * reports a startup, cleanup, readiness or handoff invocation. Each admitted call is pushed onto
 * an async-local chain. Close installs one fence for a role set, and its Drained task completes
 * once no Normal call for those roles remains, with every Leave rechecking all fences. Disposing a
 * fence removes it, cancels a pending Drained, and passes the reopened roles to the constructor
 * callback.
 */
using System.Collections.Frozen;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Stops new core-service admissions for fenced roles and signals once every
/// normal call admitted for those roles has completed.
/// </summary>
internal sealed class CoreServiceCalls(Action<FrozenSet<string>> reopened)
{
    /// <summary>
    /// Guards both active and fences; every mutation happens under this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds calls entered and not yet disposed, including parentless extensions created for
    /// retentions.
    /// </summary>
    private readonly HashSet<Call> active = [];
    private readonly Dictionary<string, Fence> fences = new(StringComparer.Ordinal);

    internal IDisposable? TryEnter(string roleId, IDisposable? retained = null)
    {
        lock (this.gate)
        {
            // Walks from the current async-local call up through its parents, keeping only the
            // calls that are still active here.
            var entered = this.Entered().ToArray();
            // A retained admission bypasses the fence only if it is a Call for the same role that
            // is still active.
            bool retainedAdmission = retained is Call replayed
                && replayed.RoleId == roleId
                && this.active.Contains(replayed);
            bool replaying = PluginGenerationLifetime.ActiveInvocations()
                .Any(invocation => invocation.Kind is PluginInvocationKind.Startup or PluginInvocationKind.Cleanup
                    or PluginInvocationKind.Readiness or PluginInvocationKind.Handoff);
            // With roles A and B fenced together, work already inside an active A call may still
            // enter B so it can finish. A fresh call to B gets null.
            if (this.fences.TryGetValue(roleId, out var fence)
                && !replaying
                && !retainedAdmission
                && !entered.Any(parent => fence.Roles.Contains(parent.RoleId)))
            {
                return null;
            }

            // Normal is false only while replaying with no Normal parent on the chain. Such calls
            // never hold a fence's drain open.
            var call = new Call(
                this,
                roleId,
                Current.Value,
                !replaying || entered.Any(parent => parent.Normal));
            this.active.Add(call);
            Current.Value = call;
            return call;
        }
    }

    internal Fence Close(IEnumerable<string> roleIds)
    {
        // Removes duplicates and sorts ordinally, so ["b", "a", "b"] becomes ["a", "b"].
        var roles = roleIds.Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (roles.Length == 0 || roles.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("A nonempty set of core roles is required.", nameof(roleIds));
        }

        lock (this.gate)
        {
            // A call inside one of the roles it would fence keeps its own Normal call active, so
            // its Drained could never complete.
            if (this.Entered().Any(call => roles.Contains(call.RoleId)))
            {
                throw new InvalidOperationException(
                    "A core service call cannot drain its own handoff. Submit through the host supervisor.");
            }

            // Every role is checked before any is added, so a partial fence is never installed.
            if (roles.Any(this.fences.ContainsKey))
            {
                throw new InvalidOperationException("A core role already has a handoff fence.");
            }

            var fence = new Fence(this, roles);
            foreach (string role in roles)
            {
                this.fences.Add(role, fence);
            }

            // Completes at once when nothing is in flight for these roles.
            this.SignalIfDrained(fence);
            return fence;
        }
    }

    private Call Extend(Call call)
    {
        lock (this.gate)
        {
            if (!this.active.Contains(call))
            {
                throw new InvalidOperationException(
                    "Only an active core service call can retain its admission.");
            }

            // The extension has no parent, so it is not on any async chain. It inherits Normal, so
            // a retained normal call keeps a fence from draining until the retention is disposed.
            var extension = new Call(this, call.RoleId, parent: null, call.Normal);
            this.active.Add(extension);
            return extension;
        }
    }

    private IEnumerable<Call> Entered()
    {
        for (var call = Current.Value; call is not null; call = call.Parent)
        {
            if (this.active.Contains(call))
            {
                yield return call;
            }
        }
    }

    private void Leave(Call call)
    {
        lock (this.gate)
        {
            this.active.Remove(call);
            // Pops the async-local value only when this call is the current one; an out-of-order
            // disposal leaves Current unchanged.
            if (ReferenceEquals(Current.Value, call))
            {
                Current.Value = call.Parent;
            }

            // Distinct is needed because a fence covering several roles appears once per role in
            // the dictionary.
            foreach (var fence in this.fences.Values.Distinct())
            {
                this.SignalIfDrained(fence);
            }
        }
    }

    private void SignalIfDrained(Fence fence)
    {
        if (!this.active.Any(call => call.Normal && fence.Roles.Contains(call.RoleId)))
        {
            // TrySetResult makes any signal after the first a no-op.
            fence.Drained.TrySetResult();
        }
    }

    private void Reopen(Fence fence)
    {
        lock (this.gate)
        {
            foreach (string role in fence.Roles)
            {
                // The reference check removes only this fence's entries.
                if (this.fences.TryGetValue(role, out var current) && ReferenceEquals(current, fence))
                {
                    this.fences.Remove(role);
                }
            }

            // Cancels waiters if the drain never finished; it has no effect once Drained has
            // completed.
            fence.Drained.TrySetCanceled();
        }

        // The callback is invoked after the lock is released.
        reopened(fence.Roles);
    }

    /// <summary>
    /// Shared by all instances; Entered filters the chain through this instance's active set.
    /// </summary>
    private static readonly AsyncLocal<Call?> Current = new();

    internal sealed class Call(
        CoreServiceCalls owner,
        string roleId,
        Call? parent,
        bool normal) : IDisposable
    {
        /// <summary>
        /// Set to null on disposal, so Leave runs at most once and Extend afterward throws
        /// ObjectDisposedException.
        /// </summary>
        private CoreServiceCalls? current = owner;

        internal string RoleId { get; } = roleId;
        internal Call? Parent { get; } = parent;
        internal bool Normal { get; } = normal;
        internal IDisposable Extend() => (Volatile.Read(ref this.current)
            ?? throw new ObjectDisposedException(nameof(Call))).Extend(this);

        public void Dispose() => Interlocked.Exchange(ref this.current, null)?.Leave(this);
    }

    internal sealed class Fence(CoreServiceCalls owner, string[] roles) : IDisposable
    {
        private CoreServiceCalls? current = owner;

        internal FrozenSet<string> Roles { get; } = roles.ToFrozenSet(StringComparer.Ordinal);
        /// <summary>
        /// True until the fence is disposed.
        /// </summary>
        internal bool IsClosed => Volatile.Read(ref this.current) is not null;
        /// <summary>
        /// Waiters resume asynchronously instead of inline while SignalIfDrained still holds the
        /// gate lock.
        /// </summary>
        internal TaskCompletionSource Drained { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        internal Task WaitForDrainAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref this.current) is null, this);
            return this.Drained.Task.WaitAsync(cancellationToken);
        }

        public void Dispose() => Interlocked.Exchange(ref this.current, null)?.Reopen(this);
    }
}
