/*
 * Works out where the app's files sit from the directory of the running executable, both for an
 * installed .app bundle and for a plain build folder.
 */
namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Host.Core;

/// <summary>The standard macOS application bundle.</summary>
internal sealed class BundleAppLayout : IAppLayout
{
    internal BundleAppLayout(string executableDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableDirectory);

        // The full path is taken without a trailing separator, so GetFileName yields the last
        // folder name instead of an empty string.
        var executable = Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableDirectory));
        // Installed means the executable sits in Contents/MacOS. For X.app/Contents/MacOS the root
        // is X.app, resources are in X.app/Contents/Resources, and the MacOS folder holds the
        // bundled tools. Otherwise every path is based on the executable folder and there is no
        // tool folder.
        var installed = Path.GetFileName(executable) == "MacOS"
            && Directory.GetParent(executable) is { Name: "Contents" };
        var resources = installed
            ? Path.Combine(Directory.GetParent(executable)!.FullName, "Resources")
            : executable;
        ApplicationRoot = installed ? Directory.GetParent(executable)!.Parent!.FullName : executable;
        BundledToolDirectory = installed ? executable : null;
        BundledPluginsRoot = Path.Combine(resources, "plugins");
        BundledExtensionsRoot = Path.Combine(resources, "extensions");
        // Unlike resources, this sibling Resources folder is used whether or not a bundle was
        // detected. The python folder and the icon fall back to the executable folder when it
        // lacks them.
        var packaged = Path.GetFullPath(Path.Combine(executable, "..", "Resources"));
        PythonSdk = Directory.Exists(Path.Combine(packaged, "python"))
            ? Path.Combine(packaged, "python")
            : Path.Combine(executable, "python");
        WindowIcon = File.Exists(Path.Combine(packaged, "icon-512.png"))
            ? Path.Combine(packaged, "icon-512.png")
            : Path.Combine(executable, "icon-512.png");
        ExtensionHostExecutable = Path.Combine(executable, "Taldenix.Agent.Host.ExtensionHost");
        EngineHostExecutable = Path.Combine(executable, "Taldenix.Agent.Host.EngineHost");
    }

    public string ApplicationRoot { get; }
    public string? BundledToolDirectory { get; }
    public string PythonSdk { get; }
    public string BundledPluginsRoot { get; }
    public string BundledExtensionsRoot { get; }
    public string WindowIcon { get; }
    public string ExtensionHostExecutable { get; }
    public string EngineHostExecutable { get; }
}
