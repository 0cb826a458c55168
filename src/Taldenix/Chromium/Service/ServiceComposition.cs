/*
 * Chooses this service's platform implementations for the running operating system. It checks
 * Windows first, then macOS, and treats any other system as Linux; each call builds a new
 * instance.
 */
using Taldenix.Chromium.Service.Platform;
using Taldenix.LocalServices;

namespace Taldenix.Chromium.Service;

internal static class ServiceComposition
{
    /// <summary>
    /// Platform services for the system the service runs on.
    /// </summary>
    internal static IServicePlatform Create() =>
        OperatingSystem.IsWindows() ? new LocalServices.Platform.Windows.ServicePlatform()
        : OperatingSystem.IsMacOS() ? new LocalServices.Platform.MacOS.ServicePlatform()
        : new LocalServices.Platform.Linux.ServicePlatform();

    /// <summary>
    /// Uses the same order of checks as Create, so the two factories pick the same system.
    /// </summary>
    internal static IChromiumServicePlatform CreateChromium() =>
        OperatingSystem.IsWindows() ? new Platform.Windows.ChromiumServicePlatform()
        : OperatingSystem.IsMacOS() ? new Platform.MacOS.ChromiumServicePlatform()
        : new Platform.Linux.ChromiumServicePlatform();
}
