/*
 * Checks a package inventory's files under lib/ and collects discovery problems for them instead
 * of throwing. Files ending in .dll are opened as managed assemblies: their names are recorded
 * case-insensitively so that two files declaring the same assembly are reported, and each one also
 * goes through InferenceAssemblyCompatibility. Any other lib/ file that the native image inspector
 * recognizes is checked against the current process architecture.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal static class ExtensionLibraryInspector
{
    internal static ImmutableArray<PluginDiscoveryProblem> Inspect(
        PluginPackageInventory inventory, INativeImageInspector nativeImages,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(nativeImages);
        List<PluginDiscoveryProblem> problems = new();
        Dictionary<string, string> assemblies = new(StringComparer.OrdinalIgnoreCase);
        // Ordinal ordering makes duplicate reports deterministic: with lib/a/X.dll and
        // lib/b/X.dll, lib/a is recorded first and the problem is raised for lib/b.
        foreach (PluginPackageEntry entry in inventory.Entries
                     .Where(entry => !entry.IsDirectory && entry.CanonicalPath.StartsWith("lib/", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(entry => entry.CanonicalPath, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = Path.Combine(inventory.DirectoryPath, entry.RelativePath);
            if (entry.CanonicalPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string assemblyName = AssemblyName.GetAssemblyName(path).Name!;
                    InferenceAssemblyCompatibility.InspectLibrary(path, cancellationToken);
                    // TryAdd keeps the first path seen for a name, which is the one the duplicate
                    // message cites.
                    if (!assemblies.TryAdd(assemblyName, entry.RelativePath))
                        problems.Add(new PluginDiscoveryProblem(inventory.DirectoryPath,
                            "dependency-invalid",
                            $"{entry.RelativePath} and {assemblies[assemblyName]} are both assembly {assemblyName}."));
                    // A .dll never reaches the native check below, whether it loaded or failed.
                    continue;
                }
                catch (Exception exception) when (exception is BadImageFormatException or FileLoadException)
                {
                    // Only these two exception types become problems; any other failure from
                    // inspection propagates to the caller.
                    problems.Add(new PluginDiscoveryProblem(inventory.DirectoryPath,
                        "dependency-invalid", entry.RelativePath + ": " + exception.Message));
                    continue;
                }
            }
            // Native code is never merged into the host process. This byte-level
            // inspection rejects the wrong-architecture payload before activation.
            if (!nativeImages.IsNativeLibrary(entry.CanonicalPath)) continue;
            // A null result means the image is compatible.
            string? problem = nativeImages.Incompatibility(
                path, RuntimeInformation.ProcessArchitecture, cancellationToken);
            if (problem is not null) problems.Add(new PluginDiscoveryProblem(
                inventory.DirectoryPath, "native-incompatible", entry.RelativePath + ' ' + problem));
        }
        return problems.ToImmutableArray();
    }
}
