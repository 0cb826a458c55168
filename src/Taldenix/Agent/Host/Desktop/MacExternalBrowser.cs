/*
 * Opens http, https and mailto addresses outside the application by handing their absolute form to
 * the macOS open command.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>Opens external addresses through the macOS open command.</summary>
internal sealed class MacExternalBrowser : IExternalBrowser, IExternalOpen
{
    public bool CanOpenWithoutScreen => true;
    /// <summary>
    /// Callers that omit the flag pass giveScreen as true.
    /// </summary>
    public Task OpenAsync(Uri address, CancellationToken cancellationToken = default) => OpenAsync(address, true, cancellationToken);
    public Task OpenAsync(Uri address, bool giveScreen, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (!Opens(address)) throw new ArgumentException("Only absolute http, https or mailto addresses open outside the application.", nameof(address));
        return Platform.MacOpenCommand.RunAsync([address.AbsoluteUri], giveScreen, "The browser could not open the page", cancellationToken);
    }
    internal static bool Opens(Uri address) => address.IsAbsoluteUri && address.Scheme is "http" or "https" or "mailto";
}
