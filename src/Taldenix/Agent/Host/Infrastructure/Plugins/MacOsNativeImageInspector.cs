/*
 * Adapts the Mach-O checks for the plugin loader: native libraries are recognised by their file
 * suffix, and Incompatibility returns null for a loadable image or otherwise a sentence saying why
 * it cannot be loaded.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.Infrastructure.Plugins;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Recognises and validates native Mach-O dynamic libraries before they are loaded.</summary>
public sealed class MacOsNativeImageInspector : INativeImageInspector
{
    public bool IsNativeLibrary(string relativePath) => NativeLibraryNames.HasNativeSuffix(relativePath);

    public string? Incompatibility(string path, Architecture architecture, CancellationToken cancellationToken)
    {
        return MachOImage.Incompatibility(path, architecture, cancellationToken);
    }
}
