using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>Process relaunch for platforms without a replacement mechanism; selecting it is a bug there.</summary>
internal sealed class UnsupportedApplicationRelauncher : IApplicationRelauncher
{
	public void ScheduleRelaunch(string reason)
	{
		// The reason is checked first so a null argument reports as such rather than as an
		// unsupported platform.
		ArgumentNullException.ThrowIfNull(reason);
		throw new PlatformNotSupportedException("Relaunching the application is not implemented on this operating system.");
	}
}
