using Avalonia;
using Avalonia.Controls;
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Watches the native main window through Avalonia's own window-state property.
/// </summary>
/// <remarks>
/// Every platform's minimised state is reported through <see cref="Window.WindowStateProperty"/>,
/// so this is the one implementation the desktop needs.
/// </remarks>
internal sealed class DesktopWindowState : IWindowState, IDisposable
{
    private Window? window;
    private volatile bool minimized;

    /// <inheritdoc/>
    public bool Minimized => minimized;

    /// <inheritdoc/>
    public event EventHandler? Restored;

    /// <summary>
    /// Attaches this to the main window once it exists, after which the state is read continuously.
    /// </summary>
    public void Attach(Window mainWindow)
    {
        // Only one window may be attached; attaching again throws rather than leaving a handler on
        // the first.
        if (window is not null)
        {
            throw new InvalidOperationException("The main window is already attached.");
        }

        window = mainWindow;
        mainWindow.PropertyChanged += OnPropertyChanged;
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property != Window.WindowStateProperty)
        {
            return;
        }

        bool isMinimized = args.NewValue is WindowState state && state == WindowState.Minimized;
        // Read before the write so a transition from minimised to any other state raises Restored
        // exactly once.
        bool wasMinimized = minimized;
        minimized = isMinimized;

        if (wasMinimized && !isMinimized)
        {
            Restored?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Detaches from the window, after which <see cref="Minimized"/> keeps its last observed value.
    /// </summary>
    public void Dispose()
    {
        if (window is null)
        {
            return;
        }

        window.PropertyChanged -= OnPropertyChanged;
        window = null;
    }
}
