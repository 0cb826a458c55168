/*
 * Holds, per role, the dock surface that a provider generation has staged, and notifies
 * subscribers after each change. Stage validates its arguments and records the staging under a
 * lock, then signals outside that lock. Staged reads the latest entry for a role under the same
 * lock.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class CoreDockMounts : IChangeNotifier
{
    private readonly object gate = new();
    private readonly ChangeSignal changes = new(nameof(CoreDockMounts));
    private ImmutableDictionary<string, CoreDockStaging> staged = ImmutableDictionary<string, CoreDockStaging>.Empty;

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) => changes.SubscribeAsync(callback, cancellationToken);

    public void Stage(CoreReadinessContext context, string roleId, string surfaceId)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(surfaceId);
        // Only the two named roles are accepted, and only when the context's own role set contains
        // them; any other role throws ArgumentException.
        if ((roleId != "core.navigation" && roleId != "core.conversation") ||
            !context.Roles.Contains(roleId))
        {
            throw new ArgumentException(
                "Only this provider's core.navigation or core.conversation role has a fixed dock.",
                nameof(roleId));
        }
        // SetItem replaces an earlier staging for the same role, so the last Stage call wins, and
        // the change signal is sent after the lock has been released.
        lock (gate) staged = staged.SetItem(roleId, new CoreDockStaging(context.GenerationId, surfaceId));
        changes.Send();
    }

    internal CoreDockStaging? Staged(string roleId)
    {
        // Returns null when the role has never been staged.
        lock (gate) return staged.GetValueOrDefault(roleId);
    }
}

internal sealed record CoreDockStaging(Guid GenerationId, string SurfaceId);
