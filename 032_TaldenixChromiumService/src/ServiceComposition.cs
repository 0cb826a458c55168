using Taldenix.Chromium.Service.Platform;
using Taldenix.Chromium.Service.Platform.MacOS;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Platform.MacOS;

namespace Taldenix.Chromium.Service;

internal static class ServiceComposition
{
    /// <summary>
    /// Platform services for macOS, where this service runs.
    /// </summary>
    internal static IServicePlatform Create() => new ServicePlatform();

    internal static IChromiumServicePlatform CreateChromium()
    {
        return new ChromiumServicePlatform();
    }
}
