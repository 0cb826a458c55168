using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Presents an already resolved toast through the user-visible UI port.
/// Implementations own layout, lifetime, and their own UI synchronization.
/// </summary>
public interface IToastNotificationPresenter
{
    /// <summary>
    /// Shows the toast on screen.
    /// </summary>
    Task PresentAsync(ToastNotification notification, CancellationToken cancellationToken);
}
