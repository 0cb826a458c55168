using Taldenix.Agent.Sdk;


namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Native transport selected by the implemented operating system. The no-op
/// transport is the portable terminal outcome.
/// </summary>
public interface ISystemNotificationTransport
{
    /// <summary>
    /// Delivers a notification through the operating system and reports the result.
    /// </summary>
    Task<NotificationResult> NotifyAsync(
        SystemNotification notification,
        CancellationToken cancellationToken = default);
}
