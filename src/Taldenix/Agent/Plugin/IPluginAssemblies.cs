using System.Reflection;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// The host is the only place that can load a shared dependency, and its policy requires the
/// name and version probed from the container to match what the plugin declared.
/// </summary>
public interface IPluginAssemblies
{
    /// <summary>Those of this plugin's dependencies whose declaration names a shared file.</summary>
    IReadOnlyList<PluginDependencyBinding> Dependencies { get; }

    /// <summary>
    /// Loads an executable package file through the host policy, may run its initialize
    /// once per package name, and returns the loaded assembly for reflection.
    /// </summary>
    /// <param name="packageRelativePath">
    /// Forward-slash path inside this plugin's own package, under lib/ or runtimes/.
    /// </param>
    Task<Assembly> LoadAsync( string packageRelativePath, CancellationToken cancellationToken = default );
}
