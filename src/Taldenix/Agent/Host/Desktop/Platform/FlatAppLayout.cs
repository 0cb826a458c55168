using System.IO;
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>A shell layout with everything beside the executable: the Python runtime, bundled plugins and extensions, the window icon, and the extension and engine hosts.</summary>
internal sealed class FlatAppLayout : IAppLayout
{
	internal FlatAppLayout(string executableDirectory, string iconName, string executableSuffix)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(executableDirectory);
		ArgumentException.ThrowIfNullOrWhiteSpace(iconName);
		ArgumentNullException.ThrowIfNull(executableSuffix);
		// The root is made absolute and trailing separators are trimmed so every derived path is
		// built from one consistent form.
		var applicationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableDirectory));
		ApplicationRoot = applicationRoot;
		PythonSdk = Path.Combine(applicationRoot, "python");
		BundledPluginsRoot = Path.Combine(applicationRoot, "plugins");
		BundledExtensionsRoot = Path.Combine(applicationRoot, "extensions");
		WindowIcon = Path.Combine(applicationRoot, iconName);
		// executableSuffix may be empty; it is appended as given, so a caller passes something
		// like ".exe" where the platform needs it.
		ExtensionHostExecutable = Path.Combine(applicationRoot, $"Taldenix.Agent.Host.ExtensionHost{executableSuffix}");
		EngineHostExecutable = Path.Combine(applicationRoot, $"Taldenix.Agent.Host.EngineHost{executableSuffix}");
	}

	public string ApplicationRoot { get; }

	public string PythonSdk { get; }

	public string BundledPluginsRoot { get; }

	public string BundledExtensionsRoot { get; }

	public string WindowIcon { get; }

	public string ExtensionHostExecutable { get; }

	/// <summary>No companion tool root: the extension host and the engine sit beside the executable.</summary>
	public string? BundledToolDirectory => null;

	public string EngineHostExecutable { get; }
}
