using System.Runtime.InteropServices;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Validates that a package-local native library matches its declared host platform.</summary>
public interface INativeImageInspector
{
    bool IsNativeLibrary(string relativePath);
    /// <summary>
    /// Returns null when compatible, otherwise text describing why the image does not fit the
    /// architecture.
    /// </summary>
    string? Incompatibility(string path, Architecture architecture, CancellationToken cancellationToken);
}
