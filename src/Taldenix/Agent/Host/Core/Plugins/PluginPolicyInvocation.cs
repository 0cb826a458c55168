/*
 * Holds an owner reference that Dispose clears atomically, and an optional parent link; two static
 * async-local slots each carry an invocation along the current async flow.
 */
using System.Threading;

namespace Taldenix.Agent.Host.Core.Plugins;

sealed class PluginPolicyInvocation(object owner, PluginPolicyInvocation? parent = null) : IDisposable
{
    internal static readonly AsyncLocal<PluginPolicyInvocation?> Operation = new();
    internal static readonly AsyncLocal<PluginPolicyInvocation?> Owned = new();
    private object? owner = owner;

    internal object? Owner => Volatile.Read(ref owner);
    internal PluginPolicyInvocation? Parent { get; } = parent;

    /// <summary>
    /// After Dispose, Owner reads null on every thread, and a second Dispose has no further effect.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref owner, null);
}
