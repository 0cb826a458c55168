using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Routes every notification of the host and its plugins. A toast becomes a <see cref="HostNotice"/>
/// for whoever shows notices (the subscribers of <see cref="IHostNotices"/>); a system notification
/// goes to the operating system through the platform's transport.
/// </summary>
public sealed class NotificationRouter(ISystemNotificationTransport system) : INotifier
{
    private readonly Lock gate = new();
    private readonly List<Func<HostNotice, CancellationToken, ValueTask>> shown = [];

    /// <summary>A notification of the host itself.</summary>
    public Task<NotificationResult> NotifyAsync(Notification notification, CancellationToken cancellationToken = default)
        => NotifyAsync(notification, string.Empty, cancellationToken);

    /// <summary>A notification on behalf of <paramref name="featureId"/>, the plugin that raised it.</summary>
    public async Task<NotificationResult> NotifyAsync(Notification notification, string featureId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notification);
        cancellationToken.ThrowIfCancellationRequested();
        switch (notification)
        {
            case SystemNotification posted:
                return await system.NotifyAsync(posted, cancellationToken).ConfigureAwait(false);
            case ToastNotification toast:
                Func<HostNotice, CancellationToken, ValueTask>[] targets;
                lock (gate) targets = [.. shown];
                if (targets.Length == 0)
                    return new NotificationResult(NotificationStatus.Unavailable, "Nothing shows notices yet.");
                var notice = new HostNotice(toast.Title, toast.Body, toast.Level, featureId ?? string.Empty);
                var failed = 0;
                foreach (var target in targets)
                {
                    try
                    {
                        await target(notice, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        failed++;
                        Serilog.Log.Warning(error, "A notice subscriber failed on {Title}", toast.Title);
                    }
                }
                return failed == targets.Length
                    ? new NotificationResult(NotificationStatus.Failed, "No subscriber showed the notice.")
                    : new NotificationResult(NotificationStatus.Delivered);
            default:
                return new NotificationResult(NotificationStatus.Unsupported, notification.GetType().Name + " is not a kind of notification the host shows.");
        }
    }

    /// <summary>Receives every toast from now on, until the returned value is disposed.</summary>
    public ValueTask<IAsyncDisposable> SubscribeNoticesAsync(Func<HostNotice, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate) shown.Add(callback);
        return ValueTask.FromResult<IAsyncDisposable>(new Subscription(this, callback));
    }

    private sealed class Subscription(NotificationRouter owner, Func<HostNotice, CancellationToken, ValueTask> callback) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            lock (owner.gate) owner.shown.Remove(callback);
            return ValueTask.CompletedTask;
        }
    }
}
