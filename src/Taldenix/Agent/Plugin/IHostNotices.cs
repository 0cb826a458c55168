namespace Taldenix.Agent.Plugin;

/// <summary>
/// Gives plugins access to the notices the host shows: it waits whichever window is open when one arrives and shows it then,
/// so a plugin that needs to show one does not.
/// </summary>
public interface IHostNotices
{
    /// <summary>
    /// Every notice the host has not shown is gone by then; each one arriving afterwards waits until the host is awake enough to
    /// show it (held at the start if the host is shutting down), and <paramref name="shown"/> is never called until then.
    /// Dispose to stop receiving notices; the caller owns <paramref name="cancellationToken"/> and cancels it after
    /// new subscriptions should stop, besides awaiting the returned value per the overload.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeAsync( Func<HostNotice, CancellationToken, ValueTask> shown,
        CancellationToken cancellationToken = default );
}
