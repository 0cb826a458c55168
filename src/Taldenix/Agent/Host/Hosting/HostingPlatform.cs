namespace Taldenix.Agent.Host.Hosting;

/// <summary>The hosting seams of a running host: the platform-backed host environment and the live platform-service helper
/// the host's own process runs inline, both resolved once for the current operating system.</summary>
public static class HostingPlatform
{
	/// <summary>The host environment of the current operating system.</summary>
	public static IHostPlatform CreateHostPlatform() => new PosixHostPlatform();

	/// <summary>The live helper seam set of the current operating system, carrying its terminal attach, relauncher, host
	/// installer, and shell dialog.</summary>
	public static HelperPlatform CreateHelperPlatform() => new(new PosixTerminalAttach(), new MacOsRelauncher(), new MacOsHostInstaller(), new UnsupportedShellDialog());
}
