namespace Taldenix.Agent.Host.Core;

/// <summary>Whether the main window is minimized, and when it is restored.</summary>
public interface IWindowState
{
    /// <summary>
    /// Restored is raised when the window leaves the minimized state.
    /// </summary>
    bool Minimized { get; }

    event EventHandler? Restored;
}
