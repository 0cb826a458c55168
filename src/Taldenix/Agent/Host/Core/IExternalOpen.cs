namespace Taldenix.Agent.Host.Core;

/// <summary>Opens an address in an external application.</summary>
public interface IExternalOpen
{
    /// <summary>
    /// Whether opening can happen without giving the screen to the other application.
    /// </summary>
    bool CanOpenWithoutScreen { get; }

    /// <summary>
    /// giveScreen chooses whether the opened application takes the foreground.
    /// </summary>
    Task OpenAsync(Uri address, bool giveScreen, CancellationToken cancellationToken = default);
}
