using Avalonia.Threading;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Delivers diagnostic callbacks through the same Avalonia dispatcher queue used by shell commands.
/// </summary>
/// <remarks>
/// The probe posts at <see cref="DispatcherPriority.Send"/>, so the callback runs as soon as the
/// message loop is free, and never while that loop is blocked.
/// </remarks>
internal sealed class DispatcherUiThreadProbe : IUiThreadProbe
{
    /// <inheritdoc />
    public void Post(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);

        // Send is Avalonia's highest dispatcher priority, so the callback jumps the queue but
        // still waits for the current UI work to return.
        Dispatcher.UIThread.Post(callback, DispatcherPriority.Send);
    }
}
