using System.Threading;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Tracks whether the host application is the frontmost application, and signals each time it regains focus.
/// </summary>
public sealed class ApplicationFocus
{
    /// <summary>
    /// Starts as frontmost, so a first focused report does not count as a regain.
    /// </summary>
    private int frontmost = 1;

    /// <summary>Gets whether the host application is currently the frontmost application.</summary>
    public bool IsFrontmost => Volatile.Read(ref frontmost) == 1;

    /// <summary>Raised each time focus is regained — the host was not frontmost and now is.</summary>
    public event EventHandler? Regained;

    /// <summary>
    /// Records a focus change reported by the host. A focused report while not frontmost is a regain and raises
    /// <see cref="Regained"/>; a repeated focused report while already frontmost is not.
    /// </summary>
    /// <param name="focused">Whether the host is now frontmost.</param>
    public void Report(bool focused)
    {
        // The exchange reads and writes the flag atomically, so of two racing focused reports only
        // one sees the old 0 and raises the event once.
        if (Interlocked.Exchange(ref this.frontmost, focused ? 1 : 0) == 0 && focused)
        {
            this.Regained?.Invoke(this, EventArgs.Empty);
        }
    }
}
