namespace Taldenix.Agent.Host.Core;

/// <summary>Shows a count on the application's dock or taskbar icon.</summary>
public interface IDockBadge
{
    /// <summary>
    /// Displays the given count on the dock or taskbar icon.
    /// </summary>
    void Show(int count);
}
