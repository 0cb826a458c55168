/*
 * Lets one publisher at a time signal theme catalog changes to ChangeSignal subscribers.
 * AcquirePublisher binds a Publisher to a fresh Guid. Its Publish signals only while that Guid
 * still owns the slot, and disposing it frees the slot and sends one last signal.
 */
namespace Taldenix.Agent.Host.Core.Theming;
/// <summary>Coalesces successful catalog changes to subscribers outside the registry critical section.</summary>
public sealed class ThemeNotifications : IChangeNotifier
{
    private readonly object gate = new();
    private readonly ChangeSignal changes = new(nameof(ThemeNotifications));
    private Guid? owner;
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) => changes.SubscribeAsync(callback, cancellationToken);
    public Publisher AcquirePublisher()
    {
        lock (gate) { if (owner.HasValue) throw new InvalidOperationException("Theme notifications already have a publisher."); var id = Guid.NewGuid(); owner = id; return new Publisher(this, id); }
    }
    private bool Publish(Guid id)
    {
        // The Send call runs after the lock is released, so subscribers are never signalled while
        // gate is held.
        lock (gate) { if (owner != id) return false; }
        changes.Send();
        return true;
    }
    /// <summary>
    /// A stale or repeated Dispose returns before sending, so only the owning release frees the
    /// slot and signals.
    /// </summary>
    private void Release(Guid id) { lock (gate) { if (owner != id) return; owner = null; } changes.Send(); }
    public sealed class Publisher : IDisposable
    {
        private readonly ThemeNotifications notifications;
        private readonly Guid id;
        internal Publisher(ThemeNotifications notifications, Guid id) { this.notifications = notifications; this.id = id; }
        public bool Publish() => notifications.Publish(id);
        public void Dispose() => notifications.Release(id);
    }
}
